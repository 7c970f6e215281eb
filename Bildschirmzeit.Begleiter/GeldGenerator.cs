/*
 * Builds multiple-choice money exercises for children: estimating a price, picking the most or
 * least expensive item, choosing what fits a savings amount, and working out change. Naechste asks
 * stufen for a level, picks one of that level's generators at random, and retries while the new
 * task repeats the previous one. Every generator draws from dinge, formats amounts through Euro or
 * EuroSprechen, and passes its correct answer first to Mischen, which shuffles the options and
 * reports where the correct one ended up.
 */
using System.Globalization;

namespace Bildschirmzeit.Begleiter;

/// <summary>Aufgaben zu "Geld": Preise schätzen, vergleichen, Wechselgeld ausrechnen.</summary>
internal class GeldGenerator : ILernQuelle
{
    // Preise sind näherungsweise, in Euro.
    private static readonly (string Emoji, string Name, decimal Preis, string Spanne)[] EingebauteDinge =
    [
        ("🥖", "ein Brötchen", 0.50m, "40 bis 70 Cent"),
        ("🍎", "ein Apfel", 0.40m, "30 bis 60 Cent"),
        ("💧", "eine Flasche Wasser", 0.60m, "30 Cent bis 1 Euro"),
        ("✏️", "ein Bleistift", 0.80m, "50 Cent bis 1,50 Euro"),
        ("📒", "ein Schulheft", 1.00m, "50 Cent bis 1,50 Euro"),
        ("🥛", "ein Liter Milch", 1.10m, "1 bis 1,50 Euro"),
        ("🍫", "eine Tafel Schokolade", 1.50m, "1 bis 2 Euro"),
        ("🍦", "eine Kugel Eis", 1.80m, "1,50 bis 2,50 Euro"),
        ("🦷", "eine Zahnbürste", 2.50m, "1,50 bis 4 Euro"),
        ("🚌", "eine Busfahrkarte", 3.00m, "2 bis 4 Euro"),
        ("🏊", "der Eintritt ins Schwimmbad für Kinder", 4.00m, "3 bis 6 Euro"),
        ("🎬", "eine Kinokarte für Kinder", 8.00m, "6 bis 10 Euro"),
        ("🍔", "ein Burger-Menü im Schnellrestaurant", 9.00m, "8 bis 11 Euro"),
        ("🍕", "eine Pizza im Restaurant", 11.00m, "8 bis 14 Euro"),
        ("📕", "ein Kinderbuch", 12.00m, "8 bis 15 Euro"),
        ("🧸", "ein Kuscheltier", 15.00m, "10 bis 25 Euro"),
        ("⚽", "ein Fußball", 20.00m, "15 bis 30 Euro"),
        ("🎂", "eine Geburtstagstorte vom Bäcker", 30.00m, "25 bis 45 Euro"),
        ("🎧", "ein Paar Kopfhörer", 30.00m, "20 bis 60 Euro"),
        ("🕹️", "ein neues Videospiel", 60.00m, "40 bis 70 Euro"),
        ("👟", "ein Paar Turnschuhe", 60.00m, "40 bis 100 Euro"),
        ("🛴", "ein Tretroller", 80.00m, "50 bis 120 Euro"),
        ("🧱", "ein großes Bauklotz-Set", 80.00m, "50 bis 150 Euro"),
        ("🎒", "ein Schulranzen", 150.00m, "100 bis 250 Euro"),
        ("🚲", "ein Kinderfahrrad", 300.00m, "200 bis 400 Euro"),
        ("📱", "ein Smartphone", 400.00m, "200 bis 1.000 Euro"),
        ("🎮", "eine Spielkonsole", 450.00m, "300 bis 550 Euro"),
        ("📺", "ein Fernseher", 500.00m, "300 bis 1.000 Euro"),
        ("💻", "ein Laptop", 700.00m, "400 bis 1.200 Euro"),
        ("🚗", "ein neues Auto", 30000.00m, "20.000 bis 40.000 Euro"),
        ("🏠", "ein Haus", 400000.00m, "300.000 bis 600.000 Euro"),
    ];

    // Runde Beträge, in Euro.
    private static readonly decimal[] Runde =
    [
        0.10m, 0.20m, 0.30m, 0.50m, 0.80m, 1m, 1.50m, 2m, 3m, 5m, 8m, 10m, 15m, 20m, 30m,
        50m, 80m, 100m, 150m, 200m, 300m, 500m, 800m, 1000m, 1500m, 2000m, 3000m, 5000m,
        10000m, 30000m, 100000m, 400000m, 1000000m,
    ];

    /// <summary>
    /// German culture, so "#,0" gives "1.000" and "#,0.00" gives "1,50".
    /// </summary>
    private static readonly CultureInfo Deutsch = CultureInfo.GetCultureInfo("de-DE");

