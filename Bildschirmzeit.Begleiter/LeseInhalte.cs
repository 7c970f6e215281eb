/*
 * Holds the fixed German reading-practice content as static arrays. The content is picture words
 * with emoji and look-alike distractors, gap sentences with answer choices and a category label,
 * yes/no statements with their truth value, read-aloud sentences in two difficulty sets, and short
 * and long texts with three comprehension questions each. There is no logic here, only data built
 * by constructors and tuple literals. In every gap sentence and every text question, the option
 * that fits is listed first.
 */
namespace Bildschirmzeit.Begleiter;

/// <summary>
/// The arrays are static readonly, so they are built once when the class is first used and then
/// shared by every reader in the assembly. Readonly fixes only the array references, not their
/// contents. The individual slots can still be reassigned by any internal code, so entries should
/// be treated as read-only by convention. Each gap sentence contains the blank marker ___ exactly
/// once. Its third argument is either "Lückensätze" or "Grammatik". In the text questions, the farm
/// item "Welche Tiere gibt es nicht auf dem Hof?" is the only one asking for the option that does
/// not match the text.
/// </summary>
internal static class LeseInhalte
{
    /// <summary>
    /// Each entry gives the word, an emoji to show for it, two distractor words, and a flag. The
    /// distractors look or sound like the target, such as Hund against Mund and Hand. The flag is
    /// false only for Eis, Ei, Eule, Schuh, Schaf, Schnecke and Schlüssel. Distractors are not
    /// unique across entries and may themselves be target words: Hase lists Nase and Nase lists
    /// Hase, and Hund and Mond share the same pair. The Sonne, Herz and Wolke emoji end with
    /// U+FE0F, the variation selector asking for emoji rather than text rendering. Those strings
    /// are therefore one char longer than the bare symbol.
    /// </summary>
    public static readonly BildWort[] Woerter = new[]
    {
        new BildWort("Hund", "🐕", new[] { "Mund", "Hand" }, true),
        new BildWort("Maus", "🐭", new[] { "Haus", "Mais" }, true),
        new BildWort("Haus", "🏠", new[] { "Maus", "Hose" }, true),
        new BildWort("Baum", "🌳", new[] { "Raum", "Bauch" }, true),
        new BildWort("Ball", "⚽", new[] { "Bett", "Fell" }, true),
        new BildWort("Fisch", "🐟", new[] { "Tisch", "Frosch" }, true),
        new BildWort("Katze", "🐱", new[] { "Tatze", "Kette" }, true),
        new BildWort("Apfel", "🍎", new[] { "Affe", "Ampel" }, true),
        new BildWort("Affe", "🐒", new[] { "Apfel", "Asche" }, true),
        new BildWort("Auto", "🚗", new[] { "Auge", "Ast" }, true),
        new BildWort("Buch", "📖", new[] { "Bach", "Bauch" }, true),
        new BildWort("Sonne", "☀\uFE0F", new[] { "Tonne", "Sahne" }, true),
        new BildWort("Mond", "🌙", new[] { "Mund", "Hand" }, true),
        new BildWort("Stern", "⭐", new[] { "Stein", "Stirn" }, true),
        new BildWort("Herz", "❤\uFE0F", new[] { "Holz", "Hase" }, true),
        new BildWort("Hase", "🐰", new[] { "Nase", "Vase" }, true),
        new BildWort("Nase", "👃", new[] { "Hase", "Name" }, true),
        new BildWort("Ente", "🦆", new[] { "Ernte", "Ende" }, true),
        new BildWort("Eis", "🍦", new[] { "Ei", "Reis" }, false),
        new BildWort("Ei", "🥚", new[] { "Eis", "Eule" }, false),
        new BildWort("Eule", "🦉", new[] { "Ei", "Keule" }, false),
        new BildWort("Igel", "🦔", new[] { "Insel", "Engel" }, true),
        new BildWort("Banane", "🍌", new[] { "Bande", "Bohne" }, true),
        new BildWort("Brot", "🍞", new[] { "Boot", "Rot" }, true),
        new BildWort("Boot", "⛵", new[] { "Brot", "Bett" }, true),
        new BildWort("Kuh", "🐄", new[] { "Schuh", "Kuss" }, true),
        new BildWort("Schuh", "👟", new[] { "Kuh", "Schaf" }, false),
        new BildWort("Schaf", "🐑", new[] { "Schuh", "Schal" }, false),
        new BildWort("Zug", "🚂", new[] { "Zaun", "Zahn" }, true),
        new BildWort("Zahn", "🦷", new[] { "Zug", "Hahn" }, true),
        new BildWort("Hahn", "🐓", new[] { "Zahn", "Huhn" }, true),
        new BildWort("Bär", "🐻", new[] { "Beere", "Bein" }, true),
        new BildWort("Uhr", "⌚", new[] { "Ohr", "Uhu" }, true),
        new BildWort("Ohr", "👂", new[] { "Uhr", "Rohr" }, true),
        new BildWort("Rose", "🌹", new[] { "Hose", "Dose" }, true),
        new BildWort("Pilz", "🍄", new[] { "Pelz", "Pinsel" }, true),
        new BildWort("Kuchen", "🍰", new[] { "Küche", "Kuh" }, true),
        new BildWort("Löwe", "🦁", new[] { "Möwe", "Lupe" }, true),
        new BildWort("Biene", "🐝", new[] { "Birne", "Bühne" }, true),
        new BildWort("Birne", "🍐", new[] { "Biene", "Brille" }, true),
        new BildWort("Schnecke", "🐌", new[] { "Schnee", "Socke" }, false),
        new BildWort("Frosch", "🐸", new[] { "Fisch", "Flasche" }, true),
        new BildWort("Glocke", "🔔", new[] { "Socke", "Locke" }, true),
        new BildWort("Schlüssel", "🔑", new[] { "Schüssel", "Schlitten" }, false),
        new BildWort("Rakete", "🚀", new[] { "Rabe", "Tomate" }, true),
        new BildWort("Tomate", "🍅", new[] { "Rakete", "Tante" }, true),
        new BildWort("Blume", "🌸", new[] { "Blase", "Bluse" }, true),
        new BildWort("Wal", "🐳", new[] { "Wald", "Wahl" }, true),
        new BildWort("Wolke", "☁\uFE0F", new[] { "Wolle", "Wolf" }, true),
        new BildWort("Gabel", "🍴", new[] { "Gabe", "Nabel" }, true),
        new BildWort("Pferd", "🐴", new[] { "Pfeil", "Pfund" }, true),
        new BildWort("Vogel", "🐦", new[] { "Nagel", "Vase" }, true),
        new BildWort("Drache", "🐉", new[] { "Dach", "Rache" }, true),
        new BildWort("Lampe", "💡", new[] { "Lappen", "Pumpe" }, true),
        new BildWort("Maler", "🎨", new[] { "Mauer", "Mehl" }, true),
        new BildWort("Nudeln", "🍝", new[] { "Nadeln", "Nebel" }, true),
    };

