namespace Bildschirmzeit.Begleiter;

/// <summary>
/// Kurz vor dem Ende der Spielzeit: ein farbiger Rahmen um den Bildschirm, oben in der
/// Mitte der Titel und die Sekunden bis zum Ende. Nur der Rahmen ist Fenster, der Rest
/// des Bildschirms bleibt bedienbar.
/// </summary>
internal sealed class WarnRahmen : Form
{
    private const int Breite = 8;
    private readonly Label schild;
    private readonly System.Windows.Forms.Timer takt = new() { Interval = 1000 };
    private string titel = "";
    private DateTime ende = DateTime.UtcNow;

    public WarnRahmen(Screen bildschirm)
    {
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        Bounds = bildschirm.Bounds;
        ShowInTaskbar = false;
        TopMost = true;
        BackColor = Stil.Sonne;
        schild = new Label
        {
            Font = Stil.Schrift(13, true), ForeColor = Stil.Tinte, TextAlign = ContentAlignment.MiddleCenter,
            Size = new Size(640, 40), Location = new Point((Width - 640) / 2, Breite),
        };
        Controls.Add(schild);
        var form = new Region(new Rectangle(0, 0, Width, Height));
        form.Exclude(new Rectangle(Breite, Breite, Width - 2 * Breite, Height - 2 * Breite));
        form.Union(schild.Bounds);
        Region = form;
        takt.Tick += (_, _) => Zeigen();
    }

    protected override bool ShowWithoutActivation => true;

    /// <summary>Titel und die Sekunden bis zum Ende; die Anzeige zählt selbst herunter.</summary>
    public void Setzen(string titel, int sekunden)
    {
        this.titel = titel;
        ende = DateTime.UtcNow.AddSeconds(sekunden);
        Zeigen();
        takt.Start();
    }

    private void Zeigen()
    {
        var rest = Math.Max(0, (int)Math.Ceiling((ende - DateTime.UtcNow).TotalSeconds));
        schild.Text = $"{titel}  ·  noch {rest / 60}:{rest % 60:00}";
        BackColor = rest <= 30 ? Stil.Orange : Stil.Sonne;
        schild.ForeColor = rest <= 30 ? Color.White : Stil.Tinte;
    }

    protected override void Dispose(bool entsorgen)
    {
        if (entsorgen) takt.Dispose();
        base.Dispose(entsorgen);
    }
}
