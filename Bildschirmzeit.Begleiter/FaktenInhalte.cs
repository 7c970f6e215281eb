/*
 * Holds a fixed catalogue of German sentences for a "fact or opinion?" exercise, with no logic of
 * its own. Each entry is a FaktSatz record that pairs a sentence with its category (Fakt, Meinung
 * or Falsch), a level and a short child-friendly explanation of why that category applies. Other
 * code only has to read the static array and pick entries by category or level.
 */
namespace Bildschirmzeit.Begleiter;

/// <summary>Ein einzelner Satz in "Fakt oder Meinung?".</summary>
internal record FaktSatz(string Satz, SatzArt Art, int Stufe, string Warum);

/// <summary>
/// Die Trainingsinhalte für „Fakt oder Meinung?": Sätze über die echte Welt,
/// die sich prüfen lassen (Fakt), die Geschmackssache sind (Meinung) oder
/// die schlicht nicht stimmen (Falsch).
/// </summary>
internal static class FaktenInhalte
{
    /// <summary>
    /// Holds 60 entries: 24 Fakt, 22 Meinung and 14 Falsch. Every Stufe value is 1 or 2; for
    /// example, Fakt has 12 entries at each level, while Falsch has 6 at level 1 and 8 at level 2.
    /// Entries are grouped by category and then by ascending level, but nothing shown here depends
    /// on that order. Many Falsch sentences are a false twin of a Fakt sentence, such as seven
    /// versus ten days in a week, and their Warum text states the correct value. The readonly
    /// modifier only stops the field from being reassigned; array slots can still be replaced.
    /// </summary>
    public static readonly FaktSatz[] Saetze =
    [
        // ── Fakt (überprüfbar) ────────────────────────────────────────────
        new("Die Erde ist rund.",
            SatzArt.Fakt, 1,
            "Das kann man prüfen, zum Beispiel auf Fotos aus dem Weltall."),

        new("Ein Hund hat vier Beine.",
            SatzArt.Fakt, 1,
            "Das kann man nachzählen – es stimmt."),

        new("Eine Woche hat sieben Tage.",
            SatzArt.Fakt, 1,
            "Das steht in jedem Kalender: Montag bis Sonntag."),

        new("Fische leben im Wasser.",
            SatzArt.Fakt, 1,
            "Das kann man beobachten – Fische atmen mit Kiemen im Wasser."),

        new("Eis schmilzt, wenn es warm wird.",
            SatzArt.Fakt, 1,
            "Das kann man ausprobieren: Leg einen Eiswürfel in die Sonne."),

        new("Ein Dreieck hat drei Ecken.",
            SatzArt.Fakt, 1,
            "Das steckt schon im Namen – und man kann es nachzählen."),

        new("Bienen können fliegen.",
            SatzArt.Fakt, 1,
            "Das kann jeder im Garten beobachten."),

        new("Kühe fressen Gras.",
            SatzArt.Fakt, 1,
            "Das kann man auf jeder Weide sehen."),

        new("Im Winter ist es meistens kälter als im Sommer.",
            SatzArt.Fakt, 1,
            "Das kann man mit einem Thermometer messen."),

        new("Die Sonne geht am Morgen auf.",
            SatzArt.Fakt, 1,
            "Das kann man jeden Tag beobachten."),

        new("Ein Auto hat ein Lenkrad.",
            SatzArt.Fakt, 1,
            "Das kann man in jedem Auto sehen."),

        new("Vögel haben Federn.",
            SatzArt.Fakt, 1,
            "Das kann man beobachten – alle Vögel haben Federn."),

        new("Ein Jahr hat zwölf Monate.",
            SatzArt.Fakt, 2,
            "Von Januar bis Dezember sind es zwölf – das kann man nachzählen."),

        new("Wale sind Säugetiere.",
            SatzArt.Fakt, 2,
            "Wale atmen Luft und füttern ihre Babys mit Milch – wie alle Säugetiere."),

        new("Wasser gefriert bei null Grad Celsius.",
            SatzArt.Fakt, 2,
            "Das kann man mit einem Thermometer messen."),

        new("Die Sonne ist ein Stern.",
            SatzArt.Fakt, 2,
            "Forscher haben das herausgefunden – sie ist der Stern, der uns am nächsten ist."),

        new("Deutschland hat 16 Bundesländer.",
            SatzArt.Fakt, 2,
            "Das kann man auf jeder Deutschlandkarte nachzählen."),

        new("Ein Kilometer hat 1000 Meter.",
            SatzArt.Fakt, 2,
            "So ist es festgelegt – „Kilo“ bedeutet tausend."),

        new("Pflanzen brauchen Licht zum Wachsen.",
            SatzArt.Fakt, 2,
            "Das kann man mit einem Versuch prüfen: Ohne Licht werden Pflanzen blass und schwach."),

        new("Spinnen haben acht Beine.",
            SatzArt.Fakt, 2,
            "Das kann man nachzählen."),

        new("Die Erde dreht sich um die Sonne.",
            SatzArt.Fakt, 2,
            "Das haben Forscher schon vor langer Zeit herausgefunden – eine Runde dauert ein Jahr."),

        new("Pinguine können nicht fliegen.",
            SatzArt.Fakt, 2,
            "Pinguine haben Flügel, aber sie benutzen sie zum Schwimmen."),

        new("Berlin ist die Hauptstadt von Deutschland.",
            SatzArt.Fakt, 2,
            "Das kann man in jedem Atlas nachschlagen."),

        new("Der Mount Everest ist der höchste Berg der Welt.",
            SatzArt.Fakt, 2,
            "Das wurde gemessen – er ist fast 9 Kilometer hoch."),

        // ── Meinung (Geschmackssache) ─────────────────────────────────────
        new("Pizza ist das leckerste Essen.",
            SatzArt.Meinung, 1,
            "Das findet nicht jeder – andere mögen vielleicht Nudeln lieber."),

        new("Hunde sind die besten Haustiere.",
            SatzArt.Meinung, 1,
            "Manche finden Katzen oder Hasen besser – das ist Geschmackssache."),

        new("Blau ist die schönste Farbe.",
            SatzArt.Meinung, 1,
            "Jeder hat eine andere Lieblingsfarbe."),

        new("Fußball ist langweilig.",
            SatzArt.Meinung, 1,
            "Viele finden Fußball spannend – das ist eine Meinung."),

        new("Der Sommer ist die schönste Jahreszeit.",
            SatzArt.Meinung, 1,
            "Manche mögen den Winter lieber, weil es Schnee gibt."),

        new("Erdbeereis schmeckt am besten.",
            SatzArt.Meinung, 1,
            "Was am besten schmeckt, findet jeder anders."),

        new("Katzen sind süßer als Hunde.",
            SatzArt.Meinung, 1,
            "„Süß“ findet jeder etwas anderes."),

        new("Malen macht mehr Spaß als Basteln.",
            SatzArt.Meinung, 1,
            "Was Spaß macht, ist für jeden anders."),

        new("Regenwetter ist doof.",
            SatzArt.Meinung, 1,
            "Manche springen gern in Pfützen – das ist eine Meinung."),

        new("Der Zoo ist der tollste Ausflug.",
            SatzArt.Meinung, 1,
            "Andere fahren lieber ins Schwimmbad – Geschmackssache."),

        new("Schokolade ist die beste Süßigkeit.",
            SatzArt.Meinung, 1,
            "Manche mögen Gummibärchen lieber."),

        new("Dinosaurier sind die coolsten Tiere.",
            SatzArt.Meinung, 1,
            "„Cool“ findet jeder etwas anderes."),

        new("Mathe ist das wichtigste Schulfach.",
            SatzArt.Meinung, 2,
            "„Am wichtigsten“ kann man nicht messen – andere finden Deutsch wichtiger."),

        new("Das neue Spielzeug ist viel zu teuer.",
            SatzArt.Meinung, 2,
            "Der Preis ist ein Fakt, aber „zu teuer“ findet jeder anders."),

        new("Bücher sind besser als Filme.",
            SatzArt.Meinung, 2,
            "„Besser“ ist hier Geschmackssache."),

        new("Der Film war spannend.",
            SatzArt.Meinung, 2,
            "Ob etwas spannend ist, empfindet jeder anders."),

        new("Im Sommer ist es zu heiß.",
            SatzArt.Meinung, 2,
            "Die Temperatur kann man messen, aber „zu heiß“ ist eine Meinung."),

        new("Unsere Stadt hat den schönsten Spielplatz.",
            SatzArt.Meinung, 2,
            "„Am schönsten“ kann man nicht prüfen."),

        new("Gemüse schmeckt nicht so gut wie Obst.",
            SatzArt.Meinung, 2,
            "Geschmack ist bei jedem anders."),

        new("Lesen ist entspannender als Fernsehen.",
            SatzArt.Meinung, 2,
            "Was entspannend ist, empfindet jeder anders."),

        new("Früh aufstehen ist anstrengend.",
            SatzArt.Meinung, 2,
            "Manche stehen gern früh auf – das ist eine Meinung."),

        new("Elefanten sind die interessantesten Tiere.",
            SatzArt.Meinung, 2,
            "„Am interessantesten“ findet jeder etwas anderes."),

        // ── Falsch (stimmen nicht) ────────────────────────────────────────
        new("Der Mond ist aus Käse.",
            SatzArt.Falsch, 1,
            "Das kann man prüfen – und es stimmt nicht. Der Mond ist aus Gestein."),

        new("Kühe können fliegen.",
            SatzArt.Falsch, 1,
            "Das kann man prüfen – Kühe haben keine Flügel."),

        new("Eine Woche hat zehn Tage.",
            SatzArt.Falsch, 1,
            "Stimmt nicht – eine Woche hat sieben Tage."),

        new("Schnee ist heiß.",
            SatzArt.Falsch, 1,
            "Stimmt nicht – Schnee ist gefrorenes Wasser und kalt."),

        new("Ein Dreieck hat vier Ecken.",
            SatzArt.Falsch, 1,
            "Stimmt nicht – ein Dreieck hat drei Ecken."),

        new("Die Sonne geht mitten in der Nacht auf.",
            SatzArt.Falsch, 1,
            "Stimmt nicht – die Sonne geht am Morgen auf."),

        new("Spinnen sind Insekten.",
            SatzArt.Falsch, 2,
            "Stimmt nicht – Spinnen haben acht Beine, Insekten nur sechs."),

        new("Wale sind Fische.",
            SatzArt.Falsch, 2,
            "Stimmt nicht – Wale sind Säugetiere und atmen Luft."),

        new("Die Sonne dreht sich um die Erde.",
            SatzArt.Falsch, 2,
            "Stimmt nicht – die Erde dreht sich um die Sonne."),

        new("Berlin ist die Hauptstadt von Frankreich.",
            SatzArt.Falsch, 2,
            "Stimmt nicht – die Hauptstadt von Frankreich ist Paris."),

        new("Ein Jahr hat 300 Tage.",
            SatzArt.Falsch, 2,
            "Stimmt nicht – ein Jahr hat 365 Tage, manchmal 366."),

        new("Pinguine leben am Nordpol.",
            SatzArt.Falsch, 2,
            "Stimmt nicht – Pinguine leben auf der Südhalbkugel, zum Beispiel in der Antarktis."),

        new("Fledermäuse sind Vögel.",
            SatzArt.Falsch, 2,
            "Stimmt nicht – Fledermäuse sind Säugetiere, sie haben Fell statt Federn."),

        new("Wasser kocht schon bei 30 Grad Celsius.",
            SatzArt.Falsch, 2,
            "Stimmt nicht – Wasser kocht erst bei etwa 100 Grad Celsius.")
    ];
}
