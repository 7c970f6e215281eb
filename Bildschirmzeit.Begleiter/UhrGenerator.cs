using System.Globalization;
using System.Text;

namespace Bildschirmzeit.Begleiter;

/// <summary>
/// Die Uhr lesen: eine gezeichnete Uhr (SVG) und die passende Uhrzeit – oder umgekehrt die Uhr zur Uhrzeit.
/// Stufe 0: volle Stunden, 1: halbe, 2: Viertelstunden, 3: Fünf-Minuten-Schritte, 4: minutengenau.
/// </summary>
internal class UhrGenerator : ILernQuelle
{
    private static readonly string[] Kategorien =
        ["Volle Stunden", "Halbe Stunden", "Viertelstunden", "Fünf-Minuten-Schritte", "Minutengenau"];
    private static readonly int[] Schritte = [60, 30, 15, 5, 1];
    private static readonly string[] Zahlwoerter =
        ["zwölf", "eins", "zwei", "drei", "vier", "fünf", "sechs", "sieben", "acht", "neun", "zehn", "elf", "zwölf"];

    private readonly LernStufen stufen;
    private readonly Random zufall = new();

    public UhrGenerator(int klasse) => stufen = new LernStufen("uhr", klasse,
        (0, 0, 2), (1, 0, 3), (2, 1, 4), (3, 2, 4));

    public void Rueckmeldung(bool richtig) => stufen.Rueckmeldung(richtig);

    public LeseAufgabe Naechste()
    {
        var stufe = stufen.Fuer(zufall);
        var schritt = Schritte[stufe];
        var zeit = (H: zufall.Next(1, 13), M: zufall.Next(60 / schritt) * schritt);
        // Ablenker: Zeiger vertauscht, eine Stunde daneben, Minuten um einen Schritt oder eine halbe Stunde daneben
        var falsch = new[]
            {
                (H: zeit.H % 12 + 1, zeit.M), (H: (zeit.H + 10) % 12 + 1, zeit.M), (H: zeit.M == 0 ? 12 : zeit.M / 5, M: zeit.H * 5 % 60),
                (zeit.H, M: (zeit.M + 30) % 60), (zeit.H, M: (zeit.M + Math.Min(schritt, 15)) % 60), (zeit.H, M: (zeit.M + 45) % 60)
            }
            .Where(z => z != zeit && (z.M % 5 == 0 || stufe >= 4)).Distinct().OrderBy(_ => zufall.Next()).Take(3);
        var alle = falsch.Prepend(zeit).OrderBy(_ => zufall.Next()).ToArray();
        var richtig = Array.IndexOf(alle, zeit);
        var sprech = Sprechform(zeit.H, zeit.M);
        var erklaerung = $"Der kleine Zeiger zeigt die Stunde, der große die Minuten: {Zeit(zeit)}"
                         + (sprech == null ? "." : $" – {sprech}.");

        if (stufe >= 1 && zufall.Next(3) == 0)
        {
            var frage = $"Welche Uhr zeigt {Zeit(zeit)}?";
            return new LeseAufgabe("wahl", "🕰️", null, null, frage, alle.Select(z => Uhr(z.H, z.M, 110, stufe)).ToArray(),
                richtig, Kategorien[stufe], frage, OptionenSindBilder: true, Erklaerung: erklaerung);
        }
        var optionen = alle.Select(Zeit).ToArray();
        return new LeseAufgabe("wahl", null, null, null, "Wie spät ist es?", optionen, richtig, Kategorien[stufe],
            "Wie spät ist es?" + string.Concat(optionen.Select(o => " | " + o)),
            Erklaerung: erklaerung, Svg: Uhr(zeit.H, zeit.M, 200, stufe));
    }

    private static string Zeit((int H, int M) z) => $"{z.H}:{z.M:00} Uhr";

    /// <summary>Wie man die Uhrzeit sagt, wo es eine feste Form gibt („halb vier“).</summary>
    private static string? Sprechform(int h, int m) => m switch
    {
        0 => $"{(h == 1 ? "ein" : Zahlwoerter[h])} Uhr",
        15 => $"Viertel nach {Zahlwoerter[h]}",
        30 => $"halb {Zahlwoerter[h % 12 + 1]}",
        45 => $"Viertel vor {Zahlwoerter[h % 12 + 1]}",
        _ => null
    };

    /// <summary>Zeichnet ein Zifferblatt mit Stunden- und Minutenzeiger; ab Stufe 4 mit Minutenstrichen.</summary>
    private static string Uhr(int h, int m, int groesse, int stufe)
    {
        string Z(double wert) => wert.ToString("0.#", CultureInfo.InvariantCulture);
        (double X, double Y) Punkt(double winkel, double radius) =>
            (100 + radius * Math.Sin(winkel * Math.PI / 180), 100 - radius * Math.Cos(winkel * Math.PI / 180));
        string Linie(double winkel, double von, double bis, double breite, string farbe)
        {
            var (x1, y1) = Punkt(winkel, von);
            var (x2, y2) = Punkt(winkel, bis);
            return $"<line x1='{Z(x1)}' y1='{Z(y1)}' x2='{Z(x2)}' y2='{Z(y2)}' stroke='{farbe}' stroke-width='{Z(breite)}' stroke-linecap='round'/>";
        }

        var svg = new StringBuilder($"<svg xmlns='http://www.w3.org/2000/svg' viewBox='0 0 200 200' width='{groesse}' height='{groesse}'>"
            + "<circle cx='100' cy='100' r='94' fill='#fff' stroke='#0E6377' stroke-width='6'/>");
        for (var i = 0; i < 60; i += stufe >= 4 ? 1 : 5)
            svg.Append(Linie(i * 6, i % 5 == 0 ? 76 : 82, 88, i % 5 == 0 ? 4 : 2, "#525B66"));
        for (var n = 1; n <= 12; n++)
        {
            var (x, y) = Punkt(n * 30, 62);
            svg.Append($"<text x='{Z(x)}' y='{Z(y + 7)}' text-anchor='middle' font-size='20' font-weight='700' fill='#15191E'>{n}</text>");
        }
        svg.Append(Linie((h % 12 + m / 60.0) * 30, 0, 46, 9, "#15191E"));
        svg.Append(Linie(m * 6, 0, 74, 5, "#0E6377"));
        svg.Append("<circle cx='100' cy='100' r='7' fill='#15191E'/></svg>");
        return svg.ToString();
    }
}
