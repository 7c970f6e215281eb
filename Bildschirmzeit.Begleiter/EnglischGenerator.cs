/*
 * Builds four-option English quiz tasks for a child: it picks a word or sentence, collects
 * plausible wrong answers, shuffles the options and packs everything into a LeseAufgabe. Built-in
 * words and sentences are combined with server-supplied ones once per instance. A LernStufen
 * object holds the level. Naechste asks it for a level, which controls both the allowed question
 * types and the word pool, and Rueckmeldung passes each answer's correctness back to it. A queue
 * of recently shown words survives between calls, so repeats are spread apart.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Bildschirmzeit.Begleiter;

/// <summary>Generiert Englisch-Aufgaben: Wörter (Bild↔Wort, Deutsch↔Englisch) und einfache
/// Sätze (verstehen, welcher Satz auf Deutsch dazu passt). Baut auf den allerersten englischen
/// Wörtern (Grundschul-Englisch) auf; die Sprachausgabe spricht englisch.</summary>
internal class EnglischGenerator : ILernQuelle
{
    /// <summary>Stufe 0–1: nur Grundwörter (Farben, Tiere, Zahlen); ab Stufe 2 alle Wörter,
    /// ab Stufe 5 auch Sätze.</summary>
    private readonly LernStufen stufen;

    /// <summary>
    /// One shared generator drives word choice, distractor order, option shuffling and question
    /// type.
    /// </summary>
    private readonly System.Random zufall = new();
    /// <summary>
    /// Holds the English text of recently chosen words. Waehlen reads, appends and trims it, and it
    /// is not cleared when the level changes.
    /// </summary>
    private readonly Queue<string> zuletzt = new();

    // Art: 0=Farbe, 1=Tier, 2=Zahl, 3=Gegenstand.
    private record Wort(string En, string De, string Bild, int Gruppe, int Art = 3);

    // Die eingebauten Wörter (Englisch;Deutsch;Bild;Gruppe) – einfache Nomen aus dem
    // Grundschul-Englisch-Standard, damit die Sprachausgabe über die vorinstallierten
    // englischen Stimmen klappt.
    private static readonly Wort[] EingebauteWoerter =
    [
        new("red", "rot", "🔴", 0), new("blue", "blau", "🔵", 0), new("green", "grün", "🟢", 0),
        new("yellow", "gelb", "🟡", 0), new("orange", "orange", "🟠", 0), new("purple", "lila", "🟣", 0),
        new("black", "schwarz", "⚫", 0), new("white", "weiß", "⚪", 0), new("brown", "braun", "🟤", 0),
        new("dog", "Hund", "🐶", 0), new("cat", "Katze", "🐱", 0), new("mouse", "Maus", "🐭", 0),
        new("horse", "Pferd", "🐴", 0), new("cow", "Kuh", "🐮", 0), new("pig", "Schwein", "🐷", 0),
        new("bird", "Vogel", "🐦", 0), new("fish", "Fisch", "🐟", 0), new("rabbit", "Hase", "🐰", 0),
        new("lion", "Löwe", "🦁", 0), new("elephant", "Elefant", "🐘", 0), new("monkey", "Affe", "🐵", 0),
        new("bear", "Bär", "🐻", 0), new("frog", "Frosch", "🐸", 0), new("duck", "Ente", "🦆", 0),
        new("one", "eins", "1️⃣", 0), new("two", "zwei", "2️⃣", 0), new("three", "drei", "3️⃣", 0),
        new("four", "vier", "4️⃣", 0), new("five", "fünf", "5️⃣", 0), new("six", "sechs", "6️⃣", 0),
        new("seven", "sieben", "7️⃣", 0), new("eight", "acht", "8️⃣", 0), new("nine", "neun", "9️⃣", 0),
        new("ten", "zehn", "🔟", 0),
        new("apple", "Apfel", "🍎", 1), new("banana", "Banane", "🍌", 1), new("bread", "Brot", "🍞", 1),
        new("milk", "Milch", "🥛", 1), new("cheese", "Käse", "🧀", 1), new("egg", "Ei", "🥚", 1),
        new("cake", "Kuchen", "🍰", 1), new("pizza", "Pizza", "🍕", 1), new("carrot", "Karotte", "🥕", 1),
        new("strawberry", "Erdbeere", "🍓", 1), new("ice cream", "Eis", "🍦", 1), new("grapes", "Trauben", "🍇", 1),
        new("shirt", "T-Shirt", "👕", 1), new("shoe", "Schuh", "👟", 1), new("hat", "Hut", "🎩", 1),
        new("dress", "Kleid", "👗", 1), new("socks", "Socken", "🧦", 1), new("glasses", "Brille", "👓", 1),
        new("eye", "Auge", "👁️", 1), new("ear", "Ohr", "👂", 1), new("nose", "Nase", "👃", 1),
        new("hand", "Hand", "✋", 1), new("foot", "Fuß", "🦶", 1),
        new("ball", "Ball", "⚽", 1), new("book", "Buch", "📕", 1), new("car", "Auto", "🚗", 1),
        new("house", "Haus", "🏠", 1), new("tree", "Baum", "🌳", 1), new("sun", "Sonne", "☀️", 1),
        new("moon", "Mond", "🌙", 1), new("star", "Stern", "⭐", 1), new("flower", "Blume", "🌷", 1),
        new("bike", "Fahrrad", "🚲", 1), new("school", "Schule", "🏫", 1), new("bed", "Bett", "🛏️", 1),
    ];

    // Einfache englische Sätze mit deutscher Übersetzung – baut auf den allerersten
    // Standard-Aktivitäten auf: Namen, sich vorstellen, Begrüßen, Farben, Zahlen.
    private static readonly (string En, string De)[] EingebauteSaetze =
    [
        ("I like apples.", "Ich mag Äpfel."),
        ("The cat is black.", "Die Katze ist schwarz."),
        ("I have a dog.", "Ich habe einen Hund."),
        ("The sun is yellow.", "Die Sonne ist gelb."),
        ("I can see a bird.", "Ich sehe einen Vogel."),
        ("My name is Tom.", "Ich heiße Tom."),
        ("I am seven.", "Ich bin sieben."),
        ("Good morning!", "Guten Morgen!"),
        ("Thank you!", "Danke!"),
        ("How are you?", "Wie geht es dir?"),
        ("The ball is red.", "Der Ball ist rot."),
        ("I have two cats.", "Ich habe zwei Katzen."),
        ("Goodbye!", "Auf Wiedersehen!"),
        ("I like ice cream.", "Ich mag Eis."),
        ("The house is big.", "Das Haus ist groß."),
    ];

    /// <summary>
    /// Art is recomputed from each built-in word's array position, so the order of
    /// EingebauteWoerter matters. Indices 0–8 become colours, 9–23 animals, 24–33 numbers and the
    /// rest objects. For example, "dog" at index 9 gets Art 1. Server words keep the Art they
    /// arrive with, and ServerInhalte.Mit combines both lists keyed by the English text.
    /// </summary>
    private readonly List<Wort> woerter = ServerInhalte.Mit(
        EingebauteWoerter.Select((w, i) => w with { Art = i < 9 ? 0 : i < 24 ? 1 : i < 34 ? 2 : 3 }),
        ServerInhalte.EnglischWoerter.Select(w => new Wort(w.En, w.De, w.Bild, w.Gruppe, w.Art)),
        w => w.En);

    /// <summary>
    /// Sentences are combined the same way, keyed by the English sentence.
    /// </summary>
    private readonly List<(string En, string De)> saetze = ServerInhalte.Mit(
        EingebauteSaetze, ServerInhalte.EnglischSaetze, s => s.En);

    public EnglischGenerator(int klassenstufe)
    {
        stufen = new LernStufen("englisch", klassenstufe, [(0, 0, 2), (0, 0, 3), (1, 0, 4), (2, 1, 5)]);
    }

    /// <summary>
    /// Only the level object reacts to answers. The word history in zuletzt is unaffected.
    /// </summary>
    public void Rueckmeldung(bool richtig) => stufen.Rueckmeldung(richtig);

    /// <summary>Wählt ein Wort, dessen Gruppe zur Stufe passt (unter Stufe 2 nur Gruppe 0, ab 2 alle).</summary>
    private Wort Waehlen(int stufe)
    {
        // Below level 2 only group-0 words qualify, which is 34 built-in words plus any group-0
        // server words. From level 2 on, every word does.
        var passend = woerter.Where(w => stufe >= 2 || w.Gruppe == 0).ToList();
        // So lange wie möglich kein Wort doppelt hintereinander zeigen.
        var frisch = passend.Where(w => !zuletzt.Contains(w.En)).ToList();
        // If every eligible word is in the history, the whole pool is used rather than failing on
        // an empty list.
        var quelle = frisch.Count > 0 ? frisch : passend;
        var wort = quelle[zufall.Next(quelle.Count)];
        // The history is cut to two thirds of the current pool. With 34 words that is 34 * 2 / 3 =
        // 22 entries, so a word returns after at least 22 other picks.
        zuletzt.Enqueue(wort.En);
        while (zuletzt.Count > passend.Count * 2 / 3) zuletzt.Dequeue();
        return wort;
    }

    /// <summary>Andere Wörter derselben Art → plausible Fehlantworten (Farben vs. Farben,
    /// Zahlen vs. Zahlen …); reichen sie nicht, kommen beliebige andere Wörter dazu.</summary>
    private List<Wort> Andere(Wort wort, int anzahl) =>
        woerter.Where(w => w != wort && w.Art == wort.Art).OrderBy(_ => zufall.Next())
            .Concat(woerter.Where(w => w != wort).OrderBy(_ => zufall.Next()))
            .Distinct().Take(anzahl).ToList();

    /// <summary>Mischt die Optionen zufällig; die erste ist die richtige. Gibt die Optionen und
    /// die neue Position der richtigen zurück.</summary>
    private (string[] Optionen, int Richtig) Mischen(IEnumerable<string> optionen)
    {
        // Callers always put the correct answer first, so it is captured before shuffling.
        var liste = optionen.ToArray();
        var richtig = liste[0];
        // Random.Shuffle reorders the array in place.
        zufall.Shuffle(liste);
        // The new position is found by value, not by reference.
        return (liste, Array.IndexOf(liste, richtig));
    }

    public LeseAufgabe Naechste()
    {
        // The level maps to question types as follows. Level 0 gives only type 0 (picture →
        // English). Levels 1 and 2 add type 1 (English → picture). Level 3 adds type 2 (German →
        // English). Level 4 adds type 3 (English → German). Level 5 and above add type 4
        // (sentences).
        var stufe = stufen.Fuer(zufall);
        // Stufe 0 nur Bild → Wort, je höher, desto mehr Aufgabenarten; ab Stufe 5 auch Sätze verstehen
        int typ = stufe switch { 0 => 0, 1 => zufall.Next(2), 2 => zufall.Next(2), 3 => zufall.Next(3), 4 => zufall.Next(4), _ => zufall.Next(5) };

        // Sentence tasks bypass Waehlen, so they neither use nor update the word history.
        if (typ == 4)
        {
            var (en, de) = saetze[zufall.Next(saetze.Count)];
            // Distractors are the German translations of up to three other sentences, chosen in
            // random order. Any sentence sharing the same English text is excluded.
            var falscheSaetze = saetze.Where(s => s.En != en).OrderBy(_ => zufall.Next())
                .Select(s => s.De).Take(3);
            // Prepend puts the correct translation first, as Mischen requires.
            var (optionen, antwort) = Mischen(falscheSaetze.Prepend(de));
            return new LeseAufgabe("wahl", "💬", null, en,
                "Was heißt das auf Deutsch?", optionen, antwort, "Sätze verstehen", en, false, null, null, "en");
        }

        // Chosen only for word tasks. It draws from the level's word pool and updates the history.
        var wort = Waehlen(stufe);
        const int anzahl = 3;                      // 4 Optionen
        // Words of the same Art come first, so colours compete with colours. Other words then fill
        // up. Distinct drops the second copy of any same-Art word, and Take stops at three. With
        // fewer than three other words, fewer options result.
        var andere = Andere(wort, anzahl);
        switch (typ)
        {
            case 0:
                {
                    // The picture is shown and the child chooses among English words. The text
                    // after the options pairs picture, English word and German meaning.
                    var (optionen, antwort) = Mischen(andere.Select(w => w.En).Prepend(wort.En));
                    return new LeseAufgabe("wahl", wort.Bild, null, null,
                        "Wie heißt das auf Englisch?", optionen, antwort,
                        "Wörter erkennen", "Wie heißt das auf Englisch?", false,
                        $"{wort.Bild} = {wort.En} ({wort.De})", null, null);
                }
            case 1:
                {
                    // Here the options are pictures, and the English word is passed both as text
                    // and with "en".
                    var (optionen, antwort) = Mischen(andere.Select(w => w.Bild).Prepend(wort.Bild));
                    return new LeseAufgabe("wahl", null, null, wort.En,
                        "Welches Bild passt?", optionen, antwort,
                        "Wörter verstehen", wort.En, true, null, null, "en");
                }
            case 2:
                {
                    // The German word and its picture are shown, and the child picks the English
                    // word.
                    var (optionen, antwort) = Mischen(andere.Select(w => w.En).Prepend(wort.En));
                    return new LeseAufgabe("wahl", wort.Bild, null, wort.De,
                        "Was heißt das auf Englisch?", optionen, antwort,
                        "Deutsch → Englisch", wort.De + ". Was heißt das auf Englisch?", false,
                        $"{wort.De} heißt auf Englisch „{wort.En}“.", null, null);
                }
            default:
                {
                    // The English word is shown, and the options are German meanings.
                    var (optionen, antwort) = Mischen(andere.Select(w => w.De).Prepend(wort.De));
                    return new LeseAufgabe("wahl", null, null, wort.En,
                        "Was heißt das auf Deutsch?", optionen, antwort,
                        "Englisch → Deutsch", wort.En, false, null, null, "en");
                }
        }
    }
}
