namespace Bildschirmzeit.Begleiter;

/// <summary>Sorgt für Abwechslung: Eine Aufgabe, die unter den letzten gezeigten schon war,
/// wird (nach ein paar Versuchen) durch eine andere aus derselben Quelle ersetzt.</summary>
internal class AbwechslungsQuelle : ILernQuelle
{
    private const int Merken = 8, Versuche = 10;
    private readonly ILernQuelle quelle;
    private readonly Queue<string> zuletzt = new();

    public AbwechslungsQuelle(ILernQuelle quelle) => this.quelle = quelle;

    public LeseAufgabe Naechste()
    {
        var aufgabe = quelle.Naechste();
        for (var i = 0; i < Versuche && zuletzt.Contains(Schluessel(aufgabe)); i++)
            aufgabe = quelle.Naechste();
        zuletzt.Enqueue(Schluessel(aufgabe));
        if (zuletzt.Count > Merken) zuletzt.Dequeue();
        return aufgabe;
    }

    public void Rueckmeldung(bool richtig) => quelle.Rueckmeldung(richtig);

    private static string Schluessel(LeseAufgabe a) =>
        $"{a.Bild}|{a.Svg}|{a.Text}|{a.Frage}|{(a.Richtig < a.Optionen.Length ? a.Optionen[a.Richtig] : "")}";
}