    private readonly LernStufen stufen;
    private readonly Random zufall = new();
    /// <summary>
    /// Built once per instance from the built-in items and ServerInhalte.GeldDinge, with Name as
    /// the key passed to ServerInhalte.Mit.
    /// </summary>
    private readonly List<(string Emoji, string Name, decimal Preis, string Spanne)> dinge =
        ServerInhalte.Mit(EingebauteDinge, ServerInhalte.GeldDinge, d => d.Name);
    /// <summary>
    /// Text plus Frage of the last task handed out; null at first, so the first task is never
    /// retried.
    /// </summary>
    private string? letzte;

    /// <summary>
    /// Fuer later returns the level that Naechste maps to a task mix; any level above 4 falls into
    /// the default case there.
    /// </summary>
    public GeldGenerator(int klassenstufe) => stufen = new LernStufen("geld", klassenstufe,
        (0, 0, 2),
        (1, 0, 3),
        (2, 1, 4),
        (3, 2, 5));

    public void Rueckmeldung(bool richtig) => stufen.Rueckmeldung(richtig);

    /// <summary>Ganze Euro sagt man ganz, sonst in Cent.</summary>
    public static string Euro(decimal betrag) => betrag < 1 ? $"{(int)(betrag * 100)} Cent"
        : betrag == Math.Floor(betrag) ? betrag.ToString("#,0", Deutsch) + " €"
        : betrag.ToString("#,0.00", Deutsch) + " €";

    /// <summary>
    /// Spoken form of an amount, so cents are said after the euros without a unit: 2.50 gives "2
    /// Euro 50", 0.80 gives "80 Cent", 20 gives "20 Euro".
    /// </summary>
    private static string EuroSprechen(decimal betrag) => betrag < 1 ? $"{(int)(betrag * 100)} Cent"
        : betrag == Math.Floor(betrag) ? betrag.ToString("#,0", Deutsch) + " Euro"
        : $"{Math.Floor(betrag):0} Euro {(int)(betrag % 1 * 100)}"; // Cent mal ohne "Cent"

    /// <summary>Der runde Betrag, der dem echten Wert am nächsten liegt.</summary>
    private static decimal NaechsterRunder(decimal wert) =>
        Runde.MinBy(r => Math.Abs(Math.Log((double)r) - Math.Log((double)wert)));

    /// <summary>Ein zufälliges Element der Liste.</summary>
    private T Eins<T>(IReadOnlyList<T> liste) => liste[zufall.Next(liste.Count)];

    /// <summary>Antworten mischen; die erste ist die richtige, ihre neue Stelle wird mitgeliefert.</summary>
    private (string[] Optionen, int Richtig) Mischen(IEnumerable<string> optionen)
    {
        // Distinct keeps the first occurrence, so the correct answer stays at index 0; options
        // that format identically collapse, and a task may then show fewer than four choices.
        var o = optionen.Distinct().ToArray();
        // Remember the correct text before shuffling, because Shuffle reorders the array in place.
        var richtig = o[0];
        zufall.Shuffle(o);
        // IndexOf is unambiguous because the texts were made distinct.
        return (o, Array.IndexOf(o, richtig));
    }

    /// <summary>Aufgabe möglichst anders als die letzte.</summary>
    public LeseAufgabe Naechste()
    {
        LeseAufgabe aufgabe;
        do
        {
            // Lower levels offer only price estimates with distractors far from the answer (factor
            // 10). Higher levels shrink the factor toward 2 and add the comparison, savings and
            // change tasks.
            var auswahl = stufen.Fuer(zufall) switch
            {
                0 => new Func<LeseAufgabe>[] { () => Schaetzen(10m) },
                1 => new Func<LeseAufgabe>[] { () => Schaetzen(3.5m) },
                2 => new Func<LeseAufgabe>[] { () => Schaetzen(3.5m), Teurer },
                3 => new Func<LeseAufgabe>[] { Teurer, Leisten, () => Schaetzen(2.5m) },
                4 => new Func<LeseAufgabe>[] { Wechselgeld, Leisten, Teurer },
                _ => new Func<LeseAufgabe>[] { Wechselgeld, Leisten, Guenstigstes, () => Schaetzen(2m) },
            };
            // The generator is chosen at random from the level's set, so levels with several
            // generators mix task types.
            aufgabe = Eins(auswahl)();
        } while (aufgabe.Text + aufgabe.Frage == letzte);
        // Compared on the next call so the same question is not asked twice in a row.
        letzte = aufgabe.Text + aufgabe.Frage;
        return aufgabe;
    }

