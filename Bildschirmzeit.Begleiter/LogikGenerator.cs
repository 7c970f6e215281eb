/*
 * Produces multiple-choice logic tasks for a child at a difficulty level tracked by LernStufen,
 * which is created from the grade and receives each answer's outcome through Rueckmeldung.
 * Naechste asks the level object for a level, picks one of the task builders allowed at that level
 * and invokes it. It retries until the new task differs from the previous one. Every builder
 * passes its correct answer first into Mischen, which removes duplicates, shuffles and returns the
 * correct answer's new index. All randomness comes from the one Random instance held in zufall.
 */
using Bildschirmzeit;

namespace Bildschirmzeit.Begleiter;

/// <summary>
/// Logik-Aufgaben: Muster fortsetzen, Unpassendes finden, Zahlenfolgen, Rätsel,
/// Vergleiche und Wochentage.
/// </summary>
internal class LogikGenerator : ILernQuelle
{
    private readonly LernStufen stufen;
    /// <summary>
    /// Text plus question of the last returned task; it is null until the first call, so the first
    /// task is always accepted.
    /// </summary>
    private string letzte;
    private readonly Random zufall = new();
    /// <summary>
    /// Riddle pool built by ServerInhalte.Mit from the built-in Raetsel array,
    /// ServerInhalte.Raetsel and a selector returning the riddle text.
    /// </summary>
    private readonly List<(string raetsel, string richtig, string[] falsch)> alleRaetsel =
        ServerInhalte.Mit(Raetsel, ServerInhalte.Raetsel, r => r.raetsel);

    public LogikGenerator(int klassenstufe)
    {
        stufen = new LernStufen("logik", klassenstufe,
            (0, 0, 2), (1, 0, 3), (2, 1, 4), (3, 2, 5));
    }

    public void Rueckmeldung(bool richtig) => stufen.Rueckmeldung(richtig);

    /// <summary>
    /// Picks a uniformly random element; the list must not be empty, because Next(0) returns 0 and
    /// indexing an empty list fails.
    /// </summary>
    private T Eins<T>(IReadOnlyList<T> liste) => liste[zufall.Next(liste.Count)];

    /// <summary>Mischt die Antworten und merkt sich, wo die richtige steht.</summary>
    private (string[] optionen, int richtig) Mischen(IEnumerable<string> optionen)
    {
        // Distinct keeps first occurrences, so the caller's first option, the correct one, stays
        // at position 0 and any later copy of it is dropped. Example: B, A, B, X becomes B, A, X;
        // after shuffling to X, B, A the returned index is 1.
        var liste = optionen.Distinct().ToArray();
        var loesung = liste[0];
        zufall.Shuffle(liste);

        return (liste, Array.IndexOf(liste, loesung));
    }

    public LeseAufgabe Naechste()
    {
        while (true)
        {
            // Builders are listed per level: level 0 offers only two-part patterns, and any level
            // beyond 4 mixes all six builders, including four-part patterns. The chosen delegate
            // is invoked at once.
            var aufgabe = (stufen.Fuer(zufall) switch
            {
                0 => Eins<Func<LeseAufgabe>>([() => Muster(2)]),
                1 => Eins<Func<LeseAufgabe>>([() => Muster(3), PasstNicht]),
                2 => Eins<Func<LeseAufgabe>>([Zahlenfolge, PasstNicht, () => Muster(3)]),
                3 => Eins<Func<LeseAufgabe>>([Zahlenfolge, RaetselAufgabe, PasstNicht]),
                4 => Eins<Func<LeseAufgabe>>([Vergleich, Wochentag, Zahlenfolge, RaetselAufgabe]),
                _ => Eins<Func<LeseAufgabe>>([Vergleich, Wochentag, Zahlenfolge, RaetselAufgabe, PasstNicht, () => Muster(4)]),
            })();

            // Tasks are compared by the concatenation of Text and Frage, where a null part counts
            // as empty; the loop draws again until that combination changes.
            if (aufgabe.Text + aufgabe.Frage != letzte)
            {
                letzte = aufgabe.Text + aufgabe.Frage;
                return aufgabe;
            }
        }
    }