    /// <summary>Lückensätze: richtiges Wort fehlt im Satz.</summary>
    public static readonly LueckenSatz[] Luecken = new[]
    {
        new LueckenSatz("Der Hund ___ laut.", new[] { "bellt", "schwimmt", "backt" }, "Lückensätze"),
        new LueckenSatz("Die Sonne ___ am Himmel.", new[] { "scheint", "bellt", "läuft" }, "Lückensätze"),
        new LueckenSatz("Im Winter fällt ___.", new[] { "Schnee", "Sand", "Saft" }, "Lückensätze"),
        new LueckenSatz("Ich putze mir die ___.", new[] { "Zähne", "Schuhe", "Wolken" }, "Lückensätze"),
        new LueckenSatz("Wir trinken ___ aus dem Glas.", new[] { "Wasser", "Brot", "Steine" }, "Lückensätze"),
        new LueckenSatz("Die Kuh gibt ___.", new[] { "Milch", "Eier", "Honig" }, "Lückensätze"),
        new LueckenSatz("Die Biene macht ___.", new[] { "Honig", "Milch", "Käse" }, "Lückensätze"),
        new LueckenSatz("Nachts sieht man am Himmel den ___.", new[] { "Mond", "Tisch", "Topf" }, "Lückensätze"),
        new LueckenSatz("Mit der Schere kann man ___.", new[] { "schneiden", "trinken", "singen" }, "Lückensätze"),
        new LueckenSatz("Der Fisch lebt im ___.", new[] { "Wasser", "Baum", "Bett" }, "Lückensätze"),
        new LueckenSatz("Im Herbst fallen die ___ von den Bäumen.", new[] { "Blätter", "Fische", "Autos" }, "Lückensätze"),
        new LueckenSatz("Lena liest ein ___.", new[] { "Buch", "Brot", "Bett" }, "Lückensätze"),
        new LueckenSatz("Der Bäcker backt ___.", new[] { "Brot", "Schuhe", "Steine" }, "Lückensätze"),
        new LueckenSatz("Wenn es regnet, nehme ich einen ___ mit.", new[] { "Schirm", "Löffel", "Kamm" }, "Lückensätze"),
        new LueckenSatz("Das Feuer ist sehr ___.", new[] { "heiß", "kalt", "nass" }, "Lückensätze"),
        new LueckenSatz("Eis ist ___.", new[] { "kalt", "heiß", "laut" }, "Lückensätze"),
        new LueckenSatz("Der Elefant ist sehr ___.", new[] { "groß", "winzig", "eckig" }, "Lückensätze"),
        new LueckenSatz("Ich schlafe in meinem ___.", new[] { "Bett", "Schrank", "Kühlschrank" }, "Lückensätze"),
        new LueckenSatz("Der Frosch ___ in den Teich.", new[] { "springt", "fliegt", "liest" }, "Lückensätze"),
        new LueckenSatz("Papa schneidet das Brot mit dem ___.", new[] { "Messer", "Löffel", "Kamm" }, "Lückensätze"),
        new LueckenSatz("Die Katze fängt eine ___.", new[] { "Maus", "Wolke", "Gabel" }, "Lückensätze"),
        new LueckenSatz("Zum Geburtstag gibt es einen ___ mit Kerzen.", new[] { "Kuchen", "Schuh", "Stein" }, "Lückensätze"),
        new LueckenSatz("Eine Woche hat sieben ___.", new[] { "Tage", "Monate", "Stunden" }, "Lückensätze"),
        new LueckenSatz("Ein Jahr hat zwölf ___.", new[] { "Monate", "Tage", "Wochen" }, "Lückensätze"),
        new LueckenSatz("Der Vogel baut ein ___.", new[] { "Nest", "Auto", "Bett" }, "Lückensätze"),
        new LueckenSatz("Mit den Augen kann man ___.", new[] { "sehen", "hören", "riechen" }, "Lückensätze"),
        new LueckenSatz("Mit der Nase kann man ___.", new[] { "riechen", "sehen", "laufen" }, "Lückensätze"),
        new LueckenSatz("Im Sommer baden wir im ___.", new[] { "See", "Schnee", "Schrank" }, "Lückensätze"),
        // Grammatik
        new LueckenSatz("Die Kinder ___ im Garten.", new[] { "spielen", "spielt", "spiele" }, "Grammatik"),
        new LueckenSatz("Ich ___ einen Apfel.", new[] { "esse", "isst", "essen" }, "Grammatik"),
        new LueckenSatz("Gestern ___ wir im Zoo.", new[] { "waren", "sind", "sein" }, "Grammatik"),
        new LueckenSatz("Tom ___ schneller als Max.", new[] { "läuft", "laufen", "laufe" }, "Grammatik"),
        new LueckenSatz("Die Blumen ___ schön.", new[] { "sind", "ist", "bin" }, "Grammatik"),
        new LueckenSatz("Hast du ___ Hund?", new[] { "einen", "eine", "ein" }, "Grammatik"),
        new LueckenSatz("Morgen ___ ich zu Oma.", new[] { "fahre", "fuhr", "fährt" }, "Grammatik"),
        new LueckenSatz("Die Maus ist ___ als die Katze.", new[] { "kleiner", "klein", "am kleinsten" }, "Grammatik"),
        new LueckenSatz("Wir ___ heute Pizza gegessen.", new[] { "haben", "hat", "habe" }, "Grammatik"),
        new LueckenSatz("Das ist ___ Ball von Paul.", new[] { "der", "die", "das" }, "Grammatik"),
    };