    /// <summary>Was kostet ungefähr …?</summary>
    private LeseAufgabe Schaetzen(decimal abstand)
    {
        var ding = Eins(dinge);
        // Example: a price of 1.80 is closest to 2 on a log scale (ln 1.11 beats ln 1.2). With
        // abstand 3.5, 0.514 rounds to 0.50 and 6.3 rounds to 5 rather than 8 (ln 1.26 < ln 1.27).
        var richtig = NaechsterRunder(ding.Preis);
        var billig = NaechsterRunder(ding.Preis / abstand);
        var teuer = NaechsterRunder(ding.Preis * abstand);
        // Bei Überschneidung weiter weg.
        if (billig >= richtig) billig = Runde.LastOrDefault(r => r < richtig, richtig / 10);
        // Likewise pushed to the next round value above, or to ten times the answer past the top
        // of Runde.
        if (teuer <= richtig) teuer = Runde.FirstOrDefault(r => r > richtig, richtig * 10);
        // Einer der Falschantworten noch einmal weiter weg.
        var weit = zufall.Next(2) == 0
            ? Runde.LastOrDefault(x => x < billig, billig / 10)
            : Runde.FirstOrDefault(x => x > teuer, teuer * 10);
        // The remaining distractor goes one round step beyond either the cheap or the expensive
        // one; in the 1.80 example that is 30 Cent or 8 €.
        var (optionen, stelle) = Mischen([Euro(richtig), Euro(billig), Euro(teuer), Euro(weit)]);
        var frage = $"Was kostet ungefähr {ding.Name}?";
        // The explanation quotes the item's usual range from Spanne, not the rounded answer.
        return new LeseAufgabe("wahl", ding.Emoji, null, null, frage, optionen, stelle,
            "Preise schätzen", frage,
            false, $"{Gross(ding.Name)} kostet meistens {ding.Spanne}.");
    }

    /// <summary>Was ist am teuersten?</summary>
    private LeseAufgabe Teurer()
    {
        // Only items with at least three others costing a third of their price or less qualify,
        // which guarantees billigere has three entries. Among the built-in items, the ice cream
        // (1.80 €) qualifies through the roll, the apple and the water, while the chocolate (1.50
        // €) does not.
        var kandidaten = dinge.Where(d => dinge.Count(x => x.Preis * 3 <= d.Preis) >= 3).ToArray();
        var teuer = Eins(kandidaten);
        // Sorting by random keys and taking three gives a random sample.
        var billigere = dinge.Where(d => d.Preis * 3 <= teuer.Preis)
            .OrderBy(_ => zufall.Next()).Take(3).ToArray();
        var richtig = teuer.Name;
        // The expensive item comes first so Mischen tracks it as the correct option.
        var (optionen, stelle) = Mischen(new[] { teuer }.Concat(billigere)
            .Select(d => $"{d.Emoji} {Gross(d.Name)}"));
        return new LeseAufgabe("wahl", "⚖️", null, null, "Was ist am teuersten?", optionen, stelle,
            "Preise vergleichen", "Was ist am teuersten?",
            false, $"{Gross(richtig)} kostet etwa {Euro(teuer.Preis)} – die anderen viel weniger: "
                 + string.Join(", ", billigere.Select(d => $"{d.Name} etwa {Euro(d.Preis)}")) + ".");
    }

    /// <summary>Was ist am günstigsten?</summary>
    private LeseAufgabe Guenstigstes()
    {
        // Random order plus DistinctBy on price keeps one item per price, so there is no tie for
        // cheapest. Sorting afterwards puts the cheapest first, which makes it Mischen's correct
        // answer and orders the explanation ascending.
        var billig = dinge.OrderBy(_ => zufall.Next())
            .DistinctBy(d => d.Preis).Take(4).OrderBy(d => d.Preis).ToArray();
        var (optionen, stelle) = Mischen(billig
            .Select(d => $"{d.Emoji} {Gross(d.Name)}"));
        return new LeseAufgabe("wahl", "🏷️", null, null, "Was ist am günstigsten?",
            optionen, stelle, "Preise vergleichen", "Was ist am günstigsten?",
            false, "Vom günstigsten zum teuersten: "
                 + string.Join(" – ", billig.Select(d => $"{d.Emoji} {Euro(d.Preis)}")));
    }

