/*
 * Full-screen form shown on each screen once screen time is used up. Only the main-screen instance
 * builds a VollbildSeite, whose content callback renders from the current aufgaben and welt
 * fields, so the two update methods swap those fields and call Neu to redraw. Action strings
 * coming back from the page are routed to the three open actions passed in by the caller, or lock
 * the workstation through WindowsInfo.Sperren. A timer keeps pulling the main form forward, and
 * closes started by the user are cancelled until Freigeben sets fertig.
 */
using System.Drawing;
using System.Windows.Forms;
using Bildschirmzeit.Gemeinsam;

namespace Bildschirmzeit.Begleiter;

/// <summary>
/// Vollbildfenster, wenn die Bildschirmzeit aufgebraucht ist: auf jedem Bildschirm einmal.
///
/// Nur das Fenster auf dem Hauptbildschirm zeigt etwas; die anderen
/// decken die übrigen Bildschirme ab.
/// </summary>
internal sealed class VerdienFenster : Form
{
    /// <summary>
    /// Stays null on secondary screens because the constructor returns before creating it, which is
    /// why the update methods use seite?.
    /// </summary>
    private readonly VollbildSeite? seite;
    private WeltStand welt;
    private List<AufgabeInfo> aufgaben;

    /// <summary>
    /// Besides allowing the close, fertig also stops the timer handler from reactivating the form.
    /// </summary>
    private bool fertig;                  // erst dann darf das Fenster geschlossen werden
    /// <summary>
    /// Started only for the main window; secondary windows never hook or start it.
    /// </summary>
    private readonly System.Windows.Forms.Timer vorneHalten = new() { Interval = 700 };

    private static readonly Color Abgedunkelt = Color.FromArgb(11, 61, 73);

    public VerdienFenster(
        Screen bildschirm, bool hauptfenster, string name, LernStand? lernen,
        List<AufgabeInfo> aufgaben, WeltStand welt,
        Action lernenOeffnen, Action aufgabenOeffnen, Action anfrageOeffnen)
    {
        this.aufgaben = aufgaben;
        this.welt = welt;

        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        Bounds = bildschirm.Bounds;
        ShowInTaskbar = hauptfenster;
        BackColor = Abgedunkelt;
        Text = "Tendaroo";
        Font = Stil.Schrift(11);

        // Returning here skips the page, the Load handler and the timer, so secondary windows only
        // cover their screen and never pull themselves forward.
        if (!hauptfenster) return;     // die anderen Bildschirme bleiben leer

        // The lambda reads this.aufgaben and this.welt when it is called, not the constructor
        // arguments, so lists swapped in later appear after Neu.
        seite = new VollbildSeite(
            () => VollbildSeite.Verdienen(name, lernen, this.aufgaben, this.welt),
            aktion =>
            {
                // "lernen" and "challenge" both open learning; any other action string is ignored.
                switch (aktion)
                {
                    case "lernen":
                    case "challenge": lernenOeffnen(); break;
                    case "aufgaben": aufgabenOeffnen(); break;
                    case "anfrage": anfrageOeffnen(); break;
                    case "fertig": WindowsInfo.Sperren(); break;
                }
            },
            () => KarteZeigen(name, lernen, this.aufgaben, lernenOeffnen, aufgabenOeffnen, anfrageOeffnen));
        Controls.Add(seite);

        // Starten is awaited in the Load handler rather than in the constructor, so it runs when
        // the form first loads.
        Load += async (_, _) => await seite.Starten();

        vorneHalten.Tick += (_, _) =>
        {
            // Does nothing once released, or while the foreground is allowed by IstErlaubtVorne.
            if (fertig || IstErlaubtVorne()) return;
            Activate();
        };
        vorneHalten.Start();
    }

    public void WeltAktualisieren(WeltStand neu)
    {
        welt = neu;
        seite?.Neu();
    }

    public void AufgabenAktualisieren(List<AufgabeInfo> neu)
    {
        aufgaben = neu;
        seite?.Neu();
    }