    /// <summary>Ja-Nein-Fragen.</summary>
    public static readonly (string Satz, bool Wahr)[] JaNein = new[]
    {
        ("Ein Fisch kann schwimmen.", true),
        ("Ein Auto hat vier Räder.", true),
        ("Katzen können fliegen.", false),
        ("Im Winter ist es meistens heiß.", false),
        ("Eine Woche hat sieben Tage.", true),
        ("Bananen sind blau.", false),
        ("Ein Hund hat vier Beine.", true),
        ("Schnee ist warm.", false),
        ("Ein Stein kann sprechen.", false),
        ("Kühe geben Milch.", true),
        ("Mit einem Löffel kann man Suppe essen.", true),
        ("Ein Vogel hat Federn.", true),
        ("Ein Elefant ist kleiner als eine Maus.", false),
        ("Ein Jahr hat zehn Monate.", false),
        ("Eis schmilzt in der Sonne.", true),
        ("Pinguine leben in der Wüste.", false),
        ("Mit den Ohren kann man hören.", true),
        ("Ein Dreieck hat vier Ecken.", false),
        ("Bienen machen Honig.", true),
        ("Ein Fahrrad hat zwei Räder.", true),
        ("Nachts ist es draußen hell.", false),
        ("Äpfel wachsen an Bäumen.", true),
        ("Fische haben ein Fell.", false),
        ("Der Dienstag kommt nach dem Montag.", true),
    };