    /// <summary>Geld planen: was kannst du dir kaufen?</summary>
    private LeseAufgabe Leisten()
    {
        // Possible savings amounts; one is drawn on each retry.
        var betraege = new[] { 2m, 5m, 10m, 20m, 50m, 100m };
        decimal gespart;
        (string Emoji, string Name, decimal Preis, string Spanne)[] billige;
        (string Emoji, string Name, decimal Preis, string Spanne)[] zuTeuer;
        do
        {
            gespart = Eins(betraege);
            var betrag = gespart;
            // An affordable item costs between a tenth and 80 % of the savings, and a wrong option
            // costs 1.5 to 40 times as much. The gap keeps the right and wrong answers clearly
            // apart.
            billige = dinge.Where(d => d.Preis <= betrag * 0.8m && d.Preis >= betrag / 10).ToArray();
            zuTeuer = dinge.Where(d => d.Preis >= betrag * 1.5m && d.Preis <= betrag * 40).ToArray();
        } while (billige.Length == 0 || zuTeuer.Length < 3);
        var ding = Eins(billige);
        var falsch = zuTeuer.OrderBy(_ => zufall.Next()).Take(3).ToArray();
        var (optionen, stelle) = Mischen(new[] { ding }.Concat(falsch)
            .Select(d => $"{d.Emoji} {Gross(d.Name)}"));
        return new LeseAufgabe("wahl", "🐷", null, $"Du hast {Euro(gespart)} gespart. 💶",
            "Was kannst du dir davon kaufen?", optionen, stelle,
            "Mit Geld planen", $"Du hast {EuroSprechen(gespart)} gespart. Was kannst du dir davon kaufen?",
            false, $"{Gross(ding.Name)} kostet etwa {Euro(ding.Preis)} – das reicht. Zu teuer: "
                 + string.Join(" und ", falsch.Select(d => $"{d.Name} (etwa {Euro(d.Preis)})")) + ".");
    }

    /// <summary>Wechselgeld: du kaufst …, bezahlst mit Schein – wie viel bekommst du?</summary>
    private LeseAufgabe Wechselgeld()
    {
        // Limited to 0.50 € through 15 € so that one 5, 10 or 20 € note covers the price.
        var ding = Eins(dinge.Where(d => d.Preis is >= 0.50m and <= 15m).ToArray());
        // Picks the smallest note strictly above the price, so change is never zero: a price of
        // exactly 5 € is paid with 10 €.
        var schein = ding.Preis < 5 ? 5 : ding.Preis < 10 ? 10 : 20;
        // Example: ice cream for 1.80 € paid with 5 € gives 3.20 €.
        var zurueck = schein - ding.Preis;
        // Wrong amounts are offsets of the change; the HashSet drops duplicates, and the filter
        // drops non-positive values. For a 9 € burger paid with 10 €, the change is 1 €, and 1 €
        // minus 1 € = 0 is excluded.
        var falsch = new HashSet<decimal> { zurueck + 1m, zurueck - 0.50m, zurueck + 0.50m,
            zurueck - 1m, zurueck + 2, zurueck + 0.20m, zurueck - 0.20m }
            .Where(f => f > 0 && f != zurueck);
        // The correct amount goes first, followed by three randomly chosen wrong amounts.
        var (optionen, stelle) = Mischen(new[] { zurueck }.Concat(falsch.OrderBy(_ => zufall.Next()).Take(3))
            .Select(w => Euro(w)));
        return new LeseAufgabe("wahl", ding.Emoji, null,
            $"Du kaufst {Akkusativ(ding.Name)} für {Euro(ding.Preis)} und bezahlst mit {Euro(schein)}.",
            "Wie viel Geld bekommst du zurück?", optionen, stelle, "Wechselgeld",
            $"Du kaufst {Akkusativ(ding.Name)} für {EuroSprechen(ding.Preis)} und bezahlst mit {EuroSprechen(schein)}. Wie viel Geld bekommst du zurück?",
            false, $"{Euro(schein)} − {Euro(ding.Preis)} = {Euro(zurueck)}");
    }

    /// <summary>
    /// Capitalizes the first letter for sentence starts; an empty name is returned as is.
    /// </summary>
    private static string Gross(string text) => text.Length == 0 ? text : char.ToUpper(text[0]) + text[1..];

    /// <summary>Für "Du kaufst …" muss es im Akkusativ heißen.</summary>
    private static string Akkusativ(string name)
    {
        // Only names whose second word is one of these masculine nouns change, for example "ein
        // Apfel" to "einen Apfel". Any other name returns unchanged, which holds for "eine Tafel
        // Schokolade" and "ein Paar Kopfhörer".
        if (!new[] { "Apfel", "Bleistift", "Liter", "Eintritt", "Fußball", "Fernseher", "Laptop",
            "Tretroller", "Schulranzen" }.Any(w => name.Split(' ').ElementAtOrDefault(1) == w)) return name;
        // "der Eintritt ins Schwimmbad für Kinder" becomes "den Eintritt ins Schwimmbad für
        // Kinder".
        return name.StartsWith("ein ") ? "einen " + name[4..] : name.StartsWith("der ") ? "den " + name[4..] : name;
    }
}
