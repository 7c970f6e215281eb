// Ersatz für System.Speech.Synthesis (Windows-Sprachausgabe): gibt aus, was gesagt würde ("[Sprache] …"), und meldet es
// danach als fertig gesprochen. Zwei Stimmen: Deutsch und Englisch. Nur die Glieder, die das Projekt aufruft.
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Text;

namespace System.Speech.Synthesis;

public sealed class SpeechSynthesizer : IDisposable
{
    private static readonly ReadOnlyCollection<InstalledVoice> Stimmen = new(
    [
        new(new VoiceInfo("Ersatzstimme Deutsch", CultureInfo.GetCultureInfo("de-DE"))),
        new(new VoiceInfo("Ersatzstimme Englisch", CultureInfo.GetCultureInfo("en-US"))),
    ]);

    // wie das Original: die Ereignisse kommen im Takt dessen, der die Stimme angelegt hat
    private readonly SynchronizationContext kontext = SynchronizationContext.Current ?? new SynchronizationContext();
    private readonly List<Prompt> offen = [];

    public event EventHandler<SpeakCompletedEventArgs>? SpeakCompleted;

    public ReadOnlyCollection<InstalledVoice> GetInstalledVoices() => Stimmen;

    public void SelectVoice(string name)
    {
        if (Stimmen.All(s => s.VoiceInfo.Name != name)) throw new ArgumentException("Keine Stimme " + name, nameof(name));
    }

    public Prompt SpeakAsync(PromptBuilder promptBuilder)
    {
        var prompt = new Prompt();
        lock (offen) offen.Add(prompt);
        Console.WriteLine("[Sprache] " + promptBuilder.Text);
        kontext.Post(_ =>
        {
            lock (offen) offen.Remove(prompt);
            SpeakCompleted?.Invoke(this, new SpeakCompletedEventArgs(prompt));
        }, null);
        return prompt;
    }

    public void SpeakAsyncCancelAll()
    {
        lock (offen) offen.ForEach(p => p.Abgebrochen = true);
    }

    public void Dispose() => SpeakAsyncCancelAll();
}

public class InstalledVoice
{
    internal InstalledVoice(VoiceInfo voiceInfo) => VoiceInfo = voiceInfo;
    public VoiceInfo VoiceInfo { get; }
    public bool Enabled => true;
}

public class VoiceInfo
{
    internal VoiceInfo(string name, CultureInfo culture) => (Name, Culture) = (name, culture);
    public string Name { get; }
    public CultureInfo Culture { get; }
}

public class PromptBuilder
{
    internal StringBuilder Text { get; } = new();
    public bool IsEmpty => Text.Length == 0;
    public void AppendText(string textToSpeak) => Text.Append(textToSpeak);
    public void AppendBreak(TimeSpan duration) => Text.Append(" … ");
}

public class Prompt
{
    internal bool Abgebrochen { get; set; }
}

public class SpeakCompletedEventArgs : AsyncCompletedEventArgs
{
    internal SpeakCompletedEventArgs(Prompt prompt) : base(null, prompt.Abgebrochen, null) => Prompt = prompt;
    public Prompt Prompt { get; }
}
