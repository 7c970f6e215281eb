using System.Drawing.Drawing2D;

namespace Bildschirmzeit.Begleiter;

/// <summary>
/// Farben und Schrift der Fenster – dieselben Werte wie das CSS der Seiten
/// (Lerncenter, Design.Css), damit Karte und Seite gleich aussehen.
/// </summary>
internal static class Stil
{
    public static readonly Color Hintergrund = ColorTranslator.FromHtml("#F2F7F9");
    public static readonly Color Tinte = ColorTranslator.FromHtml("#15191E");
    public static readonly Color Leise = ColorTranslator.FromHtml("#525B66");
    public static readonly Color Petrol = ColorTranslator.FromHtml("#0E6377");
    public static readonly Color PetrolHell = ColorTranslator.FromHtml("#DCECF0");
    public static readonly Color Sonne = ColorTranslator.FromHtml("#FFC83D");
    public static readonly Color Gruen = ColorTranslator.FromHtml("#27702B");
    public static readonly Color GruenHell = ColorTranslator.FromHtml("#E2F3E3");
    public static readonly Color Orange = ColorTranslator.FromHtml("#A35200");
    public static readonly Color OrangeHell = ColorTranslator.FromHtml("#FFEFD9");

    /// <summary>Figtree in der gewünschten Größe (Punkt); ist sie nicht zu gebrauchen, Segoe UI oder die Systemschrift.</summary>
    public static Font Schrift(float groesse, bool fett = false)
    {
        var art = fett ? FontStyle.Bold : FontStyle.Regular;
        var (schrift, fettSchrift) = Design.Familien();
        var familie = fett ? fettSchrift ?? schrift : schrift;
        if (familie is not null && familie.IsStyleAvailable(art))
        {
            var figtree = new Font(familie, groesse, art);
            try { _ = figtree.Height; return figtree; }          // libgdiplus (Mono) misst Schriften aus dem Speicher nicht
            catch (ArgumentException) { figtree.Dispose(); }
        }
        return new Font("Segoe UI", groesse, art);
    }

    /// <summary>Ein fünfzackiger Stern um die Mitte, <paramref name="radius"/> bis zu den Spitzen.</summary>
    public static void SternZeichnen(Graphics g, PointF mitte, float radius, Color farbe)
    {
        var punkte = new PointF[10];
        for (var i = 0; i < punkte.Length; i++)
        {
            var r = i % 2 == 0 ? radius : radius * 0.45f;
            var winkel = (i * 36 - 90) * Math.PI / 180;
            punkte[i] = new PointF(mitte.X + (float)(r * Math.Cos(winkel)), mitte.Y + (float)(r * Math.Sin(winkel)));
        }
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using var pinsel = new SolidBrush(farbe);
        g.FillPolygon(pinsel, punkte);
    }
}
