using System;
using System.Collections.Generic;
using System.Linq;

namespace Bildschirmzeit.Begleiter;

/// <summary>Sätze aus FaktenInhalte: gefragt wird nach einem Fakt, einer Meinung oder einem
/// falschen Satz; die Warum-Erklärung erscheint mit der Rückmeldung.</summary>
internal class FaktenGenerator : ILernQuelle
{
    /// <summary>Nach 4 richtigen eine Stufe hoch (die Falsch-Sätze kommen ab Stufe 2 dazu),
    /// nach 2 falschen unter den letzten 3 Antworten eine runter.</summary>
    private readonly int minStufe, maxStufe;
    private int stufe, serie;

    // Stufe 0: Fakt/Meinung leicht, 1: Fakt/Meinung auch schwer, 2: dazu falsche Sätze (leicht),
    // 3: alle Sätze auch schwer. Je Klasse 1–4 ein Bereich (Min, Max).
    private static readonly (int Min, int Max)[] StufenProKlasse = [(0, 1), (0, 1), (1, 3), (2, 3)];
    private readonly Random zufall = new();
    private readonly List<FaktSatz> alle = ServerInhalte.Mit(FaktenInhalte.Saetze, ServerInhalte.FaktenSaetze, s => s.Satz);
    private readonly Queue<bool> letzteAntworten = new();
    private readonly Queue<string> zuletzt = new();

    public FaktenGenerator(int klassenstufe)
    {
        (minStufe, maxStufe) = StufenProKlasse[Math.Clamp(klassenstufe, 1, 4) - 1];
        stufe = minStufe;
    }

    public LeseAufgabe Naechste()
    {
        var mitFalsch = stufe >= 2;
        var maxSchwer = stufe is 1 or 3 ? 2 : 1;       // Stufe 1 und 3: auch schwere Sätze
        var passend = alle.Where(s => s.Stufe <= maxSchwer && (mitFalsch || s.Art != SatzArt.Falsch)).ToList();
        // Kein Satz innerhalb von ~3/4 des erreichbaren Pools wiederholen.
        var merkGrenze = Math.Max(5, passend.Count * 3 / 4);
        while (zuletzt.Count > merkGrenze) zuletzt.Dequeue();
        var frisch = passend.Where(s => !zuletzt.Contains(s.Satz)).ToList();
        if (frisch.Count == 0) frisch = passend;         // (bei winzigem Pool: besser Wiederholung als Absturz)
        var arten = frisch.Select(s => s.Art).Distinct().ToList();
        var art = arten[zufall.Next(arten.Count)];       // gleiche Chance für jede vorkommende Art
        var richtig = frisch.Where(s => s.Art == art).OrderBy(_ => zufall.Next()).First();
        var rest = passend.Where(s => s.Art != art).OrderBy(s => zuletzt.Contains(s.Satz) ? 1 : 0)
            .ThenBy(_ => zufall.Next()).Take(3).ToList();
        zuletzt.Enqueue(richtig.Satz);
        var optionen = rest.Prepend(richtig).OrderBy(_ => zufall.Next()).ToArray();
        var zeigen = optionen.Select(s => s.Satz).ToArray();
        var frage = art == SatzArt.Fakt ? "Welcher Satz ist ein Fakt?"
                  : art == SatzArt.Meinung ? "Welcher Satz ist eine Meinung?"
                  : "Welcher Satz stimmt nicht?";
        var kat = art == SatzArt.Fakt ? "Fakten erkennen"
                : art == SatzArt.Meinung ? "Meinungen erkennen" : "Falsches erkennen";
        return new LeseAufgabe("wahl", null, null, null, frage, zeigen, Array.IndexOf(optionen, richtig),
            kat, frage + string.Concat(zeigen.Select(o => " | " + o)),
            false, $"„{richtig.Satz}“ – {richtig.Warum}", null, null);
    }

    public void Rueckmeldung(bool richtig)
    {
        letzteAntworten.Enqueue(richtig);
        if (letzteAntworten.Count > 3) letzteAntworten.Dequeue();
        if (richtig)
        {
            if (++serie >= 4 && stufe < maxStufe) { stufe++; serie = 0; letzteAntworten.Clear(); }
        }
        else
        {
            serie = 0;
            if (letzteAntworten.Count(r => !r) >= 2 && stufe > minStufe) { stufe--; letzteAntworten.Clear(); }
        }
    }
}