    /// <summary>Sätze zum Vorlesen (kurz → lang).</summary>
    public static readonly string[] VorleseSaetze = new[]
    {
        "Die Katze schläft.",
        "Der Hund ist braun.",
        "Ich mag Eis.",
        "Mama liest ein Buch.",
        "Die Sonne scheint.",
        "Wir spielen im Garten.",
        "Der Ball ist rot.",
        "Oma backt einen Kuchen.",
        "Das Pferd läuft schnell über die Wiese.",
        "Im Wald wohnen viele Tiere.",
        "Nach der Schule mache ich meine Hausaufgaben.",
        "Der kleine Igel sucht im Laub nach Futter.",
        "Am Wochenende fahren wir mit dem Fahrrad zum See.",
        "Die Kinder bauen im Winter einen großen Schneemann.",
        "Mein Bruder und ich spielen gern zusammen Fußball.",
        "Im Herbst werden die Blätter gelb, rot und braun.",
    };

    /// <summary>Schwierigere, zusammengesetzte Sätze.</summary>
    public static readonly string[] VorleseSaetzeSchwer = new[]
    {
        "Weil es draußen regnet, spielen wir heute ein Brettspiel.",
        "Als der Wecker klingelte, war Tim schon längst wach.",
        "Der Hund bellt laut, wenn jemand an der Tür klingelt.",
        "Bevor wir in den Urlaub fahren, packen wir unsere Koffer.",
        "Lena freut sich, weil ihre beste Freundin heute zu Besuch kommt.",
        "Obwohl der Berg sehr steil war, kamen alle oben an.",
        "Wenn die Sonne untergeht, wird der Himmel orange und rosa.",
        "Der Bäcker, der an der Ecke wohnt, backt die besten Brötchen.",
        "Nachdem wir gegessen hatten, räumten wir gemeinsam die Küche auf.",
        "Die Eule schläft am Tag, damit sie nachts auf die Jagd gehen kann.",
        "Ich weiß nicht, ob wir morgen ins Schwimmbad gehen dürfen.",
        "Das Buch, das ich gerade lese, handelt von einem mutigen Drachen.",
        "Während Papa kocht, deckt meine Schwester schon den Tisch.",
        "Sobald der Schnee schmilzt, wachsen die ersten Blumen im Garten.",
    };