    /// <summary>
    /// Eine Reihe, bei der immer dieselben Bilder wiederkehren: 🍎 🍌 🍎 🍌 … Das Kind
    /// muss den Baustein erkennen und das nächste Bild benennen.
    /// </summary>
    private static readonly string[][] Bildgruppen =
    [
        ["🍎", "🍌", "🍓", "🍇", "🍐", "🍒"],
        ["🐶", "🐱", "🐭", "🐰", "🦊", "🐻"],
        ["🚗", "🚌", "🚲", "🚂", "✈️", "🚀"],
        ["⚽", "🏀", "🎾", "🏈", "🏐", "⚾"],
        ["🌷", "🌻", "🌹", "🌼", "🌸", "🌺"],
        ["👕", "👖", "🧦", "👗", "🧢", "🧤"],
    ];

    private static readonly string[] Gruppenname =
        ["Obst", "Tiere", "Fahrzeuge", "Bälle", "Blumen", "Kleidung"];

    private static readonly string[] Formen =
        ["🔴", "🔵", "🟡", "🟢", "⭐", "🔺", "🟣", "❤️"];

    private LeseAufgabe Muster(int teile)
    {
        // Candidates are the eight shapes plus one random picture group, shuffled together, so a
        // pattern may mix shapes and pictures; the first teile of them are the distinct pictures
        // the blueprint indexes.
        var bilder = Formen.Concat(Eins(Bildgruppen)).OrderBy(_ => zufall.Next()).Take(teile).ToArray();
        // Bauplan = die Folge der Bilder, die sich wiederholt
        int[] bauplan = teile switch
        {
            2 => [0, 1],
            3 => Eins<int[]>([[0, 1, 2], [0, 0, 1], [0, 1, 1]]),
            _ => Eins<int[]>([[0, 1, 1, 2], [0, 1, 2, 3], [0, 0, 1, 2]]),
        };

        // The row shows the blueprint at least twice plus a partial repeat: for two parts 4 + 1 =
        // 5 items, for three 7 or 8, for four 9 to 11.
        int laenge = bauplan.Length * 2 + zufall.Next(1, bauplan.Length);
        var folge = Enumerable.Range(0, laenge).Select(i => bilder[bauplan[i % bauplan.Length]]).ToList();
        // The answer is the blueprint entry at the position right after the row. Example:
        // blueprint 0, 1 and length 5 give A B A B A, and 5 % 2 = 1 makes B correct.
        string richtig = bilder[bauplan[laenge % bauplan.Length]];

        // Options are the answer, the pattern's pictures and two unused shapes, cut to four after
        // duplicates are removed; with four parts the answer and the other three pictures already
        // fill all four places, so no extra shape is added.
        var (optionen, index) = Mischen(
            new[] { richtig }.Concat(bilder)
                .Concat(Formen.Where(b => !bilder.Contains(b)).OrderBy(_ => zufall.Next()).Take(2))
                .Distinct().Take(4));

        var baustein = string.Join(" ", bauplan.Select(i => bilder[i]));
        return new LeseAufgabe("wahl", null, null, string.Join(" ", folge) + " ❓",
            "Was kommt als Nächstes?", optionen, index,
            "Muster erkennen", "Schau dir die Reihe genau an. Was kommt als Nächstes?",
            OptionenSindBilder: true,
            Erklaerung: $"Das Muster wiederholt sich: {baustein}");
    }

    private LeseAufgabe PasstNicht()
    {
        var a = zufall.Next(Bildgruppen.Length);
        // Adding 1 to 5 modulo 6 guarantees that group b differs from group a; since no picture
        // occurs in two groups, IndexOf finds exactly one odd option.
        var b = (a + zufall.Next(1, Bildgruppen.Length)) % Bildgruppen.Length;
        var gleich = Bildgruppen[a].OrderBy(_ => zufall.Next()).Take(3);
        var anders = Eins(Bildgruppen[b]);

        var optionen = gleich.Append(anders).OrderBy(_ => zufall.Next()).ToArray();
        return new LeseAufgabe("wahl", null, null, null,
            "Was passt nicht dazu?", optionen, Array.IndexOf(optionen, anders),
            "Ordnen", "Was passt nicht dazu?",
            OptionenSindBilder: true,
            Erklaerung: $"Die anderen gehören alle zu: {Gruppenname[a]}. {anders} nicht.");
    }

