/*
 * Covers one whole screen with a borderless, topmost window at the start of a session. Only the
 * window for the main screen gets content: a VollbildSeite whose callbacks report the chosen
 * action and can build a native card through KarteZeigen. Both the page and the card go through
 * Waehlen, which reports the choice once through gewaehlt. The window then stays open until
 * Freigeben is called. Until then a timer keeps pulling it to the front, and the user cannot close
 * it.
 */
namespace Bildschirmzeit.Begleiter;

/// <summary>
/// Fragt zu Beginn der Sitzung, ob zuerst Spielzeit verdient werden soll.
/// Die Auswahl wird sofort gemeldet; das Fenster bleibt offen, bis
/// Freigeben aufgerufen wird.
/// </summary>
internal sealed class AuswahlFenster : Form
{
    private static readonly Color Abgedunkelt = Color.FromArgb(11, 61, 73);

    /// <summary>
    /// Receives true for learning first and false for playing; Waehlen calls it at most once.
    /// </summary>
    private readonly Action<bool> gewaehlt;
    private readonly VollbildSeite? seite;

    /// <summary>Der zuletzt bekannte Welt-Stand.</summary>
    private Gemeinsam.WeltStand welt;
    /// <summary>
    /// Set by the first choice or by Freigeben. From then on, further choices are ignored, the
    /// timer no longer reactivates the window, and the closing guard lets the window close.
    /// </summary>
    private bool fertig;

    // Wird in Dispose unten entsorgt.
    private readonly System.Windows.Forms.Timer vorneHalten = new()
    {
        Interval = 700
    };

    public AuswahlFenster(Screen bildschirm, bool hauptfenster, string name,
        Gemeinsam.LernStand lernen, int? restSekunden,
        List<Gemeinsam.AufgabeInfo> aufgaben, Gemeinsam.WeltStand welt, Action<bool> gewaehlt)
    {
        this.gewaehlt = gewaehlt;
        this.welt = welt;

        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        Bounds = bildschirm.Bounds;
        TopMost = true;
        // Only the main screen's window appears in the taskbar; the windows on other screens just
        // cover their screen.
        ShowInTaskbar = hauptfenster;
        BackColor = Abgedunkelt;
        Text = "Tendaroo";
        Font = Stil.Schrift(11);
        KeyPreview = true;

        // Windows for secondary screens stay empty: they get no page, their timer is never
        // started, and no choice can be made from them.
        if (!hauptfenster)
        {
            return;
        }

        // The first lambda reads this.welt and not the constructor parameter, so a rebuild after
        // WeltAktualisieren shows the new state.
        seite = new VollbildSeite(
            () => VollbildSeite.Auswahl(name, lernen, restSekunden, aufgaben, this.welt),
            aktion =>
            {
                // Action strings other than "lernen" and "spielen" are ignored.
                if (aktion == "lernen") Waehlen(true);
                if (aktion == "spielen") Waehlen(false);
            },
            () => KarteZeigen(name, lernen, restSekunden));
        Controls.Add(seite);
        Load += async (_, _) => await seite.Starten();
        vorneHalten.Tick += (_, _) =>
        {
            // Every 700 ms until a choice is made, the window takes focus back if it is not the
            // application's active form.
            if (!fertig && ActiveForm != this) Activate();
        };
        vorneHalten.Start();
    }

    /// <summary>Übergibt einen neuen Welt-Stand und baut die Seite neu auf.</summary>
    public void WeltAktualisieren(Gemeinsam.WeltStand neu)
    {
        welt = neu;
        seite?.Neu();
    }

