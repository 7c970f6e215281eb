namespace Bildschirmzeit.Begleiter;

/// <summary>
/// Kleine Fenster ohne Rahmen über allem: Feier, Brief und fliegender Stern.
/// Sie nehmen niemandem den Fokus und schließen sich selbst.
/// </summary>
internal static class Effekte
{
    /// <summary>Drei Sterne mit Titel und Text in der Bildschirmmitte, für gut drei Sekunden.</summary>
    public static void Feier(string? titel = null, string? text = null)
    {
        var f = new Schwebend(3500) { Size = new Size(440, text is null ? 190 : 230), BackColor = Stil.Petrol };
        var feld = Bildschirm();
        f.Location = new Point(feld.Left + (feld.Width - f.Width) / 2, feld.Top + (feld.Height - f.Height) / 2);
        f.Paint += (_, e) =>
        {
            for (var i = 0; i < 3; i++)
                Stil.SternZeichnen(e.Graphics, new PointF(f.Width / 2 - 70 + i * 70, 52), i == 1 ? 36 : 28, Stil.Sonne);
        };
        f.Controls.Add(Zeile(titel ?? "Geschafft! 🎉", Stil.Schrift(20, true), Color.White, 96, 44, f.Width));
        if (text is not null) f.Controls.Add(Zeile(text, Stil.Schrift(12), Stil.PetrolHell, 142, 64, f.Width));
        f.Show();
    }

    /// <summary>Ein Brief unten rechts; ein Klick darauf führt hin (<paramref name="beiKlick"/>).</summary>
    public static void Brief(string titel, string? text, Action beiKlick, string ueberschrift)
    {
        var f = new Schwebend(20000) { Size = new Size(380, 150), BackColor = Color.White, Cursor = Cursors.Hand };
        var feld = Bildschirm();
        f.Location = new Point(feld.Right - f.Width - 16, feld.Bottom - f.Height - 16);
        f.Controls.Add(Zeile("✉ " + ueberschrift, Stil.Schrift(9, true), Stil.Orange, 14, 22, f.Width));
        f.Controls.Add(Zeile(titel, Stil.Schrift(15, true), Stil.Tinte, 38, 34, f.Width));
        f.Controls.Add(Zeile(text ?? "", Stil.Schrift(11), Stil.Leise, 74, 62, f.Width));
        void klick(object? _, EventArgs __) { f.Close(); beiKlick(); }
        f.Click += klick;
        foreach (Control c in f.Controls) c.Click += klick;
        f.Show();
    }

    /// <summary>Ein Stern fliegt in einer halben Sekunde von <paramref name="start"/> nach <paramref name="ziel"/>.</summary>
    public static void SternFlug(Point start, Point ziel)
    {
        var f = new Schwebend(2000) { Size = new Size(40, 40), BackColor = Color.Magenta, TransparencyKey = Color.Magenta };
        f.Paint += (_, e) => Stil.SternZeichnen(e.Graphics, new PointF(20, 20), 18, Stil.Sonne);
        var beginn = DateTime.UtcNow;
        var takt = new System.Windows.Forms.Timer { Interval = 15 };
        takt.Tick += (_, _) =>
        {
            var t = Math.Min(1, (DateTime.UtcNow - beginn).TotalMilliseconds / 500);
            f.Location = new Point((int)(start.X + (ziel.X - start.X) * t) - 20, (int)(start.Y + (ziel.Y - start.Y) * t) - 20);
            if (t >= 1) f.Close();
        };
        f.FormClosed += (_, _) => takt.Dispose();
        f.Location = new Point(start.X - 20, start.Y - 20);
        f.Show();
        takt.Start();
    }

    private static Rectangle Bildschirm() => (Screen.PrimaryScreen ?? Screen.AllScreens[0]).WorkingArea;

    private static Label Zeile(string text, Font schrift, Color farbe, int y, int hoehe, int breite) => new()
    {
        Text = text, Font = schrift, ForeColor = farbe, BackColor = Color.Transparent,
        TextAlign = ContentAlignment.MiddleCenter, Location = new Point(16, y), Size = new Size(breite - 32, hoehe),
    };
}
