using System.Drawing.Drawing2D;

namespace Bildschirmzeit.Begleiter;

/// <summary>
/// Eine Fläche mit runden Ecken: außen die Farbe von BackColor (meist die des
/// Elternteils), innen <see cref="Flaeche"/>.
/// </summary>
internal class RundFlaeche : Panel
{
    public Color Flaeche { get; set; } = Color.White;
    public int Radius { get; set; } = 16;

    public RundFlaeche()
    {
        DoubleBuffered = true;
        ResizeRedraw = true;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var d = Math.Max(1, Math.Min(2 * Radius, Math.Min(Width, Height)));
        using var pfad = new GraphicsPath();
        pfad.AddArc(0, 0, d, d, 180, 90);
        pfad.AddArc(Width - d - 1, 0, d, d, 270, 90);
        pfad.AddArc(Width - d - 1, Height - d - 1, d, d, 0, 90);
        pfad.AddArc(0, Height - d - 1, d, d, 90, 90);
        pfad.CloseFigure();
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using var pinsel = new SolidBrush(Flaeche);
        e.Graphics.FillPath(pinsel, pfad);
    }
}