    /// <summary>Lesetexte (kurz) mit Verständnisfragen.</summary>
    public static readonly LeseText[] KurzTexte = new[]
    {
        new LeseText("Bello", "🐕",
            "Bello ist ein kleiner Hund. Er hat ein weißes Fell. Bello spielt gern mit seinem Ball.",
            new[]
            {
                new TextFrage("Wer ist Bello?", new[] { "ein Hund", "eine Katze", "ein Pferd" }),
                new TextFrage("Welche Farbe hat sein Fell?", new[] { "weiß", "schwarz", "braun" }),
                new TextFrage("Womit spielt Bello gern?", new[] { "mit seinem Ball", "mit einem Stock", "mit der Katze" }),
            }),
        new LeseText("Der Regen", "☔",
            "Es regnet. Mia zieht ihre gelben Gummistiefel an. Dann springt sie in jede Pfütze.",
            new[]
            {
                new TextFrage("Wie ist das Wetter?", new[] { "Es regnet.", "Die Sonne scheint.", "Es schneit." }),
                new TextFrage("Was zieht Mia an?", new[] { "Gummistiefel", "Hausschuhe", "Sandalen" }),
                new TextFrage("Wohin springt Mia?", new[] { "in jede Pfütze", "ins Bett", "in den See" }),
            }),
        new LeseText("Im Zoo", "🦒",
            "Ben ist mit Papa im Zoo. Die Giraffe frisst Blätter von einem hohen Baum. Ben findet die Affen am lustigsten.",
            new[]
            {
                new TextFrage("Mit wem ist Ben im Zoo?", new[] { "mit Papa", "mit Oma", "mit seiner Klasse" }),
                new TextFrage("Was frisst die Giraffe?", new[] { "Blätter", "Fisch", "Bananen" }),
                new TextFrage("Welche Tiere findet Ben am lustigsten?", new[] { "die Affen", "die Löwen", "die Giraffen" }),
            }),
        new LeseText("Der Geburtstag", "🎂",
            "Heute wird Lea sieben Jahre alt. Auf dem Kuchen brennen sieben Kerzen. Lea pustet alle auf einmal aus.",
            new[]
            {
                new TextFrage("Wie alt wird Lea?", new[] { "sieben Jahre", "sechs Jahre", "acht Jahre" }),
                new TextFrage("Was brennt auf dem Kuchen?", new[] { "Kerzen", "Lampen", "ein Feuer" }),
                new TextFrage("Wie viele Kerzen pustet Lea aus?", new[] { "alle", "eine", "keine" }),
            }),
        new LeseText("Die Katze Minka", "🐈",
            "Minka ist eine graue Katze. Am liebsten liegt sie in der Sonne auf der Fensterbank. Nachts geht sie auf Mäusejagd.",
            new[]
            {
                new TextFrage("Welche Farbe hat Minka?", new[] { "grau", "schwarz", "rot" }),
                new TextFrage("Wo liegt Minka am liebsten?", new[] { "auf der Fensterbank", "im Keller", "unter dem Auto" }),
                new TextFrage("Was macht Minka nachts?", new[] { "Sie jagt Mäuse.", "Sie schläft im Bett.", "Sie spielt mit dem Hund." }),
            }),
        new LeseText("Der Schneemann", "⛄",
            "Über Nacht hat es geschneit. Paul und Ella bauen einen Schneemann. Als Nase bekommt er eine Möhre.",
            new[]
            {
                new TextFrage("Was ist über Nacht passiert?", new[] { "Es hat geschneit.", "Es hat gedonnert.", "Es war sehr heiß." }),
                new TextFrage("Was bauen Paul und Ella?", new[] { "einen Schneemann", "eine Sandburg", "ein Baumhaus" }),
                new TextFrage("Was ist die Nase des Schneemanns?", new[] { "eine Möhre", "ein Stein", "ein Apfel" }),
            }),
        new LeseText("Auf dem Bauernhof", "🐄",
            "Auf dem Bauernhof gibt es Kühe, Schweine und Hühner. Jeden Morgen sammelt Noah die Eier ein. Die Kühe stehen auf der Weide.",
            new[]
            {
                new TextFrage("Welche Tiere gibt es nicht auf dem Hof?", new[] { "Elefanten", "Kühe", "Hühner" }),
                new TextFrage("Was sammelt Noah jeden Morgen?", new[] { "die Eier", "die Äpfel", "die Steine" }),
                new TextFrage("Wo stehen die Kühe?", new[] { "auf der Weide", "im Haus", "am Strand" }),
            }),
        new LeseText("Der Ausflug", "🚲",
            "Am Sonntag fährt Familie Berg mit dem Fahrrad an den See. Dort essen sie Brote und Obst. Danach gehen alle schwimmen.",
            new[]
            {
                new TextFrage("Wann macht Familie Berg den Ausflug?", new[] { "am Sonntag", "am Montag", "am Freitag" }),
                new TextFrage("Womit fährt die Familie?", new[] { "mit dem Fahrrad", "mit dem Zug", "mit dem Auto" }),
                new TextFrage("Was machen sie nach dem Essen?", new[] { "Sie gehen schwimmen.", "Sie fahren nach Hause.", "Sie schlafen." }),
            }),
        new LeseText("Das Baumhaus", "🌳",
            "Im Garten steht ein alter Apfelbaum. Opa und Finn bauen darin ein Baumhaus aus Holz. Eine Leiter führt nach oben.",
            new[]
            {
                new TextFrage("Was für ein Baum steht im Garten?", new[] { "ein Apfelbaum", "eine Tanne", "ein Kirschbaum" }),
                new TextFrage("Woraus ist das Baumhaus?", new[] { "aus Holz", "aus Stein", "aus Papier" }),
                new TextFrage("Wie kommt man nach oben?", new[] { "mit einer Leiter", "mit einem Aufzug", "mit einem Seil" }),
            }),
        new LeseText("Die Sonnenblume", "🌻",
            "Sofia hat einen Kern in einen Topf gesteckt. Sie gießt ihn jeden Tag. Nach ein paar Wochen wächst eine große Sonnenblume.",
            new[]
            {
                new TextFrage("Was hat Sofia in den Topf gesteckt?", new[] { "einen Kern", "einen Stein", "eine Münze" }),
                new TextFrage("Was macht Sofia jeden Tag?", new[] { "Sie gießt den Topf.", "Sie malt ein Bild.", "Sie kauft Blumen." }),
                new TextFrage("Was wächst nach ein paar Wochen?", new[] { "eine Sonnenblume", "ein Apfelbaum", "eine Tomate" }),
            }),
        new LeseText("Die Rakete", "🚀",
            "Lina baut aus einem Karton eine Rakete. Sie malt Sterne darauf. Dann zählt sie laut bis zehn und ruft: Start! Ihre Rakete fliegt zum Mond.",
            new[]
            {
                new TextFrage("Woraus baut Lina die Rakete?", new[] { "aus einem Karton", "aus Holz", "aus Metall" }),
                new TextFrage("Was malt sie auf die Rakete?", new[] { "Sterne", "Blumen", "Fische" }),
                new TextFrage("Wohin fliegt die Rakete?", new[] { "zum Mond", "zum Meer", "zur Schule" }),
            }),
        new LeseText("Der Dino im Museum", "🦕",
            "Im Museum steht ein riesiges Skelett. Es ist ein Dinosaurier mit einem langen Hals. Jonas staunt: Der Dino ist so groß wie ein Haus.",
            new[]
            {
                new TextFrage("Was steht im Museum?", new[] { "ein Skelett", "ein Auto", "ein Baum" }),
                new TextFrage("Was hat der Dinosaurier?", new[] { "einen langen Hals", "lange Ohren", "zwei Flügel" }),
                new TextFrage("Wie groß ist der Dino?", new[] { "so groß wie ein Haus", "so groß wie eine Katze", "so klein wie eine Maus" }),
            }),
        new LeseText("Das Pony Lotte", "🐴",
            "Emma hilft jeden Samstag im Reitstall. Sie bürstet das Pony Lotte und gibt ihm eine Möhre. Danach darf Emma eine Runde reiten.",
            new[]
            {
                new TextFrage("Wann hilft Emma im Reitstall?", new[] { "jeden Samstag", "jeden Montag", "jeden Abend" }),
                new TextFrage("Was bekommt Lotte?", new[] { "eine Möhre", "einen Apfelkuchen", "einen Knochen" }),
                new TextFrage("Was darf Emma danach?", new[] { "eine Runde reiten", "fernsehen", "schwimmen" }),
            }),
        new LeseText("Der kleine Roboter", "🤖",
            "Ben hat einen kleinen Roboter gebaut. Er fährt auf vier Rädern und hat zwei Lampen als Augen. Wenn Ben klatscht, dreht sich der Roboter im Kreis.",
            new[]
            {
                new TextFrage("Worauf fährt der Roboter?", new[] { "auf vier Rädern", "auf zwei Beinen", "auf Schienen" }),
                new TextFrage("Was sind seine Augen?", new[] { "zwei Lampen", "zwei Knöpfe", "zwei Steine" }),
                new TextFrage("Was passiert, wenn Ben klatscht?", new[] { "Der Roboter dreht sich im Kreis.", "Der Roboter singt.", "Der Roboter schläft ein." }),
            }),
    };

