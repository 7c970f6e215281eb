using System.Speech.Synthesis;

namespace Bildschirmzeit.Begleiter;

/// <summary>
/// Liest mit der Windows-Stimme vor (Deutsch, oder die Sprache der Aufgabe, z. B. "en").
/// „ | “ im Text wird zur kurzen Pause. Fertig kommt, wenn der zuletzt begonnene Text zu Ende
/// oder abgebrochen ist – auch sofort, wenn es keine passende Stimme gibt.
/// </summary>
internal sealed class Vorleser : IDisposable
{
    private readonly SpeechSynthesizer? stimme;
    private Prompt? aktuell;

    public event Action? Fertig;

    public Vorleser()
    {
        try
        {
            stimme = new SpeechSynthesizer();
            stimme.SpeakCompleted += (_, e) => { if (e.Prompt == aktuell) Fertig?.Invoke(); };
        }
        catch (Exception)
        {
            stimme = null; // keine Sprachausgabe auf diesem System
        }
    }

    public bool Verfuegbar => Kann(null);

    public bool Kann(string? sprache) => Stimme(sprache) != null;

    private VoiceInfo? Stimme(string? sprache) => stimme?.GetInstalledVoices()
        .Where(s => s.Enabled).Select(s => s.VoiceInfo)
        .FirstOrDefault(s => s.Culture.TwoLetterISOLanguageName == (sprache ?? "de"));

    public void Sprechen(string text, string? sprache = null)
    {
        Stoppen();
        if (stimme == null || Stimme(sprache) is not { } passend)
        {
            aktuell = null;
            Fertig?.Invoke();
            return;
        }
        stimme.SelectVoice(passend.Name);
        var satz = new PromptBuilder();
        foreach (var teil in text.Split('|').Select(t => t.Trim()).Where(t => t.Length > 0))
        {
            if (!satz.IsEmpty) satz.AppendBreak(TimeSpan.FromMilliseconds(500));
            satz.AppendText(teil);
        }
        aktuell = stimme.SpeakAsync(satz);
    }

    public void Stoppen() => stimme?.SpeakAsyncCancelAll();

    public void Dispose()
    {
        aktuell = null;
        stimme?.Dispose();
    }
}
