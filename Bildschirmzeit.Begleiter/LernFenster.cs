/*
 * Runs one learning session in a fixed-size window. For "mathe" the child types answers on a
 * number pad; every other subject shows choice and read-aloud tasks in an embedded WebView2 page.
 * A one-second timer adds active seconds only while the window has focus, input is recent, no
 * guessing pause runs and the introduction is closed. Each answer goes through Werten, which
 * counts it, and then Weiter, which after a pause either ends the session through PruefenObFertig
 * or shows the next task. Abschliessen reports a LernErgebnis through the fertig callback and
 * shows a finish panel; closing early reports only when the partial-credit rule holds.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Drawing;
using System.Text.Json;
using System.Text.Json.Nodes;
using Bildschirmzeit.Gemeinsam;

namespace Bildschirmzeit.Begleiter;

/// <summary>
/// Creates its timers, recognizer and voice itself and releases them in Dispose. All state is
/// changed on the UI thread: events from the recognizer and the voice are moved back with
/// BeginInvoke before they touch any field.
/// </summary>
internal sealed class LernFenster : Form
{
    /// <summary>
    /// Compared with Quote, which is an integer percentage. Five right out of ten gives 50 and
    /// passes; four right out of nine gives 44 and does not.
    /// </summary>
    private const int MindestQuote = 50; // zum fertig sein braucht man die Hälfte richtig
    // so viel Prozent der Wörter müssen beim lauten Vorlesen erkannt sein
    private const int LautMindestAnteil = 60;

    /// <summary>
    /// One entry is drawn at random as feedback for a correct answer. The chosen text is also given
    /// to Hilfssprache.SchluesselFuer to look up a helper-language line.
    /// </summary>
    private static readonly string[] Lob = ["Super!", "Klasse!", "Richtig!", "Toll gemacht!", "Weiter so!", "Spitze!", "Genau!"];

    /// <summary>
    /// Supplies the grade level, default minutes, sound switch, helper language, interests and the
    /// reward rules LohnFuer and FuerMorgen.
    /// </summary>
    private readonly LernStand stand;
    /// <summary>
    /// Subject key. "mathe" selects the number pad; any other value takes the browser path. Only
    /// "lesen" gets the introduction and the microphone.
    /// </summary>
    private readonly string fach;
    private readonly string name;
    /// <summary>
    /// Called at most once per window, from Abschliessen or OnFormClosing. Both paths set
    /// abgeschlossen first, and OnFormClosing checks that flag before reporting.
    /// </summary>
    private readonly Action<LernErgebnis> fertig;
    private readonly Random zufall = new();

    // ---- Lernzeit ---------------------------------------------------------
    private readonly System.Windows.Forms.Timer sekundentakt = new() { Interval = 1000 };
    /// <summary>
    /// Shows the number of correct answers. It is also the target of the star animation in
    /// SternFliegen.
    /// </summary>
    private readonly Label sterneZahl;
    private readonly Label fortschrittText;
    /// <summary>
    /// Stays empty until the first task. Anzeigen sets its text and its green or orange colors.
    /// </summary>
    private readonly Label quoteText;
    /// <summary>
    /// Child of fortschrittSpur. Anzeigen sets its width to the share of active seconds already
    /// reached.
    /// </summary>
    private readonly RundFlaeche fortschrittFuellung;
    private readonly RundFlaeche fortschrittSpur;
    /// <summary>
    /// Fills the whole client area but stays hidden. Abschliessen fills it, shows it and brings it
    /// to the front.
    /// </summary>
    private readonly Panel fertigFlaeche;
    /// <summary>
    /// Target length in minutes. It is also the minimum number of tasks PruefenObFertig demands, so
    /// a 10-minute session needs at least 10 answered tasks.
    /// </summary>
    private readonly int dauer;                                               // Minuten
    /// <summary>
    /// Any subject other than "mathe" takes the browser path, including keys the title switch does
    /// not list.
    /// </summary>
    private bool IstLesen => fach != "mathe";
    private int ZielSekunden => dauer * 60;
    /// <summary>
    /// Integer percentage rounded down, and 0 before the first task. For example, 2 right of 3
    /// gives 66.
    /// </summary>
    private int Quote => aufgaben == 0 ? 0 : richtig * 100 / aufgaben;
    /// <summary>
    /// Mistakes counted per task category. It is copied into a new dictionary for the result, so
    /// later changes do not reach the reported copy.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<string, int> fehler = [];
    /// <summary>
    /// Updated by every key on the pad, every page message and every batch of recognized words.
    /// Sekunde counts time only while this is recent.
    /// </summary>
    private DateTime letzteEingabe = DateTime.UtcNow;

    // ---- Mathe ------------------------------------------------------------
    private MatheGenerator mathe = null!;
    /// <summary>
    /// Current arithmetic task. MathePruefen compares the typed number with its Antwort, and its
    /// Kategorie is used for mistake counting.
    /// </summary>
    private Aufgabe aufgabe = null!;
    private Label aufgabeText = null!;
    /// <summary>
    /// A label rather than a text box, so digits only arrive through Taste, which caps the input at
    /// six characters.
    /// </summary>
    private Label eingabe = null!;
    /// <summary>
    /// Twelve pad buttons. They are disabled between an answer and the next task.
    /// </summary>
    private readonly List<RundKnopf> mathetasten = [];
    private Label rueckmeldung = null!;
    private RundFlaeche rueckmeldungFlaeche = null!;

    // ---- Lesen ------------------------------------------------------------
    private ILernQuelle lesen = null!;
    /// <summary>
    /// Current browser task. Spaeter compares this reference to tell whether a delayed action still
    /// belongs to the task that was shown.
    /// </summary>
    private LeseAufgabe leseAufgabe = null!;
    private WebView2 browser = null!;
    private Vorleser vorleser = null!;
    /// <summary>
    /// Created only for "lesen" when a microphone is available. It is set back to null when
    /// starting fails, which removes read-aloud tasks for the rest of the session.
    /// </summary>
    private Zuhoerer? zuhoerer;
    /// <summary>
    /// Failed read-aloud attempts on the current task. It is reset per task, and the third failure
    /// moves on. Any value above 0 makes the second argument of Zuhoerer.Starten true.
    /// </summary>
    private int lautVersuch;
    /// <summary>
    /// ZuhoerenStarten sets this to 0 and ZuhoerenTakt adds one per second. Any value of 0 or more
    /// blocks a second start and the end check in Sekunde.
    /// </summary>
    private int hoerSekunden = -1; // wie lange gerade zugehört wird (-1 = gar nicht)
    /// <summary>
    /// Sends the microphone level to the page every 150 ms, but only while listening.
    /// </summary>
    private readonly System.Windows.Forms.Timer pegelTakt = new() { Interval = 150 };
    /// <summary>
    /// Set whenever the voice is asked to speak. Only VorlesenFertig clears it, and ZuhoerenStarten
    /// waits while it is true.
    /// </summary>
    private bool stimmeSpricht;      // die Stimme liest gerade vor …
    private bool nachVorlesenHoeren; // … und danach ist das Kind dran

    // ---- mittendrin zeigen, was noch fehlt ---------------------------------
    private int aktiveSekunden;
    /// <summary>
    /// Counts only answers passed to Werten. A read-aloud task given up after three attempts is not
    /// counted here.
    /// </summary>
    private int aufgaben;
    private int richtig;

    // ---- Ablauf -----------------------------------------------------------
    private bool wartet;
    /// <summary>
    /// While true, Sekunde counts no active time. It is cleared when the page reports that the
    /// introduction was closed.
    /// </summary>
    private bool einleitungOffen;
    /// <summary>
    /// Once set, key input, answers, delayed actions and pending Weiter steps stop reacting.
    /// </summary>
    private bool abgeschlossen;
    // Raten schnell? Dann kommt nichts – das ist kein Lernen.
    private DateTime aufgabeGezeigt = DateTime.UtcNow;
    /// <summary>
    /// Length of the locked reading phase for the current choice task. It is subtracted from the
    /// answer time before the fast-answer check.
    /// </summary>
    private int lesezeitMs;
    private const int SchnellMs = 1200;   // wer schneller antwortet, hat nicht gelesen
    /// <summary>
    /// Fast wrong answers in a row. Any slow answer or correct answer resets it to zero.
    /// </summary>
    private int schnellFalschFolge;
    /// <summary>
    /// Total fast wrong answers in the session. It is reported in the result.
    /// </summary>
    private int geraten;
    private const int RatenPauseSekunden = 20;
    /// <summary>
    /// Sekunde counts no active time before this moment. DateTime.MinValue means no pause is
    /// running.
    /// </summary>
    private DateTime zaehlPauseBis = DateTime.MinValue;

    /// <summary>
    /// A dauer of zero or less falls back to stand.Minuten. The constructor builds the shared
    /// header, then the subject's own controls, and only then starts the one-second timer.
    /// </summary>
    public LernFenster(LernStand stand, string fach, int dauer, string name, Action<LernErgebnis> fertig)
    {
        this.dauer = dauer > 0 ? dauer : stand.Minuten;
        this.stand = stand;
        this.fach = fach;
        this.name = name;
        this.fertig = fertig;
        // Klang.An is set through the type, so the sound switch also holds outside this window.
        Klang.An = stand.Toene;

        Text = "Lernen & Zeit verdienen";
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = Stil.Schrift(11);
        // The browser path needs a taller window than the number pad: 700 versus 540 pixels.
        ClientSize = new Size(780, IstLesen ? 700 : 540);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Stil.Hintergrund;
        ForeColor = Stil.Tinte;
        KeyPreview = true;

        var titel = new Label
        {
            Text = fach switch
            {
                "lesen" => "Lesen",
                "fakten" => "Meinung oder Fakt?",
                "uhr" => "Uhrzeit",
                "englisch" => "Englisch",
                "logik" => "Logik & Rätsel",
                "geld" => "Was kostet das?",
                _ => "Mathe"
            },
            Font = Stil.Schrift(24, true), AutoSize = true, Location = new Point(28, 18)
        };
        // Placed 6 pixels after the title's preferred width, so it follows titles of any length.
        var klasse = new Label
        {
            Text = $"Klasse {stand.Klassenstufe}", Font = Stil.Schrift(12),
            ForeColor = Stil.Leise, AutoSize = true, Location = new Point(28 + titel.PreferredSize.Width + 6, 32)
        };
        // Stern + Zähler gehören zusammen: sonst klebt die Zahl einzeln am rechten Rand
        var sternFeld = new Panel { Location = new Point(640, 20), Size = new Size(40, 40), BackColor = Stil.Hintergrund };
        sternFeld.Paint += (_, e) => Stil.SternZeichnen(e.Graphics, new PointF(20, 21), 18, Stil.Sonne);
        sterneZahl = new Label
        {
            Text = "0", Font = Stil.Schrift(22, true), AutoSize = true, Location = new Point(684, 20),
        };
        quoteText = new Label
        {
            Font = Stil.Schrift(13, true), TextAlign = ContentAlignment.MiddleCenter,
            Location = new Point(478, 24), Size = new Size(150, 34)
        };
        fortschrittSpur = new RundFlaeche
        {
            Location = new Point(28, 76), Size = new Size(724, 20),
            Flaeche = Stil.PetrolHell, Radius = 10
        };
        fortschrittFuellung = new RundFlaeche { Location = new Point(0, 0), Size = new Size(20, 20), Flaeche = Stil.Petrol, Radius = 10 };
        // The fill lives inside the track, so its position is relative to the track's top left
        // corner.
        fortschrittSpur.Controls.Add(fortschrittFuellung);
        fortschrittText = new Label
        {
            Font = Stil.Schrift(12), ForeColor = Stil.Leise,
            Location = new Point(28, 102), Size = new Size(724, 26)
        };

        // Created and added before the header, but hidden until Abschliessen.
        fertigFlaeche = new Panel { Dock = DockStyle.Fill, BackColor = Stil.Hintergrund, Visible = false };
        Controls.Add(fertigFlaeche);

        Controls.AddRange([titel, klasse, quoteText, sternFeld, sterneZahl, fortschrittSpur, fortschrittText]);

        // Each builder adds its own controls. The math path shows its first task at once; the
        // browser path waits for the page's "bereit" message.
        if (IstLesen) LesenAufbauen();
        else MatheAufbauen();

        sekundentakt.Tick += (_, _) => Sekunde();
        sekundentakt.Start();
        // Runs once here so the progress text and rate are filled before the first tick.
        Anzeigen();
    }

    // ===================================================================
    //  Mathe
    // ===================================================================

    private void MatheAufbauen()
    {
        // The generator is created for the child's grade level.
        mathe = new MatheGenerator(stand.Klassenstufe);

        var karte = new RundFlaeche
        {
            Location = new Point(28, 140), Size = new Size(436, 176), Flaeche = Color.White, Radius = 22
        };
        aufgabeText = new Label
        {
            BackColor = Color.White, TextAlign = ContentAlignment.MiddleCenter,
            Location = new Point(12, 10), Size = new Size(412, 156)
        };
        karte.Controls.Add(aufgabeText);

        var antwort = new RundFlaeche
        {
            Location = new Point(28, 330), Size = new Size(436, 84), Flaeche = Color.White, Radius = 22
        };
        eingabe = new Label
        {
            BackColor = Color.White, Font = Stil.Schrift(34, true), ForeColor = Stil.Petrol,
            TextAlign = ContentAlignment.MiddleCenter, Location = new Point(12, 6), Size = new Size(412, 72)
        };
        antwort.Controls.Add(eingabe);

        rueckmeldungFlaeche = new RundFlaeche
        {
            Location = new Point(28, 428), Size = new Size(436, 84), Flaeche = Stil.Hintergrund, Radius = 22
        };
        rueckmeldung = new Label
        {
            BackColor = Stil.Hintergrund, Font = Stil.Schrift(17, true),
            TextAlign = ContentAlignment.MiddleCenter, Location = new Point(12, 6), Size = new Size(412, 72)
        };
        rueckmeldungFlaeche.Controls.Add(rueckmeldung);

        // Zifferntasten (groß genug für große Finger)
        string[] tasten = ["7", "8", "9", "4", "5", "6", "1", "2", "3", "⌫", "0", "OK"];
        // Lays the keys out in a 3-by-4 grid. i % 3 picks the column (92 pixels apart) and i / 3
        // the row (94 pixels apart). For example, index 10, the key 0, lands at column 1, row 3,
        // that is (576, 422).
        for (var i = 0; i < tasten.Length; i++)
        {
            var taste = tasten[i];
            var knopf = new RundKnopf
            {
                Text = taste,
                Font = Stil.Schrift(taste == "OK" ? 20 : 24, true),
                Location = new Point(484 + (i % 3) * 92, 140 + (i / 3) * 94),
                Size = new Size(84, 84),
                Flaeche = taste == "OK" ? Stil.Gruen : Color.White,
                Schriftfarbe = taste == "OK" ? Color.White : Stil.Tinte,
                Radius = 20,
                TabStop = false
            };
            // Screen-reader names: the backspace symbol reads as "Löschen" and OK reads as
            // "Prüfen".
            knopf.AccessibleName = taste == "⌫" ? "Löschen" : taste == "OK" ? "Prüfen" : taste;
            // taste is declared inside the loop, so each handler captures its own key.
            knopf.Click += (_, _) => Taste(taste);
            mathetasten.Add(knopf);
        }

        Controls.AddRange([karte, antwort, rueckmeldungFlaeche]);
        Controls.AddRange([.. mathetasten]);
        // The first task is shown once the pad and cards are in place.
        NeueMatheAufgabe();
    }

    /// <summary>
    /// KeyPreview lets the form see keys before its controls do. On the math path, digits from both
    /// rows, Backspace and Enter become the same Taste calls the pad makes; all other keys go to
    /// the base handler.
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (IstLesen) { base.OnKeyDown(e); return; } // im Browser nimmt WebView2 die Taste selbst an
        // Keys.D0 to D9 and NumPad0 to 9 are contiguous ranges, so the offset from D0 or NumPad0
        // is the digit. For example, NumPad7 gives "7".
        if (e.KeyCode >= Keys.D0 && e.KeyCode <= Keys.D9)
            Taste(((char)('0' + (e.KeyCode - Keys.D0))).ToString());
        else if (e.KeyCode >= Keys.NumPad0 && e.KeyCode <= Keys.NumPad9)
            Taste(((char)('0' + (e.KeyCode - Keys.NumPad0))).ToString());
        else if (e.KeyCode == Keys.Back) Taste("⌫");
        else if (e.KeyCode == Keys.Enter || e.KeyCode == Keys.Return) Taste("OK");
        else { base.OnKeyDown(e); return; }
        // Marking the key as handled keeps it from also reaching a focused control.
        e.Handled = e.SuppressKeyPress = true;
    }

    /// <summary>
    /// Ignored during the answer pause and after the end. Every accepted press counts as activity
    /// for Sekunde.
    /// </summary>
    private void Taste(string taste)
    {
        if (wartet || abgeschlossen) return;
        letzteEingabe = DateTime.UtcNow;
        switch (taste)
        {
            case "⌫":
                // Drops the last character; on empty input nothing happens.
                if (eingabe.Text.Length > 0) eingabe.Text = eingabe.Text[..^1];
                break;
            case "OK":
                MathePruefen();
                break;
            default:
                // Caps input at six digits, so the largest entry, 999999, always fits the
                // int.TryParse in MathePruefen.
                if (eingabe.Text.Length < 6) eingabe.Text += taste;
                break;
        }
    }

    /// <summary>
    /// Resets the input, the feedback and the waiting flag, and turns the pad back on. It is called
    /// first from MatheAufbauen and afterwards only through Weiter.
    /// </summary>
    private void NeueMatheAufgabe()
    {
        aufgabe = mathe.Naechste();
        // lange Sachaufgabe = kleinere Schrift, nichts wird abgeschnitten
        var lang = aufgabe.Text.Length > 30;
        aufgabeText.Font = Stil.Schrift(lang ? 16 : 40, true);
        // Plain terms get " = ?" appended, so "7 + 5" shows as "7 + 5 = ?". Texts that already
        // contain a question mark, or are longer than 30 characters, are shown unchanged.
        aufgabeText.Text = aufgabe.Text.Contains('?') || lang ? aufgabe.Text : aufgabe.Text + " = ?";
        eingabe.Text = "";
        RueckmeldungZeigen("", Stil.Hintergrund, Stil.Tinte);
        wartet = false;
        mathetasten.ForEach(k => k.Enabled = true);
    }

    /// <summary>
    /// Empty input fails int.TryParse and returns without counting a task. Otherwise the generator
    /// and the session counters learn the outcome, feedback appears, the pad is locked and Weiter
    /// schedules the next task.
    /// </summary>
    private void MathePruefen()
    {
        if (!int.TryParse(eingabe.Text, out var antwort)) return;
        var stimmt = antwort == aufgabe.Antwort;
        // The generator is told the outcome separately from the session statistics kept in Werten.
        mathe.Rueckmeldung(stimmt);
        Werten(stimmt, aufgabe.Kategorie);

        if (stimmt)
        {
            RueckmeldungZeigen(Lob[zufall.Next(Lob.Length)], Stil.GruenHell, Stil.Gruen);
            SternFliegen(rueckmeldungFlaeche);
        }
        else
            RueckmeldungZeigen($"Fast! Richtig ist {aufgabe.Antwort}.", Stil.OrangeHell, Stil.Orange);

        // Locked for the pause, so a second OK press cannot count the same task twice.
        mathetasten.ForEach(k => k.Enabled = false);
        Weiter(stimmt, NeueMatheAufgabe);
    }

    /// <summary>
    /// A light orange background marks a near miss and is looked up as "fast"; every other
    /// background is looked up as "gut". When Hilfssprache.Text returns a value, that helper line
    /// is added below the text.
    /// </summary>
    private void RueckmeldungZeigen(string text, Color flaeche, Color schrift)
    {
        rueckmeldungFlaeche.Flaeche = flaeche;
        rueckmeldung.BackColor = flaeche;
        rueckmeldung.ForeColor = schrift;
        var art = flaeche == Stil.OrangeHell ? "fast" : "gut";
        rueckmeldung.Text = Hilfssprache.Text(stand.Hilfssprache, Hilfssprache.SchluesselFuer(text, art)) is (var h, _)
            ? text + Environment.NewLine + h : text;
        rueckmeldungFlaeche.Invalidate(); // wegen der Ecken neu malen
    }

    // ===================================================================
    //  Lesen & Hören – läuft im Browser, damit Sätze farbig unterstrichen wachsen können
    // ===================================================================

    private void LesenAufbauen()
    {
        // das Mikrofon gibt es nur beim Lesen – fehlt es, laut vorlesen gar nicht anbieten
        var mitMikro = fach == "lesen" && Zuhoerer.Verfuegbar();
        // Every subject generator is wrapped in AbwechslungsQuelle. Only the reading generator is
        // told whether a microphone exists and what the child's interests are; subjects the switch
        // does not list also get it.
        lesen = new AbwechslungsQuelle(fach switch
        {
            "fakten" => new FaktenGenerator(stand.Klassenstufe),
            "uhr" => new UhrGenerator(stand.Klassenstufe),
            "englisch" => new EnglischGenerator(stand.Klassenstufe),
            "logik" => new LogikGenerator(stand.Klassenstufe),
            "geld" => new GeldGenerator(stand.Klassenstufe),
            _ => new LeseGenerator(stand.Klassenstufe, mitMikro, stand.Interessen)
        });

        vorleser = new Vorleser();
        // The voice's end event is moved to the UI thread with BeginInvoke before VorlesenFertig
        // changes state.
        vorleser.Fertig += () => BeginInvoke(VorlesenFertig);

        if (mitMikro)
        {
            zuhoerer = new Zuhoerer();
            // Recognition progress arrives as one flag per word and is moved to the UI thread
            // before it reaches the page.
            zuhoerer.Fortschritt += gelesen => BeginInvoke(() => WoerterErkannt(gelesen));

            // On each 150 ms tick the level is sent only while listening and while a recognizer
            // still exists.
            pegelTakt.Tick += (_, _) => { if (hoerSekunden >= 0 && zuhoerer is { } z) AnSeite(new { pegel = z.Pegel }); };
        }

        // Placed where the math card and pad would otherwise be, filling the lower part of the
        // taller window.
        browser = new WebView2
        {
            Location = new Point(28, 140),
            Size = new Size(724, 540),
            DefaultBackgroundColor = Stil.Hintergrund
        };
        Controls.Add(browser);
        // Setup waits for the form's Load event, and the async lambda lets loading continue while
        // WebView2 starts.
        Load += async (_, _) => await BrowserStarten();
    }

    /// <summary>
    /// Prepares WebView2, turns off developer tools, context menus, zoom and status bar, wires page
    /// messages and navigation filters, then loads the page from a string. Tasks only begin once
    /// the page posts "bereit". Without the WebView2 runtime a label replaces the browser.
    /// </summary>
    private async Task BrowserStarten()
    {
        try
        {
            // Must finish before CoreWebView2 is touched, because the settings and events below
            // need the initialized core.
            await Browser.Einrichten(browser);
            var einstellungen = browser.CoreWebView2.Settings;
            einstellungen.AreDevToolsEnabled = false;
            einstellungen.AreDefaultContextMenusEnabled = false;
            einstellungen.IsZoomControlEnabled = false;
            einstellungen.IsStatusBarEnabled = false;

            // Every page message is a JSON string whose "a" field names the action: bereit, los,
            // vorlesen, antwort with index i, mikro or fertig. Messages to the page go through
            // AnSeite. There, the keys zeige, warte, ergebnis, rueck, art, hilfe, woerter, mikro,
            // pegel, stimme and einleitung each trigger one page function.
            browser.CoreWebView2.WebMessageReceived += (_, e) => SeitenNachricht(e.TryGetWebMessageAsString());
            browser.CoreWebView2.NewWindowRequested += (_, e) => e.Handled = true;    // kein Pop-Up-Fenster
            // The "http" prefix test also covers https, because it compares the start of the
            // address without regard to case.
            browser.CoreWebView2.NavigationStarting += (_, e) =>
            {
                // kein Wegnavigieren ins Netz oder zu Dateien
                if (e.Uri.StartsWith("http", StringComparison.OrdinalIgnoreCase) ||
                    e.Uri.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
                    e.Cancel = true;
            };

            // On zeige the page rebuilds the card. Read-aloud text is split at spaces into
            // numbered word spans so woerter can turn them green and underline the first unread
            // one; other text is escaped and "___" becomes a highlighted gap. Options, clicked or
            // picked with keys 1 to n, post at most one answer per task and only after warte
            // milliseconds. Four short options use two columns; any option over 22 characters uses
            // one.
            browser.CoreWebView2.NavigateToString(Design.Mit(
                """
                <!doctype html><html lang=de><head><meta charset=utf-8><style>
                *{box-sizing:border-box}
                html,body{margin:0;height:100%;font-family:Figtree,'Segoe UI',sans-serif;background:#F2F7F9;color:#15191E;user-select:none;overflow:hidden}
                #seite{height:100%;display:flex;flex-direction:column;gap:12px;position:relative}
                /* Einleitung beim Start von „Lesen“: liegt über allem, bis „Los geht's!“ getippt wird */
                #einleitung{display:none;position:absolute;inset:0;z-index:5;background:#fff;border-radius:22px;padding:26px 34px;flex-direction:column;gap:14px;overflow:auto}
                #einleitung.an{display:flex}
                #einleitung h2{margin:0;font-size:28px;color:#0E6377}
                #einleitung .punkt{display:flex;gap:14px;align-items:flex-start;font-size:20px;line-height:1.45}
                #einleitung .punkt span:first-child{font-size:30px;line-height:1.1;flex:none}
                #einleitung button{align-self:center;margin-top:auto;background:#0E6377;color:#fff}
                #karte{position:relative;background:#fff;border-radius:22px;padding:18px 68px;flex:1;display:flex;flex-direction:column;justify-content:center;min-height:0;overflow:auto}
                #kopf{display:flex;align-items:center;gap:12px;margin-bottom:6px}
                #bild{font-size:64px;line-height:1}
                #bild.klein{font-size:38px}
                #bild svg{display:block}
                #titel{font-size:22px;font-weight:700}
                #text{font-size:19px;line-height:1.5}
                #text.lang{font-size:17px;line-height:1.45}
                #text.wort{font-size:54px;font-weight:700;text-align:center;color:#0E6377;letter-spacing:1px}
                #text.satz{font-size:30px;font-weight:600;text-align:center;line-height:1.4}
                #text .w{padding:0 2px;border-radius:8px;transition:background .25s,color .25s}
                #text .w.ok{background:#E2F3E3;color:#2E7D32}
                #text .w.dran{box-shadow:inset 0 -4px 0 #F2B84B} /* dieses Wort ist als Nächstes dran */
                #frage{font-size:20px;font-weight:700;margin-top:12px;color:#0E6377}
                .mitte{text-align:center}
                #vorlesen{position:absolute;top:12px;right:12px;width:52px;height:52px;border-radius:50%;border:0;background:#DCECF0;font-size:26px;cursor:pointer}
                #vorlesen:hover{background:#c9e2e8}
                #optionen{display:grid;gap:10px}
                .opt{min-height:58px;border:2px solid #E1E4E8;border-radius:18px;background:#fff;font:600 19px Figtree,'Segoe UI';color:#15191E;cursor:pointer;padding:8px 14px;text-align:left;display:flex;align-items:center;gap:12px}
                .opt .nr{flex:none;width:30px;height:30px;border-radius:50%;background:#DCECF0;color:#0E6377;font-size:15px;display:flex;align-items:center;justify-content:center}
                .opt.bild{justify-content:center;font-size:52px;min-height:92px}
                .opt.bild .nr{display:none}
                .opt.bild svg{display:block}
                .opt.kompakt{min-height:46px;font-size:17px;padding:6px 12px}
                .opt:hover{border-color:#0E6377}
                .opt.richtig{background:#E2F3E3;border-color:#2E7D32}
                .opt.falsch{background:#FFEFD9;border-color:#A35200}
                .opt:disabled{cursor:default}
                /* Kurze Lesezeit: Antworten erst danach antippbar (gegen Raten) */
                #optionen .opt{transition:opacity .35s}
                #optionen.wartet .opt{opacity:.4;cursor:default}
                #mikro{display:none;gap:12px;justify-content:center;align-items:center;flex-wrap:wrap}
                #pegel{width:220px;height:14px;border-radius:7px;background:#E1E4E8;overflow:hidden;display:none}
                #pegel div{height:100%;width:0;background:linear-gradient(90deg,#43A047,#FFC83D 70%,#E53935);transition:width .12s}
                #pegel.an{display:block}
                #pegelname{font-size:13px;color:#525B66;width:100%;text-align:center;display:none}
                #pegelname.an{display:block}
                .gross{border:0;border-radius:18px;font:700 20px Figtree,'Segoe UI';padding:16px 26px;cursor:pointer}
                #los{background:#2E7D32;color:#fff}
                #los.hoert{background:#C62828;animation:puls 1.2s infinite}
                #fertig{background:#DCECF0;color:#0E6377;display:none}
                @keyframes puls{
                  0%{box-shadow:0 0 0 0 rgba(198,40,40,.5)}
                  100%{box-shadow:0 0 0 18px rgba(198,40,40,0)}
                }
                #rueck{min-height:50px;border-radius:18px;display:flex;align-items:center;justify-content:center;font-size:20px;font-weight:700;padding:6px 14px;text-align:center}
                #rueck.gut{background:#E2F3E3;color:#2E7D32}
                #rueck.fast{background:#FFEFD9;color:#A35200}
                #rueck.info{background:#DCECF0;color:#0E6377}
                #rueck{flex-direction:column}
                #rueck .hilfe{font-size:15px;font-weight:500;font-style:italic;opacity:.85;margin-top:2px}
                </style></head><body><div id=seite>
                  <div id=karte>
                    <button id=vorlesen title="Vorlesen" onclick="post({a:'vorlesen'})">🔊</button>
                    <div id=kopf><div id=bild></div><div id=titel></div></div>
                    <div id=text></div>
                    <div id=frage></div>
                  </div>
                  <div id=optionen></div>
                  <div id=mikro>
                    <button id=los class=gross onclick="post({a:'mikro'})">🎤 Ich lese vor</button>
                    <button id=fertig class=gross onclick="post({a:'fertig'})">Fertig</button>
                    <div id=pegel><div></div></div>
                    <div id=pegelname>So laut höre ich dich</div>
                  </div>
                  <div id=rueck></div>
                  <div id=einleitung></div>
                </div>
                <script>
                const $=id=>document.getElementById(id);
                let gesperrt=false, sprechenErlaubt=true, bereitAb=0;
                function post(o){window.chrome.webview.postMessage(JSON.stringify(o))}
                function esc(t){return (t||'').replace(/[&<>]/g,c=>({'&':'&amp;','<':'&lt;','>':'&gt;'}[c]))}
                function zeige(a, warte){
                  gesperrt=false;
                  bereitAb=Date.now()+(warte||0);
                  // Svg = selbst gezeichnetes Bild (z. B. Uhr) – kommt aus unserem eigenen Programm, nie von außen
                  if(a.Svg){ $('bild').innerHTML=a.Svg; $('bild').className=''; } else { $('bild').textContent=a.Bild||''; $('bild').className=a.Text&&a.Bild?'klein':''; }
                  $('titel').textContent=a.Titel||'';
                  $('kopf').style.display=a.Bild||a.Titel||a.Svg?'flex':'none';
                  $('kopf').style.justifyContent=a.Text&&!a.Svg?'flex-start':'center';
                  const t=a.Text||'', laut=a.Art==='laut';
                  const einzeln=!laut&&t&&!t.includes(' ');
                  const kurz=einzeln||laut||t.length<70;
                  $('text').className=einzeln?'wort':kurz?'satz':t.length>220?'lang':'';
                  $('text').innerHTML=laut?t.split(' ').map((w,i)=>`<span class="w${i?'':' dran'}" id=w${i}>${esc(w)}</span>`).join(' ')
                                          :esc(t).replace('___','<b style="color:#0E6377">_____</b>');
                  $('frage').textContent=a.Frage; $('frage').className=!t||kurz?'mitte':'';
                  const o=$('optionen'); o.innerHTML='';
                  o.style.gridTemplateColumns=a.OptionenSindBilder?'repeat('+a.Optionen.length+',1fr)':
                     a.Optionen.some(x=>x.length>22)?'1fr':'repeat('+(a.Optionen.length===4?2:Math.min(a.Optionen.length,3))+',1fr)';
                  a.Optionen.forEach((x,i)=>{
                    const b=document.createElement('button');
                    b.className='opt'+(a.OptionenSindBilder?' bild':'')+(t.length>220?' kompakt':'');
                    b.innerHTML=`<span class=nr>${i+1}</span><span>${x.startsWith('<svg')?x:esc(x)}</span>`;
                    b.onclick=()=>{ if(!gesperrt&&Date.now()>=bereitAb){ gesperrt=true; post({a:'antwort',i}); } };
                    o.appendChild(b);
                  });
                  o.style.display=laut?'none':'grid';
                  o.classList.toggle('wartet', (warte||0)>0);
                  clearTimeout(window.warteTakt); if(warte>0) window.warteTakt=setTimeout(()=>o.classList.remove('wartet'), warte);
                  $('mikro').style.display=laut?'flex':'none';
                  mikroZustand('bereit');
                  sprechenErlaubt=!laut;
                  $('vorlesen').style.display=window.mitStimme&&sprechenErlaubt?'block':'none';
                  rueck('', '');
                }
                function ergebnis(gewaehlt, richtig){
                  const b=[...document.querySelectorAll('.opt')];
                  b.forEach(x=>x.disabled=true);
                  b[richtig].classList.add('richtig');
                  if(gewaehlt!==richtig) b[gewaehlt].classList.add('falsch');
                }
                function rueck(text, art, hilfe, rtl){
                  $('rueck').textContent=text; $('rueck').className=art;
                  if(hilfe){ const z=document.createElement('div'); z.className='hilfe'; z.dir=rtl?'rtl':'ltr'; z.textContent=hilfe; $('rueck').appendChild(z); }
                }
                function pegel(p){ $('pegel').firstChild.style.width=p+'%'; }
                function woerter(liste){ const n=liste.indexOf(false); liste.forEach((ok,i)=>{ const w=$('w'+i); if(w){ w.classList.toggle('ok',ok); w.classList.toggle('dran',i===n); } }); }
                function mikroZustand(z){
                  const los=$('los');
                  // Das Mikrofon startet von selbst – der Knopf zeigt nur, was gerade passiert (bereit = Ersatz zum Antippen)
                  los.disabled=z!=='bereit';
                  los.className='gross'+(z==='hoert'?' hoert':'');
                  los.textContent={hoert:'🎤 Ich höre zu – lies laut vor!',gleich:'🎤 Gleich geht’s los …',nochmal:'🎤 Gleich noch einmal …',pause:'🔊 Hör gut zu …',aus:'🎤 Fertig'}[z]||'🎤 Ich lese vor';
                  $('fertig').style.display=z==='hoert'?'block':'none';
                  $('pegel').classList.toggle('an',z==='hoert'); $('pegelname').classList.toggle('an',z==='hoert');
                  if(z!=='hoert') pegel(0);
                  if(z==='nochmal'){ sprechenErlaubt=true; $('vorlesen').style.display=window.mitStimme?'block':'none'; }
                }
                document.addEventListener('keydown',e=>{
                  const n=parseInt(e.key);
                  const b=[...document.querySelectorAll('.opt')];
                  if(n>=1&&n<=b.length&&!gesperrt&&Date.now()>=bereitAb&&$('optionen').style.display!=='none'){ gesperrt=true; post({a:'antwort',i:n-1}); }
                });
                window.chrome.webview.addEventListener('message',e=>{
                  const m=e.data;
                  if(m.zeige) zeige(m.zeige, m.warte);
                  if(m.ergebnis) ergebnis(m.ergebnis[0], m.ergebnis[1]);
                  if(m.rueck!==undefined) rueck(m.rueck, m.art||'', m.hilfe, m.hilfeRtl);
                  if(m.woerter) woerter(m.woerter);
                  if(m.mikro) mikroZustand(m.mikro);
                  if(m.pegel!==undefined) pegel(m.pegel);
                  if(m.stimme!==undefined){ window.mitStimme=m.stimme; }
                  if(m.einleitung) einleitung(m.einleitung);
                });
                post({a:'bereit'});
                function einleitung(e){
                  const d=$('einleitung');
                  d.innerHTML='<h2>'+esc(e.titel)+'</h2>'+e.punkte.map(p=>'<div class=punkt><span>'+esc(p.bild)+'</span><span>'+esc(p.text)+'</span></div>').join('')
                    +'<button class=gross>'+esc(e.knopf)+'</button>';
                  d.querySelector('button').onclick=()=>{ d.classList.remove('an'); post({a:'los'}); };
                  d.classList.add('an');
                }
                </script></body></html>
                """));
        }
        catch (WebView2RuntimeNotFoundException)
        {
            Controls.Remove(browser);
            Controls.Add(new Label
            {
                Text = "Zum Lesen wird „Microsoft Edge WebView2“ benötigt.\nBitte deine Eltern, es von microsoft.com zu installieren.",
                Font = Stil.Schrift(14), Location = new Point(28, 160), Size = new Size(724, 120),
                TextAlign = ContentAlignment.MiddleCenter
            });
        }
    }

    /// <summary>
    /// Does nothing until the browser core exists. The message is serialized to JSON; when it
    /// carries non-empty rueck text, a helper-language line for that text and its art is added as
    /// hilfe and hilfeRtl before posting. The page shows that line smaller, right-to-left when
    /// asked.
    /// </summary>
    private void AnSeite(object nachricht)
    {
        if (browser?.CoreWebView2 == null) return;
        // The round trip through JsonNode lets fields be added to an anonymous object. Property
        // names stay as declared, so zeige = leseAufgabe arrives with names such as Text, Frage
        // and Optionen, which the page script reads.
        var obj = JsonNode.Parse(JsonSerializer.Serialize(nachricht))!.AsObject();
        var rueckmeldung = obj["rueck"]?.GetValue<string>();
        if (rueckmeldung is { Length: > 0 } && Hilfssprache.Text(stand.Hilfssprache,
                Hilfssprache.SchluesselFuer(rueckmeldung, obj["art"]?.GetValue<string>())) is (var hilfe, var rtl))
        { obj["hilfe"] = hilfe; obj["hilfeRtl"] = rtl; }
        browser.CoreWebView2.PostWebMessageAsJson(obj.ToJsonString());
    }

    /// <summary>
    /// Dispatches on the "a" field; unknown actions are ignored. Any page message counts as
    /// activity, including the automatic "bereit".
    /// </summary>
    private void SeitenNachricht(string json)
    {
        using var d = JsonDocument.Parse(json);
        var nachricht = d.RootElement;
        letzteEingabe = DateTime.UtcNow;
        switch (nachricht.GetProperty("a").GetString())
        {
            // "bereit" comes once the page script has run. The page first learns whether a voice
            // exists, then shows either the introduction (only for "lesen") or the first task.
            case "bereit":
                AnSeite(new { stimme = vorleser?.Verfuegbar ?? false });
                if (fach == "lesen") EinleitungZeigen();
                else NeueLeseAufgabe();
                break;
            case "los":                        // Einleitung weggeklickt
                einleitungOffen = false;
                vorleser?.Stoppen();            // weg mit der Ansage, wenn das Kind weiterklickt
                NeueLeseAufgabe();
                break;
            case "vorlesen":
                // For read-aloud tasks with a microphone, listening pauses while the voice speaks.
                // nachVorlesenHoeren makes VorlesenFertig restart it after the voice ends, even if
                // listening had not begun yet.
                if (leseAufgabe.Art == "laut" && zuhoerer != null)
                {
                    // solange die Stimme vorliest, nicht zuhören – sonst nimmt das Mikrofon sie mit auf
                    if (hoerSekunden >= 0)
                    {
                        hoerSekunden = -1;
                        pegelTakt.Stop(); zuhoerer.Stoppen();
                    }
                    nachVorlesenHoeren = true;
                    AnSeite(new { mikro = "pause", rueck = "Hör gut zu – danach bist du dran!", art = "info" });
                }
                // While this is set, ZuhoerenStarten only remembers to listen later instead of
                // starting.
                stimmeSpricht = true;
                vorleser?.Sprechen(leseAufgabe.Vorlesen, leseAufgabe.Sprache);
                break;
            case "antwort":
                // i is the zero-based index of the option button.
                LeseAntwort(nachricht.GetProperty("i").GetInt32());
                break;
            case "mikro":
                // The page enables this button only in its "bereit" state, as a manual start when
                // the automatic one has not run.
                ZuhoerenStarten();
                break;
            case "fertig":                     // großer Knopf: das Kind ist mit dem Vorlesen fertig
                // The big button ends the attempt early; the usual evaluation follows.
                ZuhoerenAuswerten();
                break;
        }
    }

    // ===================================================================
    //  Einleitung beim Start von „Lesen“
    // ===================================================================

    private void EinleitungZeigen()
    {
        // No active time is counted until the page posts "los". The microphone point is listed
        // only when a recognizer exists, matching whether read-aloud tasks can appear.
        einleitungOffen = true;
        var punkte = new List<(string, string)>
        {
            ("🧩", "Du bekommst verschiedene Aufgaben: Wörter und Bilder, Lückensätze, „Welcher Satz stimmt?“ und kleine Geschichten mit Fragen.")
        };
        if (zuhoerer != null)
            punkte.Add(("🎤", "Bei „Lies laut vor“ liest du einen Satz ins Mikrofon. Jedes Wort, das du richtig liest, wird grün – eins nach dem anderen."));
        punkte.AddRange([
            ("🔊", "Wenn ich dir etwas vorlese, lies mit den Augen mit! So lernst du am besten."),
            ("⭐", "Lies jede Frage in Ruhe – raten bringt nichts.")
        ]);
        // The tuples are turned into objects with bild and text, the names the page script reads
        // for each point.
        AnSeite(new
        {
            einleitung = new
            {
                titel = "So geht Lesen",
                punkte = punkte.Select(p => new { bild = p.Item1, text = p.Item2 }),
                knopf = "Los geht's!"
            }
        });
        // Ansage der Einleitung
        vorleser?.Sprechen("So geht Lesen" + string.Concat(punkte.Select(p => " | " + p.Item2)));
    }

    // ===================================================================
    //  Lesen: Aufgaben, Antworten, Auswertung
    // ===================================================================

    private void NeueLeseAufgabe()
    {
        // ist das Mikrofon ausgefallen, kein „Lies laut vor“ mehr
        do leseAufgabe = lesen.Naechste();
        while (leseAufgabe.Art == "laut" && zuhoerer == null);
        // The loop above redraws as long as it gets a read-aloud task while zuhoerer is null.
        // After that, per-task state is reset.
        lautVersuch = 0;
        wartet = false;
        nachVorlesenHoeren = false;
        // Sent again for every task, because whether the voice can speak depends on the task's
        // language.
        AnSeite(new { stimme = vorleser?.Kann(leseAufgabe.Sprache) ?? false });

        // Kurze Lesezeit: wer gleich losklickt, hat nicht verstanden, worum es geht.
        // 1500–4000 ms, je nach Länge
        var laenge = (leseAufgabe.Text?.Length ?? 0) + leseAufgabe.Frage.Length
                    + leseAufgabe.Optionen.Sum(o => o.StartsWith("<svg") ? 4 : o.Length);
        // Only "wahl" tasks get a reading lock: 1500 ms plus 10 ms per character of text, question
        // and options (each svg option counts as 4), kept between 1500 and 4000. For example, 120
        // characters give 2700 ms, and 250 or more give 4000.
        lesezeitMs = leseAufgabe.Art == "wahl" ? Math.Clamp(1500 + laenge * 10, 1500, 4000) : 0;
        aufgabeGezeigt = DateTime.UtcNow;
        AnSeite(new { zeige = leseAufgabe, warte = lesezeitMs });
        // laut vorlesen: das Mikrofon startet kurz danach von selbst
        if (leseAufgabe.Art == "laut" && zuhoerer != null)
        {
            // Any speech still running is stopped. The page shows the get-ready state, and
            // listening starts by itself 1.2 seconds later if the same task is still shown.
            vorleser?.Stoppen();
            AnSeite(new { mikro = "gleich", rueck = "Lies den Satz gleich laut vor!", art = "info" });
            Spaeter(1200, ZuhoerenStarten);
        }
    }

    // führt die Aktion verzögert aus – aber nur, wenn noch dieselbe Aufgabe gezeigt wird
    private void Spaeter(int ms, Action aktion)
    {
        // Captures the task shown now. The Forms timer fires on the UI thread, disposes itself on
        // the first tick, and skips the action if the session ended, the window is disposed or
        // another task has appeared.
        var gezeigt = leseAufgabe;
        var takt = new System.Windows.Forms.Timer { Interval = ms };
        takt.Tick += (_, _) =>
        {
            takt.Dispose();
            if (!abgeschlossen && !IsDisposed && ReferenceEquals(gezeigt, leseAufgabe)) aktion();
        };
        takt.Start();
    }

    // ===================================================================
    //  „Lies laut vor“ – Hören und Mitlesen, Wort für Wort
    // ===================================================================

    private void VorlesenFertig()
    {
        // Runs after every finished utterance, including the introduction. It restarts listening
        // only when a read-aloud request set nachVorlesenHoeren, and then after 500 ms.
        stimmeSpricht = false;
        if (!nachVorlesenHoeren) return;
        nachVorlesenHoeren = false;
        Spaeter(500, ZuhoerenStarten);
    }

    private void LeseAntwort(int gewaehlt)
    {
        // Blocks a second answer during the pause. The page also locks its buttons after one pick.
        if (wartet || abgeschlossen) return;
        vorleser?.Stoppen();
        var stimmt = gewaehlt == leseAufgabe.Richtig;
        // Measures the time spent after the reading lock. With a 2700 ms lock, an answer 3500 ms
        // after showing leaves 800 ms, which is under SchnellMs and counts as fast.
        var schnell = (DateTime.UtcNow - aufgabeGezeigt).TotalMilliseconds - lesezeitMs < SchnellMs;
        // Only answers that are both fast and wrong count as guessing. A fast correct answer
        // resets the streak like any slow one.
        if (!stimmt && schnell) { geraten++; schnellFalschFolge++; }
        else schnellFalschFolge = 0;
        lesen.Rueckmeldung(stimmt);
        Werten(stimmt, leseAufgabe.Kategorie);
        AnSeite(new { ergebnis = new[] { gewaehlt, leseAufgabe.Richtig } });

        // On the third fast wrong answer in a row, counting pauses for 20 seconds, the streak
        // resets and the next task follows after the longer 4200 ms pause.
        if (schnellFalschFolge >= 3)
        {
            schnellFalschFolge = 0;
            zaehlPauseBis = DateTime.UtcNow.AddSeconds(RatenPauseSekunden);
            AnSeite(new { rueck = "Langsam! 🙂 Lies die Frage in Ruhe – geraten zählt nicht. Die Lernzeit wartet kurz.", art = "fast" });
            Weiter(false, NeueLeseAufgabe, true, true);
            return;
        }
        // gibt es eine Erklärung, bleibt sie länger stehen
        var erklaerung = leseAufgabe.Erklaerung;
        // Both branches build anonymous objects with the same property names and types, so they
        // share one type and the conditional compiles.
        AnSeite(stimmt
            ? new { rueck = erklaerung == null ? Lob[zufall.Next(Lob.Length)] : "Richtig! " + erklaerung, art = "gut" }
            : new { rueck = erklaerung == null ? "Fast! Die grüne Antwort ist richtig." : "Nicht ganz. " + erklaerung, art = "fast" });
        if (stimmt) SternFliegen(browser);
        // With an explanation the pause is longer: 2600 ms when right and 4200 ms when wrong,
        // instead of 1300 and 2600.
        Weiter(stimmt, NeueLeseAufgabe, true, erklaerung != null);
    }

    /// <summary>
    /// The star starts at the center of the source control but at most 160 pixels below its top.
    /// For the 540-pixel browser that means 160 instead of 270. It flies to the star counter and
    /// then the success sound plays.
    /// </summary>
    private void SternFliegen(Control quelle)
    {
        var start = quelle.PointToScreen(new Point(quelle.Width / 2, Math.Min(quelle.Height / 2, 160)));
        var ziel = sterneZahl.PointToScreen(new Point(sterneZahl.Width / 2, sterneZahl.Height / 2));
        Effekte.SternFlug(start, ziel);
        Klang.Richtig();
    }

    private void ZuhoerenStarten()
    {
        // Skipped without a recognizer, during the answer pause, while already listening, or for
        // tasks that are not read-aloud. This makes the automatic, delayed and manual starts
        // harmless when they overlap.
        if (zuhoerer == null || wartet || hoerSekunden >= 0 || leseAufgabe.Art != "laut") return;
        // solange die Stimme vorliest, erst danach zuhören
        if (stimmeSpricht) { nachVorlesenHoeren = true; return; }
        // The second argument is true from the second attempt on. Any exception turns the
        // microphone off for the session and moves to a new task without counting this one or
        // checking for the end.
        try { zuhoerer.Starten(leseAufgabe.Text, lautVersuch > 0); }
        catch
        {
            AnSeite(new { rueck = "Das Mikrofon funktioniert gerade nicht – wir machen mit anderen Aufgaben weiter.", art = "info" });
            zuhoerer = null;
            Weiter(true, NeueLeseAufgabe, false);
            return;
        }
        // From here ZuhoerenTakt counts seconds, the level timer runs, and the end check in
        // Sekunde is held back.
        hoerSekunden = 0;
        pegelTakt.Start();
        AnSeite(new { mikro = "hoert", rueck = "Lies jetzt laut vor!", art = "info" });
    }

    private void WoerterErkannt(bool[] gelesen)
    {
        // Results arriving after evaluation are dropped. Once every word is recognized, the
        // attempt is evaluated at once.
        if (hoerSekunden < 0) return;
        letzteEingabe = DateTime.UtcNow;
        AnSeite(new { woerter = gelesen });
        if (gelesen.All(g => g)) ZuhoerenAuswerten();
    }

    private void ZuhoerenTakt()
    {
        if (hoerSekunden < 0 || zuhoerer == null) return;
        // The count starts at 0 in ZuhoerenStarten, so the hint below fires once, on the eighth
        // second of listening.
        hoerSekunden++;

        // kommt gar nichts an, lieber freundlich um lautes Wiederholen bitten als „zu still“ bestrafen
        if (hoerSekunden == 8 && !zuhoerer.HatGesprochen && zuhoerer.LautstaerkeMax < 35)
            AnSeite(new { rueck = "Ich höre dich noch nicht – lies ruhig etwas lauter!", art = "info" });

        // drei Sekunden Ruhe nach dem letzten Wort – dann ist das Kind fertig
        if (zuhoerer.HatGesprochen && (DateTime.UtcNow - zuhoerer.LetzteStimme).TotalSeconds >= 3)
            ZuhoerenAuswerten();
    }

    private void ZuhoerenAuswerten()
    {
        // The guard makes evaluation run once per listening phase, even though the Fertig button,
        // full recognition and the silence rule can each call it.
        if (hoerSekunden < 0 || zuhoerer == null) return;
        hoerSekunden = -1;
        pegelTakt.Stop();
        // The share is read before Stoppen, while the recognizer still holds this attempt's
        // result.
        var anteil = zuhoerer.Anteil;
        zuhoerer.Stoppen();

        // At least 60 percent counts as a correct answer; for example, 6 of 10 words pass.
        if (anteil >= LautMindestAnteil)
        {
            lesen.Rueckmeldung(true);
            Werten(true, leseAufgabe.Kategorie);
            // All words turn green, whichever were heard, using the same word split the recognizer
            // uses.
            AnSeite(new { woerter = Enumerable.Repeat(true, Zuhoerer.Woerter(leseAufgabe.Text).Length),
                mikro = "aus", rueck = "Super vorgelesen!", art = "gut" });
            SternFliegen(browser);
            Weiter(true, NeueLeseAufgabe);
            return;
        }

        // bis zu drei Versuche
        if (++lautVersuch < 3)
        {
            // The first two failed attempts retry after 2.5 seconds. The hint depends on whether
            // any word was heard and whether a voice is available.
            AnSeite(new { mikro = "nochmal", rueck = anteil > 0
                ? "Fast! Lies ab dem unterstrichenen Wort weiter – die grünen hab ich schon."
                : (vorleser?.Verfuegbar ?? false) ? "Noch einmal! Du kannst es dir auch erst mit 🔊 anhören."
                : "Noch einmal – lies den Satz laut und deutlich!", art = "fast" });
            Spaeter(2500, ZuhoerenStarten);
            return;
        }
        // After the third failure the category gains a mistake, but no task is counted, so Quote
        // is unchanged. Because zaehlt is false, Weiter skips the end check.
        fehler[leseAufgabe.Kategorie] = fehler.GetValueOrDefault(leseAufgabe.Kategorie) + 1;
        AnSeite(new { mikro = "aus", rueck = "Das üben wir ein andermal. Weiter geht's!", art = "info" });
        Weiter(true, NeueLeseAufgabe, false, false);
    }

    // ===================================================================
    //  Gemeinsame Steuerung
    // ===================================================================

    // wie viele richtige Antworten noch fehlen, bis die Hälfte richtig ist
    private int NochRichtigNoetig() => Math.Max(aufgaben == 0 ? 1 : 0, aufgaben - 2 * richtig);

    /// <summary>
    /// The single place where answered and correct tasks are counted; a wrong answer also adds to
    /// its category. The display is refreshed straight away.
    /// </summary>
    private void Werten(bool stimmt, string kategorie)
    {
        aufgaben++;
        if (stimmt) richtig++;
        else fehler[kategorie] = fehler.GetValueOrDefault(kategorie) + 1;
        Anzeigen();
    }

    /// <summary>
    /// Sets wartet and calls the next step after a pause. Pauses are 2600 ms (right) or 4200 ms
    /// (wrong) with an explanation; otherwise 1300 ms for a correct browser answer, 900 ms for
    /// correct math, and 2600 ms when wrong. With zaehlt true the session may end instead.
    /// </summary>
    private void Weiter(bool stimmt, Action naechste, bool zaehlt = true, bool lesezeit = false)
    {
        wartet = true;
        var pause = lesezeit ? (stimmt ? 2600 : 4200) : stimmt ? (IstLesen ? 1300 : 900) : 2600;
        var p = new System.Windows.Forms.Timer { Interval = pause };
        p.Tick += (_, _) =>
        {
            p.Dispose();
            // After the end nothing happens. When PruefenObFertig closes the session, no next task
            // is shown.
            if (!abgeschlossen && (!zaehlt || !PruefenObFertig())) naechste();
        };
        p.Start();
    }

    // ===================================================================
    //  Zeit und Fertig
    // ===================================================================

    private void Sekunde()
    { var eben = TimeSpan.FromSeconds(IstLesen ? 150 : 60); if (ContainsFocus && DateTime.UtcNow - letzteEingabe < eben && DateTime.UtcNow >= zaehlPauseBis && einleitungOffen is false) aktiveSekunden++;

      // Active-time rule above: a second counts only when the window has focus, the last input is
      // under 150 s old for browser subjects or 60 s for math, no guessing pause runs and the
      // introduction is closed.
      ZuhoerenTakt();
      // The end check runs only between tasks, never in the answer pause or while listening, so a
      // session never ends in the middle of reading aloud.
      Anzeigen(); if (!wartet && hoerSekunden < 0) PruefenObFertig(); }
    /// <summary>
    /// For example, with dauer 10 the session needs 600 active seconds, at least 10 tasks and Quote
    /// 50 or more. If time is up but the rate is lower, the session goes on until enough correct
    /// answers arrive.
    /// </summary>
    private bool PruefenObFertig()           // Zeit um, genug Aufgaben, die Hälfte richtig
    { if (abgeschlossen || aktiveSekunden < ZielSekunden) return false;
      if (aufgaben < dauer || Quote < MindestQuote) return false;
      Abschliessen(); return true;
    }

    /// <summary>
    /// Rebuilds the star count, rate and progress from the counters. It runs every second and after
    /// every counted task.
    /// </summary>
    private void Anzeigen()
    {
      sterneZahl.Text = richtig.ToString();
      var gut = Quote >= MindestQuote;
      quoteText.Text = aufgaben == 0 ? "" : $"{Quote} % richtig";
      quoteText.ForeColor = gut ? Color.FromArgb(46, 125, 50) : Color.FromArgb(163, 82, 0);
      quoteText.BackColor = aufgaben == 0 ? Stil.Hintergrund : gut ? Color.FromArgb(226, 243, 227) : Color.FromArgb(255, 239, 217);
      var bisher = Math.Min(aktiveSekunden, ZielSekunden);
      // The fill width scales with active seconds: a 724-pixel track at 150 of 600 seconds gives
      // 181 pixels. Math.Max(1, …) prevents a division by zero when the target is zero.
      fortschrittFuellung.Width = Math.Max(20, fortschrittSpur.Width * bisher / Math.Max(1, ZielSekunden));
      fortschrittFuellung.Invalidate();
      // Remaining minutes are rounded up, so 61 seconds left shows as 2 minutes.
      var minuten = (ZielSekunden - bisher + 60 - 1) / 60;
      var lohn = stand.LohnFuer(dauer);
      var teilLohn = TeilLohn();
      // With no reward, a note appears only when stand.Aktiv is true and stand.Pflicht is false.
      // Otherwise the reward is named, with "für morgen" added when stand.FuerMorgen says so for
      // the expected finish time, plus the part TeilLohn already secures.
      var nachher = lohn <= 0
          ? (stand.Aktiv && !stand.Pflicht ? " – heute nur zum Üben, deine Spielzeit fürs Lernen hast du schon" : "")
          : $" – dann gibt's {lohn} Minuten Spielzeit{(stand.FuerMorgen(DateTime.Now.AddSeconds(ZielSekunden - bisher)) ? " für morgen" : "")}" +
            (teilLohn > 0 ? $" (schon sicher: {teilLohn})" : "");
      // Once time is reached, the text names the missing correct answers. NochRichtigNoetig
      // returns tasks minus twice the correct ones, and 1 before any task. For example, 10 tasks
      // with 4 right need 2 more, giving 6 of 12.
      fortschrittText.Text = bisher >= ZielSekunden
          ? (NochRichtigNoetig() is var noetig && noetig <= 0 ? "Geschafft!" : $"Zeit geschafft! Noch {noetig} {(noetig == 1 ? "richtige Antwort" : "richtige Antworten")}, dann hast du die Hälfte richtig.")
          : $"Noch {minuten} {(minuten == 1 ? "Minute" : "Minuten")}{nachher}";
    }

    // angefangene Lernzeit: wird beim Schließen gutgeschrieben, wenn mindestens fünf Minuten
    // aktiv gelernt und die Hälfte richtig beantwortet wurde
    private int TeilMinuten => aktiveSekunden >= 300 && aufgaben != 0 && Quote >= MindestQuote
        ? Math.Min(dauer, (aktiveSekunden + 5) / 60) : 0;
    /// <summary>
    /// TeilMinuten adds 5 seconds before dividing by 60, so 415 active seconds give 7 minutes and
    /// 414 give 6, never more than dauer. The reward comes from stand.LohnFuer for those minutes.
    /// </summary>
    private int TeilLohn() => TeilMinuten == 0 ? 0 : stand.LohnFuer(TeilMinuten);

    /// <summary>
    /// An early close reports through the same callback only when partial credit exists. A close
    /// after Abschliessen reports nothing, because abgeschlossen is already set.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        if (!abgeschlossen && TeilMinuten > 0)
        {
            abgeschlossen = true;
            sekundentakt.Stop();
            fertig(new LernErgebnis(fach, aktiveSekunden, aufgaben, richtig, new Dictionary<string, int>(fehler), dauer, geraten));
        }
        base.OnFormClosing(e);
    }

    /// <summary>
    /// Sets abgeschlossen first, so pending Weiter and Spaeter actions and later closing stop
    /// reacting. It then stops timers, listening and voice, reports the result, and covers the
    /// window with the finish panel.
    /// </summary>
    private void Abschliessen()
    {
        abgeschlossen = true;
        sekundentakt.Stop();
        pegelTakt.Stop();
        zuhoerer?.Stoppen();
        vorleser?.Stoppen();
        fertig(new LernErgebnis(fach, aktiveSekunden, aufgaben, richtig, new Dictionary<string, int>(fehler), dauer, geraten));

        Effekte.Feier(); Klang.Feier();
        // Stars and praise follow the rate: 90 percent and up earns three, 70 and up two, anything
        // lower one.
        var sterne = Quote >= 90 ? 3 : Quote >= 70 ? 2 : 1;
        var lob = Quote >= 90 ? "Wahnsinn" : Quote >= 70 ? "Super gemacht" : "Geschafft";

        var sternFeld = new Panel { Location = new Point(240, 60), Size = new Size(300, 100), BackColor = Stil.Hintergrund };
        sternFeld.Paint += (_, e) =>
        {
            // The middle star is drawn larger (46 versus 38). Stars beyond the earned count use
            // the pale color.
            for (var i = 0; i < 3; i++)
                Stil.SternZeichnen(e.Graphics, new PointF(60 + i * 90, 50), i == 1 ? 46 : 38,
                    i < sterne ? Stil.Sonne : Stil.PetrolHell);
        };
        var jubel = new Label
        {
            Text = lob + ", " + name + "!", Font = Stil.Schrift(30, true), ForeColor = Stil.Petrol,
            TextAlign = ContentAlignment.MiddleCenter, Location = new Point(28, 180), Size = new Size(724, 60)
        };
        // The closing line has three cases: no reward (ready to play when Pflicht is set,
        // otherwise just practice), a reward for tomorrow per stand.FuerMorgen, or a reward added
        // now.
        var zusammen = new Label
        {
            Text = $"{Quote} % richtig – {richtig} von {aufgaben} Aufgaben!\n" +
                   (stand.LohnFuer(dauer) <= 0 ? stand.Pflicht ? "Jetzt kannst du loslegen!" : "Super geübt!"
                    : stand.FuerMorgen(DateTime.Now)
                        ? $"Heute ist bald Schluss – deine {stand.LohnFuer(dauer)} Minuten Spielzeit bekommst du morgen."
                        : $"Du bekommst gleich {stand.LohnFuer(dauer)} Minuten Spielzeit dazu."),
            Font = Stil.Schrift(16), TextAlign = ContentAlignment.MiddleCenter,
            Location = new Point(28, 250), Size = new Size(724, 80)
        };
        var fertigKnopf = new RundKnopf
        {
            Text = "Fertig", Font = Stil.Schrift(16, true), Location = new Point(290, 360), Size = new Size(200, 64)
        };
        // Closing here goes through OnFormClosing, which reports nothing again because
        // abgeschlossen is already set.
        fertigKnopf.Click += (_, _) => Close();

        if (browser != null) browser.Visible = false;
        fertigFlaeche.Controls.AddRange([sternFeld, jubel, zusammen, fertigKnopf]);
        fertigFlaeche.Visible = true;
        fertigFlaeche.BringToFront();
        AcceptButton = fertigKnopf;
    }

    /// <summary>
    /// Releases the two timers, the recognizer and the voice. The base Form disposes the child
    /// controls, including the browser.
    /// </summary>
    protected override void Dispose(bool entsorgen)
    {
        if (entsorgen)
        {
            sekundentakt.Dispose();
            pegelTakt.Dispose();
            zuhoerer?.Dispose();
            vorleser?.Dispose();
        }
        base.Dispose(entsorgen);
    }
}