    /// <summary>Lesetexte (lang).</summary>
    public static readonly LeseText[] LangTexte = new[]
    {
        new LeseText("Der verlorene Schlüssel", "🔑",
            "Als Emma von der Schule nach Hause kommt, ist die Tür abgeschlossen. Sie sucht in ihrem Ranzen nach dem Schlüssel, aber er ist nicht da. Emma überlegt: Heute Morgen hat sie ihre Jacke auf dem Schulhof ausgezogen. Sie läuft zurück zur Schule. Der Hausmeister hat den Schlüssel gefunden und gibt ihn ihr zurück.",
            new[]
            {
                new TextFrage("Warum kommt Emma nicht ins Haus?", new[] { "Die Tür ist abgeschlossen und der Schlüssel fehlt.", "Sie hat Angst vor dem Hund.", "Das Haus ist zu hoch." }),
                new TextFrage("Wo hat Emma ihre Jacke ausgezogen?", new[] { "auf dem Schulhof", "im Bus", "beim Bäcker" }),
                new TextFrage("Wer hat den Schlüssel gefunden?", new[] { "der Hausmeister", "Emmas Lehrerin", "ein Hund" }),
            }),
        new LeseText("Das Igelkind", "🦔",
            "Im Herbst findet Jonas im Garten einen sehr kleinen Igel. Es ist schon kalt, und der Igel ist zu leicht für den Winterschlaf. Jonas ruft mit Mama bei einer Igelstation an. Dort wird das Igelkind gefüttert, bis es schwer genug ist. Im Frühling darf es wieder in den Garten zurück.",
            new[]
            {
                new TextFrage("Warum braucht der Igel Hilfe?", new[] { "Er ist zu leicht für den Winterschlaf.", "Er hat ein Bein gebrochen.", "Er hat sich verlaufen." }),
                new TextFrage("Wen ruft Jonas mit Mama an?", new[] { "eine Igelstation", "die Feuerwehr", "den Zoo" }),
                new TextFrage("Wann darf der Igel zurück in den Garten?", new[] { "im Frühling", "am nächsten Tag", "im Winter" }),
            }),
        new LeseText("Der Drachen", "🪁",
            "Ole hat mit seinem Vater einen Drachen gebastelt. Er ist rot und hat einen langen Schwanz aus Schleifen. Am Samstag weht ein kräftiger Wind. Auf dem Feld lässt Ole den Drachen steigen. Plötzlich reißt die Schnur, und der Drachen landet in einem Baum. Zum Glück kann Papa ihn mit einer Leiter wieder herunterholen.",
            new[]
            {
                new TextFrage("Warum kann der Drachen am Samstag gut fliegen?", new[] { "Es weht ein kräftiger Wind.", "Es regnet stark.", "Die Sonne scheint." }),
                new TextFrage("Was passiert plötzlich?", new[] { "Die Schnur reißt.", "Der Drachen wird blau.", "Ole fällt hin." }),
                new TextFrage("Wie kommt der Drachen aus dem Baum?", new[] { "Papa holt ihn mit einer Leiter.", "Der Wind weht ihn herunter.", "Ole klettert hoch." }),
            }),
        new LeseText("Die Klassenfahrt", "🏕\uFE0F",
            "Die Klasse 3b fährt für drei Tage in eine Jugendherberge am Wald. Am ersten Abend machen alle ein Lagerfeuer und grillen Würstchen. Am nächsten Tag zeigt ein Förster den Kindern, wie man Tierspuren erkennt. Lukas entdeckt die Spur eines Fuchses. Am letzten Tag sind alle müde, aber glücklich.",
            new[]
            {
                new TextFrage("Wie lange dauert die Klassenfahrt?", new[] { "drei Tage", "eine Woche", "einen Tag" }),
                new TextFrage("Was zeigt der Förster den Kindern?", new[] { "wie man Tierspuren erkennt", "wie man Brot backt", "wie man ein Zelt näht" }),
                new TextFrage("Wessen Spur entdeckt Lukas?", new[] { "die eines Fuchses", "die eines Bären", "die eines Hasen" }),
            }),
        new LeseText("Das Experiment", "🧪",
            "Hannah möchte wissen, ob Pflanzen Licht brauchen. Sie stellt eine Bohne ans Fenster und eine zweite in einen dunklen Schrank. Beide gießt sie gleich oft. Nach einer Woche ist die Bohne am Fenster grün und kräftig. Die Bohne im Schrank ist blass und dünn. Jetzt weiß Hannah die Antwort.",
            new[]
            {
                new TextFrage("Was möchte Hannah herausfinden?", new[] { "ob Pflanzen Licht brauchen", "wie schnell Wasser kocht", "welche Farbe Bohnen haben" }),
                new TextFrage("Wo steht die zweite Bohne?", new[] { "in einem dunklen Schrank", "im Garten", "im Kühlschrank" }),
                new TextFrage("Was hat Hannah herausgefunden?", new[] { "Pflanzen brauchen Licht.", "Pflanzen brauchen kein Wasser.", "Bohnen wachsen nur im Dunkeln." }),
            }),
        new LeseText("Der Fußballplatz", "⚽",
            "Jeden Dienstag trainiert Elias mit seiner Mannschaft. Heute regnet es so stark, dass der Platz unter Wasser steht. Der Trainer sagt das Training aber nicht ab. Stattdessen üben die Kinder in der Turnhalle Pässe und Kopfbälle. Elias findet das sogar lustiger als draußen.",
            new[]
            {
                new TextFrage("Warum können sie nicht draußen trainieren?", new[] { "Der Platz steht unter Wasser.", "Der Trainer ist krank.", "Es ist zu dunkel." }),
                new TextFrage("Wo üben die Kinder stattdessen?", new[] { "in der Turnhalle", "im Schwimmbad", "auf der Straße" }),
                new TextFrage("Wie findet Elias das Training heute?", new[] { "lustiger als draußen", "langweilig", "zu anstrengend" }),
            }),
        new LeseText("Oma Gretas Garten", "🥕",
            "Oma Greta hat einen großen Gemüsegarten. Im Frühling sät sie Möhren, Bohnen und Salat. Im Sommer helfen ihr die Enkel beim Gießen, denn es regnet oft wochenlang nicht. Im Herbst ernten alle zusammen. Aus den Möhren kocht Oma eine Suppe, die allen schmeckt.",
            new[]
            {
                new TextFrage("Wann sät Oma Greta?", new[] { "im Frühling", "im Winter", "im Herbst" }),
                new TextFrage("Warum müssen die Enkel im Sommer gießen?", new[] { "Es regnet oft wochenlang nicht.", "Oma ist im Urlaub.", "Die Pflanzen sind zu groß." }),
                new TextFrage("Was kocht Oma aus den Möhren?", new[] { "eine Suppe", "einen Kuchen", "Marmelade" }),
            }),
        new LeseText("Der Bibliotheksausweis", "📚",
            "Mila hat endlich ihren eigenen Bibliotheksausweis bekommen. Damit darf sie bis zu fünf Bücher für vier Wochen ausleihen. Sie wählt zwei Tierbücher, ein Rätselheft und zwei Geschichten über Piraten. Zu Hause legt sie die Bücher neben ihr Bett, damit sie jeden Abend lesen kann.",
            new[]
            {
                new TextFrage("Wie viele Bücher darf Mila höchstens ausleihen?", new[] { "fünf", "zwei", "zehn" }),
                new TextFrage("Wie lange darf sie die Bücher behalten?", new[] { "vier Wochen", "einen Tag", "ein Jahr" }),
                new TextFrage("Warum legt sie die Bücher neben ihr Bett?", new[] { "damit sie jeden Abend lesen kann", "weil im Regal kein Platz ist", "damit der Hund sie nicht findet" }),
            }),
    };
}
