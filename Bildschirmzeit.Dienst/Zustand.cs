namespace Bildschirmzeit.Dienst;

using System.Text.Json;

/// <summary>
/// Die Nutzung des Tages (Sekunden je App und gesamt), über Neustarts in zustand.json gehalten,
/// dazu die geltenden Regeln. Ein neuer Tag beginnt bei null.
/// </summary>
internal sealed class Zustand
{
    private readonly object sperre = new();
    private Nutzung nutzung;

    public Zustand()
    {
        nutzung = SichereDatei.Lesen(Datei, text => JsonSerializer.Deserialize<Nutzung>(text)) ?? Leer();
    }

    public Regeln Regeln { get; set; } = new();
    public int AndereGeraeteSekunden { get; set; }
    public string UpdateKanal { get; set; } = "stabil";

    private static string Datei => Datenordner.Datei("zustand.json");

    public void Speichern() => SichereDatei.Schreiben(Datei, JsonSerializer.Serialize(Momentaufnahme()));

    /// <summary>Eine Kopie der heutigen Nutzung.</summary>
    public Nutzung Momentaufnahme()
    {
        lock (sperre)
        {
            Heute();
            return nutzung with { SekundenProApp = new(nutzung.SekundenProApp) };
        }
    }

    /// <summary>Übrige Sekunden heute: Tageslimit (mit Bonus und Zusatzminuten) abzüglich dieses und der übrigen Geräte; null ohne Limit.</summary>
    public int? RestSekunden() => Regeln.TageslimitSekunden is { } limit
        ? Math.Max(0, limit - Momentaufnahme().GesamtSekunden - AndereGeraeteSekunden) : null;

    /// <summary>Zählt Sekunden zur App (falls bekannt) und zur Gesamtzeit von heute.</summary>
    public void Zaehlen(string? app, int sekunden)
    {
        lock (sperre)
        {
            Heute();
            if (app is not null)
                nutzung.SekundenProApp[app] = nutzung.SekundenProApp.GetValueOrDefault(app) + sekunden;
            nutzung = nutzung with { GesamtSekunden = nutzung.GesamtSekunden + sekunden };
        }
    }

    private void Heute()
    {
        if (nutzung.Datum != DateOnly.FromDateTime(DateTime.Now))
            nutzung = Leer();
    }

    private static Nutzung Leer() => new(DateOnly.FromDateTime(DateTime.Now), new(), 0);
}

/// <summary>Nutzung eines Tages.</summary>
internal sealed record Nutzung(DateOnly Datum, Dictionary<string, int> SekundenProApp, int GesamtSekunden);
