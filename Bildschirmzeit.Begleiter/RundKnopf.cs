using System.Windows.Forms;

namespace Bildschirmzeit.Begleiter;

/// <summary>
/// Ein Knopf mit runden Ecken: er füllt seine Fläche in der Farbe seines
/// Elternteils und zeichnet darauf eine abgerundete Fläche mit mittig
/// gesetztem Text. Gesperrt erscheint er grau.
/// </summary>
internal sealed class RundKnopf : Button
{
    public Color Flaeche { get => BackColor; set => BackColor = value; }
    public Color Schriftfarbe { get => ForeColor; set => ForeColor = value; }
    public int Radius { get; set; } = 14;

    protected override void OnPaint(PaintEventArgs e)
    {
        var grafik = e.Graphics;
        grafik.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        grafik.Clear(Parent is RundFlaeche karte ? karte.Flaeche : Parent?.BackColor ?? Color.White);

        var rahmen = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
        using var pfad = new System.Drawing.Drawing2D.GraphicsPath();
        // Durchmesser der Eckbögen.
        var bogen = 2f * Radius;
        pfad.AddArc(rahmen.Left, rahmen.Top, bogen, bogen, 180, 90);
        pfad.AddArc(rahmen.Right - bogen, rahmen.Top, bogen, bogen, 270, 90);
        pfad.AddArc(rahmen.Right - bogen, rahmen.Bottom - bogen, bogen, bogen, 0, 90);
        pfad.AddArc(rahmen.Left, rahmen.Bottom - bogen, bogen, bogen, 90, 90);
        pfad.CloseFigure();

        using var pinsel = new SolidBrush(Enabled ? BackColor : Color.FromArgb(225, 230, 234));
        grafik.FillPath(pinsel, pfad);
        TextRenderer.DrawText(grafik, Text, Font, ClientRectangle,
            Enabled ? ForeColor : Color.FromArgb(122, 131, 140),
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }
}
