namespace Bildschirmzeit.Begleiter;

/// <summary>
/// Die Stufe eines Fachs für eine Klasse: Start, kleinste und größte Stufe je Klasse 1–4.
/// Nach 3 richtigen in Folge eine Stufe hoch, nach 2 falschen unter den letzten 3 eine runter;
/// die Stufe bleibt in einer Datei, so wie beim Lesen.
/// </summary>
internal class LernStufen
{
    private readonly string datei;
    private readonly int min, max;
    private readonly Queue<bool> letzteAntworten = new();
    private int serie;

    public int Stufe { get; private set; }

    public LernStufen(string fach, int klasse, params (int Start, int Min, int Max)[] proKlasse)
    {
        klasse = Math.Clamp(klasse, 1, proKlasse.Length);
        (Stufe, min, max) = proKlasse[klasse - 1];
        datei = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Bildschirmzeit", $"{fach}-stufe-{klasse}.txt");
        try
        {
            if (File.Exists(datei) && int.TryParse(File.ReadAllText(datei), out var gemerkt))
                Stufe = Math.Clamp(gemerkt, min, max);
        }
        catch (IOException) { }
    }

    /// <summary>Die Stufe für die nächste Aufgabe: ab und zu eine leichtere zum Wiederholen.</summary>
    public int Fuer(Random zufall) => Stufe > min && zufall.Next(6) == 0 ? Stufe - 1 : Stufe;

    public void Rueckmeldung(bool richtig)
    {
        letzteAntworten.Enqueue(richtig);
        if (letzteAntworten.Count > 3) letzteAntworten.Dequeue();
        if (richtig)
        {
            if (++serie >= 3 && Stufe < max) Wechseln(+1);
        }
        else
        {
            serie = 0;
            if (letzteAntworten.Count(r => !r) >= 2 && Stufe > min) Wechseln(-1);
        }
    }

    private void Wechseln(int um)
    {
        Stufe += um;
        serie = 0;
        letzteAntworten.Clear();
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(datei)!);
            SichereDatei.Schreiben(datei, Stufe.ToString());
        }
        catch (IOException) { }
    }
}