    /// <summary>Karte mit den Möglichkeiten, Zeit dazuzuverdienen.</summary>
    private void KarteZeigen(string name, LernStand? lernen, List<AufgabeInfo> aufgaben,
                              Action lernenOeffnen, Action aufgabenOeffnen, Action anfrageOeffnen)
    {
        // True only when lernen is non-null, Aktiv is set and BonusModuleUebrig is at least 1,
        // which makes the lernen! dereference below hold.
        var lernenMoeglich = lernen is { Aktiv: true, BonusModuleUebrig: > 0 };
        // Tasks with no status or a rejected one can still be reported; for example, statuses
        // null, "abgelehnt" and "offen" give offene 2 and wartend true.
        var offene = aufgaben.Count(a => a.Status is null or "abgelehnt");
        var wartend = aufgaben.Any(a => a.Status == "offen");

        var karte = new RundFlaeche { Flaeche = Stil.Hintergrund, Radius = 32, BackColor = Abgedunkelt };
        var inhalt = new List<Control>
        {
            Beschriftung("Zeit ist um, " + name + "!", Stil.Schrift(24, true), Stil.Tinte, 56),
            Beschriftung("Deine Bildschirmzeit für heute ist aufgebraucht.\n" +
                         "Du kannst dir aber noch Zeit dazuverdienen:", Stil.Schrift(13), Stil.Leise, 52),
        };
        if (lernenMoeglich)
        {
            inhalt.Add(Knopf("Lernen & Zeit verdienen", Stil.Sonne, Stil.Tinte, 80, 18, lernenOeffnen));
            inhalt.Add(Beschriftung($"{lernen!.Minuten} Minuten lernen = {lernen.BonusMinuten} " +
                                    $"Minuten Spielzeit · heute noch {lernen.BonusModuleUebrig}×",
                                    Stil.Schrift(11), Stil.Leise, 26));
        }
        if (offene > 0)
            inhalt.Add(Knopf($"Familienaufgabe melden ({offene})", Stil.PetrolHell, Stil.Petrol, 64, 15, aufgabenOeffnen));
        if (wartend)
            inhalt.Add(Beschriftung("Deine Eltern schauen sich gerade eine erledigte Aufgabe an …",
                                    Stil.Schrift(11), Stil.Leise, 26));
        // The request and finish buttons are always added, whatever the learning and task state.
        inhalt.Add(Knopf("Mehr Zeit anfragen", Stil.PetrolHell, Stil.Petrol, 64, 15, anfrageOeffnen));
        inhalt.Add(Knopf("Für heute fertig", Color.White, Stil.Leise, 52, 13, WindowsInfo.Sperren));

        // Stacks the controls from the top at x 48 with width 464. Buttons get a 12 px gap and
        // labels 4, so the 56 px heading at y 34 puts the next control at 94.
        int y = 34;
        foreach (var c in inhalt)
        {
            c.Location = new Point(48, y);
            c.Width = 464;
            karte.Controls.Add(c);
            y += c.Height + (c is RundKnopf ? 12 : 4);
        }
        // The card's height is the final y plus a 26 px bottom margin, and it is then centred in
        // the form's current size.
        karte.Size = new Size(560, y + 26);
        karte.Location = new Point((Width - karte.Width) / 2, (Height - karte.Height) / 2);
        Controls.Add(karte);
        karte.BringToFront();
    }

    /// <summary>
    /// Der Vordergrund muss uns gehören oder der Kamera-App;
    /// sonst wird das Fenster wieder nach vorne geholt.
    /// </summary>
    private static bool IstErlaubtVorne()
    {
        var pid = WindowsInfo.VordergrundPid();
        // A pid of 0, or our own process id, counts as allowed, so no reactivation happens.
        if (pid == 0 || pid == Environment.ProcessId) return true;
        try
        {
            using var p = System.Diagnostics.Process.GetProcessById(pid);
            // Only a process named WindowsCamera, compared case-insensitively, may hold the
            // foreground besides this app.
            return p.ProcessName.Equals("WindowsCamera", StringComparison.OrdinalIgnoreCase);
        }
        catch (ArgumentException) { return true; }   // der Prozess ist schon weg
    }

    private static Label Beschriftung(string text, Font schrift, Color farbe, int hoehe) => new()
    {
        Text = text, Font = schrift, ForeColor = farbe, BackColor = Stil.Hintergrund,
        TextAlign = ContentAlignment.MiddleCenter, Height = hoehe,
    };

    private static RundKnopf Knopf(string text, Color flaeche, Color schrift, int hoehe, float groesse, Action klick)
    {
        var k = new RundKnopf
        {
            Text = text, Font = Stil.Schrift(groesse, true), Flaeche = flaeche,
            Schriftfarbe = schrift, Height = hoehe, Radius = 22,
        };
        k.Click += (_, _) => klick();
        return k;
    }

    /// <summary>Kind ist für heute fertig: Fenster wirklich schließen dürfen.</summary>
    public void Freigeben()
    {
        fertig = true;
        vorneHalten.Stop();
        Close();
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Only closes started by the user are cancelled; other close reasons pass even before
        // release.
        if (!fertig && e.CloseReason == CloseReason.UserClosing) e.Cancel = true;
        base.OnFormClosing(e);
    }

    protected override void Dispose(bool entsorgen)
    {
        // The timer is disposed only on explicit disposal, together with the form.
        if (entsorgen) vorneHalten.Dispose();
        base.Dispose(entsorgen);
    }
}