    /// <summary>
    /// Die Regel hängt von der Klassenstufe ab: in den unteren wird nur addiert
    /// (damit es für jüngere lesbar bleibt), erst weiter oben kommen × 2 und −.
    /// </summary>
    private LeseAufgabe Zahlenfolge()
    {
        var regeln = stufen.Stufe <= 2
            ? new (Func<int, int> rechne, string text)[] { (x => x + 2, "immer + 2"), (x => x + 5, "immer + 5"), (x => x + 10, "immer + 10"), (x => x + 3, "immer + 3") }
            : new (Func<int, int> rechne, string text)[] { (x => x + 4, "immer + 4"), (x => x - 3, "immer − 3"), (x => x * 2, "immer × 2"), (x => x + 9, "immer + 9"), (x => x - 5, "immer − 5") };

        var (rechne, text) = Eins(regeln);

        // The start range follows from the rule's label: subtraction starts at 30 to 59, so even
        // five steps of − 5 end at 5 or above; doubling starts at 1 to 3, at most giving 3, 6, 12,
        // 24, 48 and 96; other rules start at 0 to 19.
        var start = text.Contains('−') ? zufall.Next(30, 60) : text.Contains('×') ? zufall.Next(1, 4) : zufall.Next(0, 20);
        var folge = new List<int> { start };
        // Five numbers are shown and the sixth is asked. Example: + 5 from 3 gives 3, 8, 13, 18,
        // 23 and the answer 28.
        for (var i = 0; i < 4; i++) folge.Add(rechne(folge[^1]));
        var naechstes = rechne(folge[^1]);

        // The answer is placed first for Mischen, followed by nearby wrong values; for the answer
        // 28 the options are 28, 29, 26 and 38.
        var (optionen, index) = Mischen(new[] { naechstes, naechstes + 1, naechstes - 2, naechstes + 10, folge[^1] + 1, naechstes + 2, naechstes - 1 }
            .Distinct().Take(4).Select(x => x.ToString()));

        return new LeseAufgabe("wahl", null, null, string.Join(", ", folge) + ", ❓",
            "Welche Zahl kommt als Nächstes?", optionen, index,
            "Zahlenfolgen", string.Join(", ", folge) + " … Welche Zahl kommt als Nächstes?",
            OptionenSindBilder: false,
            Erklaerung: $"Die Regel ist: {text}.");
    }

    private static readonly string[] Namen =
        ["Anna", "Ben", "Lea", "Tom", "Mia", "Paul", "Emma", "Finn", "Lina", "Noah"];

    private static readonly string[] Tage =
        ["Montag", "Dienstag", "Mittwoch", "Donnerstag", "Freitag", "Samstag", "Sonntag"];

    private static readonly (string raetsel, string richtig, string[] falsch)[] Raetsel =
    [
        ("Ich habe Blätter, bin aber kein Baum. Man kann in mir lesen. Was bin ich?", "📕 ein Buch", ["🌳 ein Baum", "🌷 eine Blume"]),
        ("Ich habe Zeiger, aber keine Hände. Was bin ich?", "⏰ eine Uhr", ["🧤 ein Handschuh", "🧭 ein Kompass"]),
        ("Je mehr du von mir wegnimmst, desto größer werde ich. Was bin ich?", "🕳\uFE0F ein Loch", ["🎈 ein Ballon", "🍰 ein Kuchen"]),
        ("Ich werde nass, während ich trockne. Was bin ich?", "🧻 ein Handtuch", ["☂\uFE0F ein Regenschirm", "🧽 ein Schwamm"]),
        ("Ich habe Zähne, kann aber nicht beißen. Was bin ich?", "💇 ein Kamm", ["🦈 ein Hai", "🐊 ein Krokodil"]),
        ("Ich laufe, habe aber keine Beine. Was bin ich?", "💧 Wasser", ["🐌 eine Schnecke", "🚗 ein Auto"]),
        ("Ich habe einen Hals, aber keinen Kopf. Was bin ich?", "🍾 eine Flasche", ["🦒 eine Giraffe", "🧣 ein Schal"]),
        ("Ich bin immer vor dir, aber du kannst mich nie sehen. Was bin ich?", "📅 die Zukunft", ["👀 die Augen", "🌙 der Mond"]),
        ("Ich habe viele Tasten, aber ich bin kein Klavier. Mit mir schreibt man. Was bin ich?", "⌨\uFE0F eine Tastatur", ["🎹 ein Klavier", "📱 ein Handy"]),
        ("Ich gehe hoch und runter, bewege mich aber nicht vom Fleck. Was bin ich?", "🏠 eine Treppe", ["🎢 eine Achterbahn", "🎈 ein Ballon"]),
    ];

