namespace Bildschirmzeit.Begleiter;

/// <summary>
/// Kurz vor dem Ende der Spielzeit: ein farbiger Rahmen um den Bildschirm, oben in der
/// Mitte der Titel und die Sekunden bis zum Ende. Nur der Rahmen ist Fenster, der Rest
/// des Bildschirms bleibt bedienbar.
/// </summary>
internal sealed class WarnRahmen : Schwebend
{
    private const int Breite = 8;
    private readonly Label schild;
    private readonly Schwebend[] kanten;
    private readonly System.Windows.Forms.Timer takt = new() { Interval = 1000 };
    private string titel = "";
    private DateTime ende = DateTime.UtcNow;

    /// <summary>Dieses Fenster ist das Schild; die vier Kanten sind eigene Fenster, die mit ihm kommen und gehen.</summary>
    public WarnRahmen(Screen bildschirm)
    {
        var feld = bildschirm.Bounds;
        Bounds = new Rectangle(feld.Left + (feld.Width - 640) / 2, feld.Top + Breite, 640, 40);
        BackColor = Stil.Sonne;
        schild = new Label
        {
            Font = Stil.Schrift(13, true), ForeColor = Stil.Tinte, TextAlign = ContentAlignment.MiddleCenter, Dock = DockStyle.Fill,
        };
        Controls.Add(schild);
        kanten = new[]
        {
            new Rectangle(feld.Left, feld.Top, feld.Width, Breite), new Rectangle(feld.Left, feld.Bottom - Breite, feld.Width, Breite),
            new Rectangle(feld.Left, feld.Top, Breite, feld.Height), new Rectangle(feld.Right - Breite, feld.Top, Breite, feld.Height),
        }.Select(k => new Schwebend { Bounds = k, BackColor = BackColor }).ToArray();
        Shown += (_, _) => { foreach (var k in kanten) k.Show(); };
        takt.Tick += (_, _) => Zeigen();
    }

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
        foreach (var k in kanten) k.BackColor = BackColor;
        schild.ForeColor = rest <= 30 ? Color.White : Stil.Tinte;
    }

    protected override void Dispose(bool entsorgen)
    {
        if (entsorgen)
        {
            takt.Dispose();
            foreach (var k in kanten) k.Dispose();
        }
        base.Dispose(entsorgen);
    }
}
