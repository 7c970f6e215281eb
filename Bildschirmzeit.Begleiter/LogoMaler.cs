/*
 * Draws the logo in a fixed 200 × 200 design space that Zeichnen scales and centres into the
 * target rectangle, painting layers back to front: tile, ears, fur, snout, eyes, nose and mouth.
 * Ellipse draws each rotated ear shape inside its own saved graphics state, nested within the
 * state Zeichnen saves, so the caller's transform is back in place afterwards.
 */
using System.Drawing;
using System.Drawing.Drawing2D;

namespace Bildschirmzeit.Begleiter;

/// <summary>
/// Zeichnet das Logo auf einer abgerundeten Kachel, mittig und maßstabsgerecht in
/// den angegebenen Bereich eingepasst.
/// </summary>
internal static class LogoMaler
{
    private static readonly Color Petrol = Color.FromArgb(0x13, 0x80, 0x99);
    private static readonly Color PetrolDunkel = Color.FromArgb(0x0A, 0x45, 0x53);
    private static readonly Color Ohr = Color.FromArgb(0xE8, 0x70, 0x1A);
    private static readonly Color Innenohr = Color.FromArgb(0xFF, 0xD9, 0xA8);
    private static readonly Color FellHell = Color.FromArgb(0xFF, 0xA2, 0x3A);
    private static readonly Color FellDunkel = Color.FromArgb(0xF0, 0x70, 0x0F);
    private static readonly Color Schnauze = Color.FromArgb(0xFF, 0xE2, 0xBC);
    private static readonly Color Dunkel = Color.FromArgb(0x0A, 0x2E, 0x38);

    public static void Zeichnen(Graphics g, RectangleF bereich)
    {
        // Set before Save, so anti-aliasing stays switched on for the caller after Restore.
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var zustand = g.Save();

        // The shorter side sets the scale and the logo is centred along the longer one; a 400 ×
        // 300 area gives scale 1.5, a 300 × 300 logo and an x offset of 50.
        var massstab = Math.Min(bereich.Width, bereich.Height) / 200f;
        g.TranslateTransform(
            bereich.X + (bereich.Width - 200 * massstab) / 2,
            bereich.Y + (bereich.Height - 200 * massstab) / 2);
        g.ScaleTransform(massstab, massstab);

        // Kachel
        using (var kachel = new GraphicsPath())
        using (var farbe = new LinearGradientBrush(new PointF(0, 0), new PointF(0, 200), Petrol, PetrolDunkel))
        {
            // Four quarter arcs of diameter 92 round the corners with radius 46; the path joins
            // consecutive arcs with straight edges, which together with CloseFigure complete the
            // 200 × 200 square.
            kachel.AddArc(0, 0, 92, 92, 180, 90);
            kachel.AddArc(108, 0, 92, 92, 270, 90);
            kachel.AddArc(108, 108, 92, 92, 0, 90);
            kachel.AddArc(0, 108, 92, 92, 90, 90);
            kachel.CloseFigure();
            g.FillPath(farbe, kachel);
        }

        // Ohren, um ∓16° geneigt, mit Innenohr
        Ellipse(g, Ohr, 60, 56, 17, 40, -16);
        Ellipse(g, Ohr, 140, 56, 17, 40, +16);
        Ellipse(g, Innenohr, 61, 58, 8, 28, -16);
        Ellipse(g, Innenohr, 139, 58, 8, 28, +16);

        // Fell
        using (var fell = new GraphicsPath())
        using (var farbe = new LinearGradientBrush(new PointF(0, 60), new PointF(0, 180), FellHell, FellDunkel))
        {
            // Six curves sharing their end points trace a closed head outline starting and ending
            // at (100, 60); the gradient spans y 60 to 180, the head's full height.
            fell.AddBezier(100, 60, 140, 60, 162, 84, 160, 112);
            fell.AddBezier(160, 112, 158, 136, 140, 152, 126, 164);
            fell.AddBezier(126, 164, 118, 172, 110, 180, 100, 180);
            fell.AddBezier(100, 180, 90, 180, 82, 172, 74, 164);
            fell.AddBezier(74, 164, 60, 152, 42, 136, 40, 112);
            fell.AddBezier(40, 112, 38, 84, 60, 60, 100, 60);
            fell.CloseFigure();
            g.FillPath(farbe, fell);
        }

        // Schnauze
        using (var schnauze = new GraphicsPath())
        using (var farbe = new SolidBrush(Schnauze))
        {
            // The snout oval spans y 124 to 179 and is painted after the fur so it lies on top.
            schnauze.AddBezier(100, 124, 120, 124, 132, 138, 128, 155);
            schnauze.AddBezier(128, 155, 124, 170, 112, 179, 100, 179);
            schnauze.AddBezier(100, 179, 88, 179, 76, 170, 72, 155);
            schnauze.AddBezier(72, 155, 68, 138, 80, 124, 100, 124);
            schnauze.CloseFigure();
            g.FillPath(farbe, schnauze);
        }

        using (var dunkel = new SolidBrush(Dunkel))
        using (var weiss = new SolidBrush(Color.White))
        {
            // Augen und Lichtpunkt
            g.FillEllipse(dunkel, 67.5f, 97.5f, 17, 17);
            g.FillEllipse(dunkel, 115.5f, 97.5f, 17, 17);
            g.FillEllipse(weiss, 76, 100, 6, 6);
            g.FillEllipse(weiss, 124, 100, 6, 6);

            // Nase
            using (var nase = new GraphicsPath())
            {
                nase.AddBezier(88, 138, 88, 132, 112, 132, 112, 138);
                nase.AddBezier(112, 138, 112, 145, 104, 150, 100, 150);
                nase.AddBezier(100, 150, 96, 150, 88, 145, 88, 138);
                nase.CloseFigure();
                g.FillPath(dunkel, nase);
            }
        }

        // Maul
        using (var stift = new Pen(Dunkel, 3.4f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
        {
            // The mouth starts at the nose tip (100, 150) and splits at y 158 into two mirrored
            // curves.
            g.DrawLine(stift, 100, 150, 100, 158);
            g.DrawBezier(stift, 100, 158, 96, 164, 90, 164, 86, 160);
            g.DrawBezier(stift, 100, 158, 104, 164, 110, 164, 114, 160);
        }

        // Restoring undoes the translation and scaling, so the caller's later drawing is
        // unaffected.
        g.Restore(zustand);
    }

    /// <summary>Eine gedrehte Ellipse um ihren Mittelpunkt.</summary>
    private static void Ellipse(Graphics g, Color farbe, float mx, float my, float rx, float ry, float winkel)
    {
        // rx and ry are radii; the ellipse is drawn centred on the origin after moving it to (mx,
        // my) and rotating by winkel degrees, and the restored state keeps later calls
        // untransformed.
        var zustand = g.Save();
        g.TranslateTransform(mx, my);
        g.RotateTransform(winkel);
        using (var pinsel = new SolidBrush(farbe))
            g.FillEllipse(pinsel, -rx, -ry, 2 * rx, 2 * ry);
        g.Restore(zustand);
    }
}
