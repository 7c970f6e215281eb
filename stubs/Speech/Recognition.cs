// Ersatz für System.Speech.Recognition (Windows-Spracherkennung): hier ist keine Erkennung installiert,
// InstalledRecognizers() ist leer und ein Erkenner lässt sich nicht anlegen. Nur die Glieder, die das Projekt aufruft.
using System.Collections.ObjectModel;
using System.Globalization;

namespace System.Speech.Recognition;

#pragma warning disable CS0067 // ohne Erkenner wird nichts erkannt
public sealed class SpeechRecognitionEngine : IDisposable
{
    public SpeechRecognitionEngine(RecognizerInfo recognizerInfo) =>
        throw new ArgumentException("Es ist keine Spracherkennung installiert.", nameof(recognizerInfo));

    public static ReadOnlyCollection<RecognizerInfo> InstalledRecognizers() => new([]);

    public event EventHandler<SpeechHypothesizedEventArgs>? SpeechHypothesized;
    public event EventHandler<SpeechRecognizedEventArgs>? SpeechRecognized;
    public event EventHandler<AudioLevelUpdatedEventArgs>? AudioLevelUpdated;

    public void SetInputToDefaultAudioDevice() { }
    public void LoadGrammar(Grammar grammar) { }
    public void RecognizeAsync(RecognizeMode mode) { }
    public void Dispose() { }
}
#pragma warning restore CS0067

public class RecognizerInfo
{
    private RecognizerInfo() { }
    public CultureInfo Culture => CultureInfo.InvariantCulture;
}

public class Grammar;

public class DictationGrammar : Grammar;

public enum RecognizeMode { Single, Multiple }

public class RecognitionEventArgs : EventArgs
{
    private protected RecognitionEventArgs() { }
    public RecognitionResult Result => null!;
}

public class SpeechHypothesizedEventArgs : RecognitionEventArgs { private SpeechHypothesizedEventArgs() { } }

public class SpeechRecognizedEventArgs : RecognitionEventArgs { private SpeechRecognizedEventArgs() { } }

public class RecognitionResult
{
    private RecognitionResult() { }
    public ReadOnlyCollection<RecognizedWordUnit> Words => new([]);
}

public class RecognizedWordUnit
{
    private RecognizedWordUnit() { }
    public string Text => "";
}

public class AudioLevelUpdatedEventArgs : EventArgs
{
    private AudioLevelUpdatedEventArgs() { }
    public int AudioLevel => 0;
}