    private LeseAufgabe RaetselAufgabe()
    {
        var (raetsel, antwort, falsch) = Eins(alleRaetsel);

        // die richtige Antwort, die falschen dieses Rätsels
        // und dazu eine richtige Antwort eines anderen Rätsels
        var quelle = alleRaetsel.Select(x => x.richtig)
            .Where(a => a != antwort && !falsch.Contains(a))
            .OrderBy(_ => zufall.Next())
            .Take(1);
        // The extra answer from another riddle must differ from this answer and its wrong answers,
        // so Distinct drops nothing; if no riddle qualifies, Take(1) yields nothing and only the
        // riddle's own options remain. Prepend puts the correct answer first for Mischen.
        var (optionen, index) = Mischen(falsch.Concat(quelle).Prepend(antwort));

        return new LeseAufgabe("wahl", "🤔", null, raetsel,
            "Was ist die Lösung?", optionen, index,
            "Rätsel", raetsel, OptionenSindBilder: false);
    }

    private LeseAufgabe Vergleich()
    {
        // The sentences always rank drei[0] above drei[1] above drei[2], so index 0 answers the
        // question for the highest and index 2 the question for the lowest.
        var drei = Namen.OrderBy(_ => zufall.Next()).Take(3).ToArray();
        var fragen = new (string eigenschaft, string frage, int index)[]
        {
            ("größer", "Wer ist am kleinsten?", 2),
            ("größer", "Wer ist am größten?", 0),
            ("schneller", "Wer ist am langsamsten?", 2),
            ("älter", "Wer ist am jüngsten?", 2),
            ("älter", "Wer ist am ältesten?", 0),
        };
        var (eigenschaft, frage, index) = Eins(fragen);

        // Both variants state the same two facts in swapped order; ranking and answer stay the
        // same.
        var reihenfolge = zufall.Next(2) == 0
            ? $"{drei[0]} ist {eigenschaft} als {drei[1]}. {drei[1]} ist {eigenschaft} als {drei[2]}."
            : $"{drei[1]} ist {eigenschaft} als {drei[2]}. {drei[0]} ist {eigenschaft} als {drei[1]}.";

        // A fourth name absent from the statements serves as a distractor; Namen has ten entries,
        // so one always remains.
        var fremder = Namen.Where(n => !drei.Contains(n)).OrderBy(_ => zufall.Next()).First();
        // Skip(index).Take(1) puts the answer first, as Mischen needs, followed by the other two
        // names and the stranger. Example: Anna, Ben, Lea with "Wer ist am kleinsten?" gives index
        // 2, so Lea is correct.
        var (optionen, loesung) = Mischen(drei.Skip(index).Take(1).Concat(drei.Where((_, i) => i != index)).Append(fremder));

        var sprechtext = reihenfolge + " " + frage;
        return new LeseAufgabe("wahl", "🧠", null, reihenfolge, frage, optionen, loesung,
            "Logisch denken",
            sprechtext,
            OptionenSindBilder: false,
            Erklaerung: (eigenschaft switch { "größer" => "Vom Größten zum Kleinsten", "schneller" => "Vom Schnellsten zum Langsamsten", _ => "Vom Ältesten zum Jüngsten" }) + ": " + string.Join(" – ", drei) + ".");
    }

    private LeseAufgabe Wochentag()
    {
        var heute = zufall.Next(7);
        var offsets = new (int versatz, string wort)[] { (1, "morgen"), (2, "übermorgen"), (-1, "gestern"), (-2, "vorgestern") };
        var (versatz, wort) = Eins(offsets);
        // Adding 7 before the second modulo keeps the result in 0 to 6 for negative offsets:
        // Montag (0) minus 2 gives −2 % 7 = −2, then 5, which is Samstag.
        var ziel = ((heute + versatz) % 7 + 7) % 7;

        // Distractors are neighbours of the target and today; when today is itself a neighbour,
        // Distinct drops the copy and the next candidate fills the fourth place. Example: morgen
        // from Montag targets Dienstag, today equals the target's predecessor and is dropped, so
        // Donnerstag joins.
        var (optionen, index) = Mischen(new[] { Tage[ziel], Tage[(ziel + 1) % 7], Tage[(ziel + 6) % 7], Tage[heute], Tage[(ziel + 2) % 7], Tage[(ziel + 5) % 7] }.Distinct().Take(4));
        return new LeseAufgabe("wahl", "📅", null, "Heute ist " + Tage[heute] + ".",
            "Welcher Tag ist " + wort + "?", optionen, index, "Wochentage",
            $"Heute ist {Tage[heute]}. Welcher Tag ist {wort}?",
            OptionenSindBilder: false,
            Erklaerung: $"Wenn heute {Tage[heute]} ist, ist {wort} {Tage[ziel]}.");
    }
}
