namespace Bildschirmzeit.Begleiter;

/// <summary>
/// Eine kleine Uhr unten rechts, immer oben: wie viel Spielzeit heute noch bleibt.
/// Sie zählt selbst herunter; schließt das Kind sie, bleibt sie für heute aus.
/// </summary>
internal sealed class SpielzeitUhr : Form
{
    private static DateTime ausAm;
    private readonly Label zeit;
    private readonly System.Windows.Forms.Timer takt = new() { Interval = 1000 };
    private int? rest;
    private bool erstLernen;
    private DateTime gesetzt = DateTime.UtcNow;

    /// <summary>Das Kind hat die Uhr heute weggeklickt.</summary>
    public static bool HeuteAus
    {
        get => ausAm == DateTime.Today;
        set => ausAm = value ? DateTime.Today : default;
    }

    public SpielzeitUhr()
    {
        Text = "Spielzeit";
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        TopMost = true;
        BackColor = Stil.Petrol;
        Size = new Size(190, 64);
        var zu = new Label
        {
            Text = "×", Font = Stil.Schrift(11, true), ForeColor = Color.White, Cursor = Cursors.Hand,
            Location = new Point(168, 2), Size = new Size(20, 20), AccessibleName = "Uhr für heute schließen",
        };
        zu.Click += (_, _) => Close();
        var unter = new Label
        {
            Text = "Spielzeit heute", Font = Stil.Schrift(9), ForeColor = Stil.PetrolHell,
            Location = new Point(10, 6), Size = new Size(150, 18),
        };
        zeit = new Label
        {
            Font = Stil.Schrift(16, true), ForeColor = Color.White, Location = new Point(10, 26), Size = new Size(176, 32),
        };
        Controls.AddRange([zu, unter, zeit]);
        takt.Tick += (_, _) => Aktualisieren();
    }

    protected override bool ShowWithoutActivation => true;

    /// <summary>Neue Restzeit vom Dienst (null = kein Limit); „Erst lernen“ statt einer Zeit.</summary>
    public void Setzen(int? sekunden, bool erstLernen)
    {
        rest = sekunden;
        this.erstLernen = erstLernen;
        gesetzt = DateTime.UtcNow;
        Aktualisieren();
    }

    /// <summary>Zeigt die Uhr mit der aktuellen Restzeit – oder blendet sie aus.</summary>
    public void Aktualisieren()
    {
        if (HeuteAus || (rest is null && !erstLernen))
        {
            takt.Stop();
            Hide();
            return;
        }
        var uebrig = Math.Max(0, (rest ?? 0) - (int)(DateTime.UtcNow - gesetzt).TotalSeconds);
        zeit.Text = erstLernen ? "Erst lernen" : uebrig >= 3600
            ? $"{uebrig / 3600}:{uebrig / 60 % 60:00}:{uebrig % 60:00}" : $"{uebrig / 60}:{uebrig % 60:00}";
        BackColor = !erstLernen && uebrig <= 300 ? Stil.Orange : Stil.Petrol;
        if (!Visible)
        {
            var feld = (Screen.PrimaryScreen ?? Screen.AllScreens[0]).WorkingArea;
            Location = new Point(feld.Right - Width - 12, feld.Bottom - Height - 12);
            Show();
        }
        takt.Start();
    }

    // Wegklicken heißt: für heute aus. Das Fenster bleibt für morgen erhalten.
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        if (e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            HeuteAus = true;
            Aktualisieren();
        }
        base.OnFormClosing(e);
    }

    protected override void Dispose(bool entsorgen)
    {
        if (entsorgen) takt.Dispose();
        base.Dispose(entsorgen);
    }
}