    /// <summary>Die Karte wird nur gebraucht, wenn die Seite nicht lädt.</summary>
    private void KarteZeigen(string name, Gemeinsam.LernStand lernen, int? restSekunden)
    {
        // The card is centred using the form's size, which the constructor set to the screen
        // bounds.
        var karte = new RundFlaeche
        {
            Size = new Size(560, 470),
            Flaeche = Stil.Hintergrund,
            Radius = 32,
            BackColor = Abgedunkelt,
            Location = new Point((Width - 560) / 2, (Height - 470) / 2)
        };

        var gruss = new Label
        {
            Text = $"Hallo, {name}!",
            Font = Stil.Schrift(30, true),
            BackColor = Stil.Hintergrund,
            TextAlign = ContentAlignment.MiddleCenter,
            Location = new Point(20, 36),
            Size = new Size(520, 56)
        };
        // Seconds are rounded up to whole minutes and clamped at zero: 61 s gives (61 + 59) / 60 =
        // 2, and -30 s gives 29 / 60 = 0. Without a limit, the card shows a general question
        // instead.
        var noch = restSekunden is int sekunden
            ? $"Du hast heute noch {Math.Max(0, (sekunden + 59) / 60)} Minuten Bildschirmzeit."
            : "Was möchtest du als Erstes machen?";
        var frage = new Label
        {
            Text = $"{noch}\nMöchtest du dir zuerst Spielzeit dazuverdienen?",
            Font = Stil.Schrift(14),
            ForeColor = Stil.Leise,
            BackColor = Stil.Hintergrund,
            TextAlign = ContentAlignment.MiddleCenter,
            Location = new Point(20, 100),
            Size = new Size(520, 70)
        };

        var lernKnopf = new RundKnopf
        {
            Text = "Lernen & Spielzeit verdienen",
            Font = Stil.Schrift(18, true),
            Flaeche = Stil.Sonne,
            Schriftfarbe = Stil.Tinte,
            Location = new Point(48, 196),
            Size = new Size(464, 84),
            Radius = 24
        };
        lernKnopf.Click += (_, _) => Waehlen(true);
        var angebot = new Label
        {
            Text = $"{lernen.Minuten} Minuten lernen = {lernen.BonusMinuten} Minuten Spielzeit extra",
            Font = Stil.Schrift(11),
            ForeColor = Stil.Leise,
            BackColor = Stil.Hintergrund,
            TextAlign = ContentAlignment.MiddleCenter,
            Location = new Point(48, 286),
            Size = new Size(464, 24)
        };
        var spielKnopf = new RundKnopf
        {
            Text = "Nein, ich möchte jetzt spielen",
            Font = Stil.Schrift(15, true),
            Flaeche = Stil.PetrolHell,
            Schriftfarbe = Stil.Petrol,
            Location = new Point(48, 334),
            Size = new Size(464, 68),
            Radius = 22
        };
        spielKnopf.Click += (_, _) => Waehlen(false);
        var spaeter = new Label
        {
            Text = "Deine Bildschirmzeit startet nach der Auswahl.",
            Font = Stil.Schrift(10),
            ForeColor = Stil.Leise,
            BackColor = Stil.Hintergrund,
            TextAlign = ContentAlignment.MiddleCenter,
            Location = new Point(48, 412),
            Size = new Size(464, 24)
        };

        karte.Controls.AddRange([gruss, frage, lernKnopf, angebot, spielKnopf, spaeter]);
        Controls.Add(karte);
        karte.BringToFront();
        AcceptButton = lernKnopf;
    }

    private void Waehlen(bool lernen)
    {
        if (fertig)
        {
            return;
        }
        // The flag is set before the callback, so a second click, even one that happens during
        // gewaehlt, returns early.
        fertig = true;
        gewaehlt(lernen);
    }

    public void Freigeben()
    {
        // The flag must be set before Close so that OnFormClosing does not cancel the close.
        // Stopping the timer ends the refocusing.
        fertig = true;
        vorneHalten.Stop();
        Close();
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Only closes started by the user are blocked before a choice. Closes for other reasons,
        // such as Windows shutting down, still go through.
        if (!fertig && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
        }
        base.OnFormClosing(e);
    }

    protected override void Dispose(bool entsorgen)
    {
        if (entsorgen)
        {
            vorneHalten.Dispose();
        }
        base.Dispose(entsorgen);
    }
}
