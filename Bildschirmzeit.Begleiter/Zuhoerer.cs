using System.Speech.Recognition;

namespace Bildschirmzeit.Begleiter;

/// <summary>
/// Hört beim lauten Vorlesen zu (Windows-Spracherkennung, Deutsch, freies Diktat) und hakt die Wörter
/// des Satzes der Reihe nach ab. Ohne deutsche Erkennung ist Verfuegbar() false und „Lies laut vor“
/// wird gar nicht angeboten; scheitert Starten (kein Mikrofon), wirft es.
/// </summary>
internal sealed class Zuhoerer : IDisposable
{
    private SpeechRecognitionEngine? erkenner;
    private string[] woerter = [];
    private bool[] gelesen = [];
    private int anfang; // ab diesem Wort gleicht die laufende Äußerung ab

    /// <summary>Neue Liste, welche Wörter schon gelesen sind (aus dem Takt der Erkennung).</summary>
    public event Action<bool[]>? Fortschritt;

    /// <summary>Lautstärke gerade, 0–100.</summary>
    public int Pegel { get; private set; }

    /// <summary>Die größte Lautstärke seit Starten, 0–100.</summary>
    public int LautstaerkeMax { get; private set; }

    /// <summary>Wurden seit Starten Wörter gehört?</summary>
    public bool HatGesprochen { get; private set; }

    /// <summary>Wann zuletzt Wörter gehört wurden (UTC).</summary>
    public DateTime LetzteStimme { get; private set; }

    /// <summary>Anteil der gelesenen Wörter in Prozent.</summary>
    public int Anteil => gelesen.Length == 0 ? 0 : gelesen.Count(g => g) * 100 / gelesen.Length;

    private static RecognizerInfo? Deutsch() =>
        SpeechRecognitionEngine.InstalledRecognizers().FirstOrDefault(r => r.Culture.TwoLetterISOLanguageName == "de");

    public static bool Verfuegbar()
    {
        try { return Deutsch() != null; }
        catch (Exception) { return false; } // keine Spracherkennung auf diesem System
    }

    /// <summary>Die Wörter eines Satzes, wie die Seite sie zeigt (an Leerzeichen getrennt).</summary>
    public static string[] Woerter(string satz) => satz.Split(' ');

    /// <summary>Hört zu; mit <paramref name="weiter"/> bleiben die schon gelesenen Wörter desselben Satzes abgehakt.</summary>
    public void Starten(string satz, bool weiter)
    {
        Stoppen();
        woerter = Woerter(satz).Select(Rein).ToArray();
        if (!weiter || gelesen.Length != woerter.Length) gelesen = woerter.Select(w => w.Length == 0).ToArray(); // „–“ liest niemand
        anfang = Math.Max(0, Array.IndexOf(gelesen, false));
        Pegel = LautstaerkeMax = 0;
        HatGesprochen = false;

        var neu = new SpeechRecognitionEngine(Deutsch() ?? throw new InvalidOperationException("Keine deutsche Spracherkennung."));
        try
        {
            neu.SetInputToDefaultAudioDevice();
            neu.LoadGrammar(new DictationGrammar());
            neu.AudioLevelUpdated += (s, e) =>
            {
                if (s != erkenner) return;
                Pegel = e.AudioLevel;
                LautstaerkeMax = Math.Max(LautstaerkeMax, Pegel);
            };
            neu.SpeechHypothesized += (s, e) => { if (s == erkenner) Gehoert(e.Result, false); };
            neu.SpeechRecognized += (s, e) => { if (s == erkenner) Gehoert(e.Result, true); };
            erkenner = neu;
            neu.RecognizeAsync(RecognizeMode.Multiple);
        }
        catch
        {
            erkenner = null;
            neu.Dispose();
            throw;
        }
    }

    public void Stoppen()
    {
        var alt = erkenner;
        erkenner = null;
        alt?.Dispose();
        Pegel = 0;
    }

    public void Dispose() => Stoppen();

    // Gehörte Wörter der Reihe nach zuordnen; ein, zwei übersprungene oder falsch erkannte Wörter sind erlaubt.
    private void Gehoert(RecognitionResult ergebnis, bool endgueltig)
    {
        HatGesprochen = true;
        LetzteStimme = DateTime.UtcNow;
        var stelle = anfang;
        var neu = false;
        foreach (var wort in ergebnis.Words.Select(w => Rein(w.Text)).Where(w => w.Length > 0))
        {
            for (var i = stelle; i < Math.Min(woerter.Length, stelle + 3); i++)
            {
                if (woerter[i] != wort) continue;
                neu |= !gelesen[i];
                gelesen[i] = true;
                stelle = i + 1;
                break;
            }
        }
        if (endgueltig) anfang = stelle;
        if (neu) Fortschritt?.Invoke((bool[])gelesen.Clone());
    }

    private static string Rein(string wort) => new string(wort.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
}
