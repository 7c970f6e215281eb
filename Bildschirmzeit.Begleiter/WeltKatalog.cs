namespace Bildschirmzeit.Begleiter;

/// <summary>Die Themen-Welten zum Bauen: je 12 Teile in 4 Sets und eine Szene.
/// Fehlt eigene Kunst, bleibt die Szene eine schlichte Fläche.</summary>
internal static class WeltKatalog
{
    // Himmel, Sonne und eine ziehende Wolke – der Grund jeder Szene.
    private const string Himmel = "<rect width='1000' height='625' fill='#9fd8f2'/><circle cx='860' cy='100' r='55' fill='#ffd84d'/>"
        + "<g class='wolke'><ellipse cx='160' cy='110' rx='90' ry='28' fill='#fff'/></g>";

    public static readonly WeltThema[] Themen =
    [
        new("insel", "Insel", "🏝️", "Palmen, Tiere und ein Leuchtturm mitten im Meer.",
            Himmel + "<rect class='welle' x='-40' y='330' width='1080' height='295' fill='#3a9bd5'/>"
                   + "<ellipse cx='500' cy='440' rx='420' ry='150' fill='#f3d48a'/><ellipse cx='500' cy='420' rx='330' ry='105' fill='#7cc56b'/>",
            [new("strand", "Strand", "🏖️", 5), new("tiere", "Tiere", "🐢", 5), new("wald", "Dschungel", "🌴", 10), new("hafen", "Hafen", "⚓", 10)],
            [
                new("palme", "Palme", "🌴", 3, 30, 55, "strand"), new("muschel", "Muschel", "🐚", 3, 20, 80, "strand"),
                new("schirm", "Sonnenschirm", "⛱️", 4, 72, 78, "strand"), new("krabbe", "Krabbe", "🦀", 4, 40, 85, "tiere"),
                new("schildkroete", "Schildkröte", "🐢", 5, 60, 86, "tiere"), new("papagei", "Papagei", "🦜", 5, 45, 45, "tiere"),
                new("baum", "Baum", "🌳", 6, 55, 55, "wald"), new("blume", "Blume", "🌺", 6, 38, 66, "wald"),
                new("huette", "Hütte", "🛖", 8, 64, 62, "wald", 1.3), new("boot", "Boot", "⛵", 8, 88, 62, "hafen"),
                new("leuchtturm", "Leuchtturm", "🗼", 10, 78, 45, "hafen", 1.4), new("schatz", "Schatz", "💎", 12, 50, 70, "hafen"),
            ], "🏆"),
        new("burg", "Burg", "🏰", "Türme, Ritter und ein Drache auf dem Hügel.",
            Himmel + "<rect x='0' y='420' width='1000' height='205' fill='#6fae4f'/><ellipse cx='500' cy='430' rx='380' ry='90' fill='#86c062'/>",
            [new("hof", "Burghof", "🏰", 5), new("ritter", "Ritter", "🛡️", 5), new("stall", "Stall", "🐴", 10), new("schatz", "Schatzkammer", "👑", 10)],
            [
                new("turm", "Turm", "🏰", 3, 50, 45, "hof", 1.6), new("fahne", "Fahne", "🚩", 3, 50, 18, "hof"),
                new("brunnen", "Brunnen", "⛲", 4, 30, 72, "hof"), new("schild", "Schild", "🛡️", 4, 22, 58, "ritter"),
                new("schwert", "Schwert", "🗡️", 5, 70, 72, "ritter"), new("drache", "Drache", "🐉", 5, 82, 40, "ritter", 1.3),
                new("pferd", "Pferd", "🐴", 6, 15, 80, "stall"), new("heu", "Heu", "🌾", 6, 8, 65, "stall"),
                new("kuh", "Kuh", "🐄", 8, 88, 82, "stall"), new("krone", "Krone", "👑", 8, 62, 58, "schatz"),
                new("truhe", "Truhe", "🧰", 10, 40, 82, "schatz"), new("edelstein", "Edelstein", "💎", 12, 56, 85, "schatz"),
            ], "🏆"),
    ];

    public static WeltThema? Finden(string? id) => Themen.FirstOrDefault(t => t.Id == id);
}
