/*
 * A Windows Forms window that hosts a WebView2 and renders a child's learning hub from HTML
 * strings built in C#. The header holds a play-time clock, and there are tiles for learning,
 * tasks, wishes, stories and a world. State from the service arrives through Aktualisieren,
 * ErinnerungenAktualisieren and WeltAktualisieren, and each call ends in Zeichnen. Zeichnen
 * rebuilds the whole markup with Inhalt: it navigates once to the full page from Seite, then sends
 * only the changed inner HTML as a web message. The page script posts JSON actions back, and
 * Nachricht checks each one against the current tasks, wishes and stories before forwarding a
 * Meldung through the senden callback. Nothing is drawn until Starten has set bereit, and web
 * messages are sent only after the first NavigationCompleted has set geladen.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Bildschirmzeit.Gemeinsam;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Bildschirmzeit.Begleiter;

/// <summary>
/// Ein Fenster für Lernen, Aufgaben und Sterne einlösen: Die Kinder-Startseite läuft in
/// einer WebView2 (wie den Sperrbildschirm), und von dort aus werden die Lernseiten, die
/// Aufgaben und die Wunschliste angezeigt – Zurück kommt man per Klick. Gezeigt wird, was der
/// Dienst hier meldet: Lernstand, Aufgaben und Wünsche. Was das Kind tut (lernen, Aufgabe
/// melden, Foto mitschicken, Wunsch einlösen), schickt das Fenster an den Dienst.
/// </summary>
internal sealed class LerncenterFenster : Form
{
    /// <summary>
    /// Name passed in by the caller. It is shown only when the world profile carries no name, and
    /// it is always the seed for ChallengeKatalog.Heute, both when the challenge list is rendered
    /// and when a posted challenge index is resolved. The two lookups therefore agree as long as
    /// the calendar day has not changed in between.
    /// </summary>
    private readonly string name;
    /// <summary>
    /// Every request to the service goes out through this callback. The window does not await an
    /// answer; results come back later through Aktualisieren or WeltAktualisieren.
    /// </summary>
    private readonly Action<Meldung> senden;
    /// <summary>
    /// Receives the id posted by the page's dauerStart unchanged, in the form "subject:minutes",
    /// for example "mathe:30".
    /// </summary>
    private readonly Action<string> lernenStarten;
    /// <summary>
    /// Invoked when the page posts the "welt" action from the world tile.
    /// </summary>
    private readonly Action weltOeffnen;
    /// <summary>
    /// Fills the whole client area. It is removed from Controls again when the WebView2 runtime is
    /// missing.
    /// </summary>
    private readonly WebView2 browser = new() { Dock = DockStyle.Fill };
    /// <summary>
    /// Stays null until the first Aktualisieren call. Every view reads it with null checks and
    /// treats null as learning switched off and not allowed.
    /// </summary>
    private LernStand? lernen;
    /// <summary>
    /// Replaced wholesale on each update, never edited in place. It holds parent tasks and also
    /// challenge entries, which carry Challenge == true and are matched to the catalog by title.
    /// </summary>
    private List<AufgabeInfo> aufgaben = [];
    private List<ErinnerungInfo> erinnerungen = [];
    /// <summary>
    /// restText is the display text for the clock, and restSekunden is the remaining seconds the
    /// page counts down. When the seconds are null, the page shows restText, or "Kein Limit" if
    /// that is empty as well.
    /// </summary>
    private string restText = "";
    private int? restSekunden;
    /// <summary>
    /// Stays null until the service sends a world state. Inhalt and Seite substitute an empty
    /// WeltStand so they need no null checks.
    /// </summary>
    private WeltStand? welt;
    /// <summary>
    /// Error text shown as a red box in the wishes view. WeltAktualisieren decides when it is
    /// replaced or cleared.
    /// </summary>
    private string? weltFehler;
    /// <summary>
    /// Set when a wish redemption is sent and cleared by the next WeltAktualisieren. That next
    /// update uses it to decide whether to celebrate and whether to take over its error text.
    /// </summary>
    private bool wunschAngefragt;
    /// <summary>
    /// bereit becomes true once Starten has configured the WebView2, and Zeichnen does nothing
    /// before that. geladen becomes true on the first NavigationCompleted, and only then can web
    /// messages reach the page's listener.
    /// </summary>
    private bool bereit, geladen;
    /// <summary>
    /// The last markup sent or scheduled. null means the page has never been navigated, and ""
    /// marks a change that arrived before the page finished loading and still has to be delivered.
    /// </summary>
    private string? letzterInhalt;
    /// <summary>
    /// View name written into the page script by Seite as the initial view, so it only takes effect
    /// when the full page is built.
    /// </summary>
    private string startAnsicht;
    /// <summary>
    /// Seite reads Stimme.Verfuegbar to hide the speaker buttons when no voice exists, so this
    /// instance is created with the first full page build, not only on the first read-aloud
    /// request. OnFormClosed disposes it if it exists.
    /// </summary>
    private Vorleser? vorleser;

    // Erst wenn vorgelesen werden soll, den deutschen Sprecher suchen.
    private Vorleser Stimme => vorleser ??= new();

    /// <summary>
    /// The constructor only stores its inputs and lays out the form. All WebView2 work waits for
    /// the Load event, because CoreWebView2 only exists after Browser.Einrichten has been awaited
    /// in Starten.
    /// </summary>
    public LerncenterFenster(string name, Action<Meldung> senden, Action<string> lernenStarten,
        Action weltOeffnen, string? ansicht = null)
    {
        // The three callbacks are the window's only way out to the rest of the program. Actions
        // from the page become calls on them.
        this.name = name;
        this.senden = senden;
        this.lernenStarten = lernenStarten;
        this.weltOeffnen = weltOeffnen;
        // Unknown or null view names fall back to "start". For example, "welt" is not in
        // Ansichten, so the page opens on the start view. The null-forgiving operator is sound
        // because Contains has just matched a non-null entry.
        startAnsicht = Ansichten.Contains(ansicht) ? ansicht! : "start";
        Text = "Lernbereich";
        StartPosition = FormStartPosition.CenterScreen;
        // Default client size 1000×760 with a minimum of 760×600. The page's CSS switches to its
        // compact header below 880 px width.
        ClientSize = new Size(1000, 760);
        MinimumSize = new Size(760, 600);
        BackColor = Stil.Hintergrund;
        browser.DefaultBackgroundColor = Stil.Hintergrund;
        Controls.Add(browser);
        // Starten runs asynchronously once the form loads. Until it reaches bereit = true, every
        // Zeichnen call returns without effect.
        Load += async (_, _) => await Starten();
    }

    /// <summary>Dieselben Schutzeinstellungen wie bei der Sperrseite: Der Computer soll hier zum
    /// Lernen da sein, nicht für frei gewählte Seiten. Auch alle Links werden geschluckt.</summary>
    private async Task Starten()
    {
        // Only a missing WebView2 runtime is handled here. Any other failure during setup is not
        // caught in this method.
        try
        {
            // CoreWebView2 is read only after this await. Before it completes the property has no
            // usable core.
            await Browser.Einrichten(browser);
            var c = browser.CoreWebView2;
            // These settings lock the browser down: no developer tools, no default context menu,
            // no zoom, no status bar and no built-in browser shortcut keys such as reload or find.
            c.Settings.AreDevToolsEnabled = false;
            c.Settings.AreDefaultContextMenusEnabled = false;
            c.Settings.IsZoomControlEnabled = false;
            c.Settings.IsStatusBarEnabled = false;
            c.Settings.AreBrowserAcceleratorKeysEnabled = false;
            // The page posts JSON.stringify output, so the message arrives as a plain string and
            // Nachricht parses it.
            c.WebMessageReceived += (_, e) => Nachricht(e.TryGetWebMessageAsString());
            // Marking the request handled without supplying a new window means links or scripts
            // that try to open a window get nothing.
            c.NewWindowRequested += (_, e) => e.Handled = true;
            // Cancels every navigation to a URI starting with "http" (which also covers "https")
            // or "file:". The page loaded with NavigateToString therefore stays in place, and
            // links cannot lead away from it.
            c.NavigationStarting += (_, e) =>
            {
                if (e.Uri.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                    || e.Uri.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
                    e.Cancel = true;
            };
            // Only the camera permission is granted, which the photo dialog needs for
            // getUserMedia. Every other kind, such as microphone or location, is denied.
            c.PermissionRequested += (_, e) =>
                e.State = e.PermissionKind == CoreWebView2PermissionKind.Camera
                    ? CoreWebView2PermissionState.Allow
                    : CoreWebView2PermissionState.Deny;
            // After the page has loaded, the clock data is sent and Zeichnen runs again. If an
            // update arrived during loading, letzterInhalt was set to "" and this call now posts
            // the newest content. If nothing changed, the equality check stops it.
            c.NavigationCompleted += (_, _) => { geladen = true; RestzeitSenden(); Zeichnen(); };
            // Setting bereit before the first Zeichnen is what lets that call pass its guard.
            // Because letzterInhalt is still null at that point, the call builds and navigates the
            // full page.
            bereit = true;
            Zeichnen();
            // Asks the service for the world state straight away. The wishes, stars and world tile
            // fill in once WeltAktualisieren answers.
            senden(new Meldung(MeldungsArt.WeltLaden));
        }
        catch (WebView2RuntimeNotFoundException)
        {
            // With no runtime, bereit stays false, so Zeichnen never touches the browser. geladen
            // also stays false, so RestzeitSenden and Zeigen never post messages. The window shows
            // only the explanatory label.
            OhneWebView = true;
            Controls.Remove(browser);
            Controls.Add(new Label
            {
                Text = "Für den Lernbereich wird „Microsoft Edge WebView2“ benötigt.",
                Font = Stil.Schrift(14f), Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter,
            });
        }
    }

    /// <summary>
    /// Tells callers whether the window fell back to the label because the WebView2 runtime is
    /// missing. It is only set in Starten.
    /// </summary>
    public bool OhneWebView { get; private set; }

    /// <summary>
    /// A marker file under the local application data folder. Only its existence is checked; the
    /// date written into it is never read back.
    /// </summary>
    private static string TourDatei => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Bildschirmzeit", "tour-lerncenter.txt");

    /// <summary>Ist die kurze Startseiten-Erklärung schon einmal gelaufen?</summary>
    private static bool TourGesehen => File.Exists(TourDatei);

    /// <summary>Neuer Lernstand, neue Aufgaben und neue Zeitmeldung vom Dienst.</summary>
    public void Aktualisieren(LernStand? neuLernen, List<AufgabeInfo> neuAufgaben, string neuRest, int? neuSekunden)
    {
        // Replaces all four values before redrawing, so Inhalt sees one consistent state. Zeichnen
        // runs before RestzeitSenden, so the clock update lands after any content swap; the swap
        // replaces the clock element, and its fresh copy then receives the new values.
        lernen = neuLernen; aufgaben = neuAufgaben; restText = neuRest; restSekunden = neuSekunden;
        Zeichnen();
        RestzeitSenden();
    }

    public void ErinnerungenAktualisieren(List<ErinnerungInfo> neu)
    {
        // Reminders change only the start view's appointment strip. No clock message is needed
        // here.
        erinnerungen = neu;
        Zeichnen();
    }

    /// <summary>
    /// Three cases decide how the error text is handled. With a pending wish, the error text is
    /// always taken over, null included. Without a pending wish, a new state replaces it. A call
    /// with no state and no pending wish leaves the previous error in place; for example, (null,
    /// "offline") with no pending wish changes nothing. The pending flag is always cleared.
    /// </summary>
    public void WeltAktualisieren(WeltStand? neu, string? fehlertext)
    {
        // The celebration appears only for the answer to a redemption this window sent, and only
        // when a state came back without an error.
        if (wunschAngefragt && neu is not null && fehlertext is null)
        { Effekte.Feier("Wunsch eingelöst! 🎉", "Deine Eltern bekommen Bescheid."); Klang.Feier(); }
        if (wunschAngefragt || neu is not null) weltFehler = fehlertext;
        wunschAngefragt = false;
        // A new state that comes without a profile inherits the previous one, so the avatar and
        // name in the header do not disappear between updates.
        if (neu is not null) { neu.Profil ??= welt?.Profil; welt = neu; }  // Name/Farbe bleiben, wenn der Dienst ohne Profil schickt
        Zeichnen();
    }

    /// <summary>
    /// Brings the window forward and optionally switches the page view. Unknown names only activate
    /// the window.
    /// </summary>
    public void Zeigen(string? ansicht)
    {
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();
        if (ansicht is null || !Ansichten.Contains(ansicht)) return;
        // Once loaded, the page's message listener receives {zeige} and calls its zeigen function.
        // For "anfrage", which has no section, that opens the more-time dialog and keeps the
        // current view.
        if (geladen) browser.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(new { zeige = ansicht }));
        else startAnsicht = ansicht;
    }

    /// <summary>
    /// Turns display text into text for the speech output. For example, "+30 Min. Spielzeit · ★ 2"
    /// becomes "plus 30 Minuten Spielzeit, 2 Sterne".
    /// </summary>
    private static string Sprechbar(string text)
    {
        // Runs before the general "Min." replacement so that the plus sign is spoken as "plus"
        // instead of being left standing.
        text = Regex.Replace(text, @"\+(\d+) Min\.", "plus $1 Minuten");
        text = Regex.Replace(text, @"★ ?(\d+)", "$1 Sterne");
        text = text.Replace("Min.", "Minuten").Replace(" · ", ", ").Replace(" – ", ", ").Replace(" = ", " bringt ");
        // Removes symbols, including the lone surrogate halves that make up emoji outside the
        // basic plane, plus variation selectors and zero-width joiners, so the voice does not try
        // to name them.
        text = Regex.Replace(text, @"[\p{So}\p{Cs}\uFE0F\u200D]", "").Replace(" & ", " und ");
        // Drops a period that follows another end mark. Ansage strings append "." to texts that
        // already end in "!", so "Du kannst etwas einlösen!." becomes "Du kannst etwas einlösen!".
        text = Regex.Replace(text, @"([!?.])\.", "$1");
        // Collapses the gaps left by removed emoji and trims the ends.
        return Regex.Replace(text, @"\s+", " ").Trim();
    }

    /// <summary>Die verbleibende Spielzeit an die Startseite – sie zählt dort mit.</summary>
    private void RestzeitSenden()
    {
        // The page sets its seconds counter from sekunden, resets its local elapsed counter to 0
        // and stores the text and the pflicht flag. While the page is unfocused, it subtracts up
        // to 20 locally counted seconds; for example, 125 seconds shows "2:05" and, after 5 s in
        // the background, "2:00". With pflicht true, the clock shows "Erst lernen" instead of the
        // time.
        if (geladen) browser.CoreWebView2.PostWebMessageAsJson(
            JsonSerializer.Serialize(new { rest = restText, sekunden = restSekunden, pflicht = lernen?.Pflicht == true }));
    }

    /// <summary>Nachricht der Startseite: nur die erlaubten Aktionen.</summary>
    private void Nachricht(string json)
    {
        // The JsonDocument is disposed when the method ends. Parse throws on malformed text, and
        // GetProperty below throws when "aktion" is missing; neither exception is caught here.
        using var doc = JsonDocument.Parse(json);
        var w = doc.RootElement;
        // Reads an optional string field and returns "" when the field is missing or is not a
        // string, so callers only need to check the text.
        string feld(string name) => w.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.String
            ? e.GetString() ?? "" : "";
        // The page's post() always sends id as a string, "" when no argument is given. A
        // non-string id would make GetString throw.
        var id = w.TryGetProperty("id", out var idE) ? idE.GetString() ?? "" : "";
        // Unknown actions are ignored. Cases with a when clause also ignore ids that do not match
        // the current tasks, wishes or stories, so a stale page cannot report an item the window
        // no longer knows.
        switch (w.GetProperty("aktion").GetString())
        {
            case "lernen":
                // Das Fach mitsamt der gewünschten Dauer: "mathe:30" → Lernrunde 30 Minuten.
                lernenStarten(id);
                break;
            // The id must match any entry in aufgaben, challenge entries included, by comparing
            // the id's string form.
            case "erledigt" when aufgaben.Any(a => a.Id.ToString() == id):
                senden(new Meldung(MeldungsArt.AufgabeErledigt, Nachricht: id));
                break;
            case "foto" when aufgaben.Any(a => a.Id.ToString() == id):
                var bild = feld("bild");  // Foto als JPEG/Base64 (im Browser auf 900 Pixel verkleinert)
                // The length limit counts Base64 characters. The page strips the data-URL prefix
                // before sending, and strings of 100 characters or fewer, or 3,000,000 or more,
                // are dropped silently.
                if (bild.Length > 100 && bild.Length < 3_000_000)
                    senden(new Meldung(MeldungsArt.AufgabeErledigt, Nachricht: id, Foto: bild));
                break;
            case "challenge":
                // The list is rebuilt from the same name and today's date that Inhalt used. The
                // posted number is a position in that list, so it is range-checked before
                // indexing.
                var challenges = ChallengeKatalog.Heute(name, DateOnly.FromDateTime(DateTime.Now));
                // A non-numeric id, a negative index or one past the end fails this check, and
                // nothing is sent.
                if (int.TryParse(id, out var challengeNr) && challengeNr >= 0 && challengeNr < challenges.Length)
                    senden(new Meldung(MeldungsArt.ChallengeMelden, Nachricht: challenges[challengeNr].Titel));
                break;
            // The wish must be in the current world state. Without a state (null), the comparison
            // is not true and the click is ignored.
            case "wunsch" when welt?.Wuensche.Any(x => x.Id.ToString() == id) == true:
                // The flag is set before sending so that WeltAktualisieren can tell that the next
                // world state answers this redemption.
                wunschAngefragt = true;
                senden(new Meldung(MeldungsArt.WunschEinloesen, Nachricht: id));
                break;
            // Only 15, 30 or 60 minutes are accepted, which matches the three buttons in the
            // request dialog. Any other number or text drops the request.
            case "anfrage" when int.TryParse(id, out var minuten) && minuten is 15 or 30 or 60:
                // Eine Bitte um mehr Zeit an die Eltern, der Grund höchstens 200 Zeichen lang.
                var grund = feld("text").Trim();
                senden(new Meldung(MeldungsArt.Anfrage, 0, 0, minuten,
                    grund.Length > 200 ? grund[..200] : grund));
                break;
            // Allowed only if the series still has at least one locked chapter. A "1" in the alle
            // field asks for the whole rest of the series, which the wishes view offers only when
            // more than one chapter is left.
            case "geschichte" when welt?.Geschichten.Any(g => g.Reihe == id && !g.Frei) == true:
                // "alle" → alle übrigen Kapitel auf einmal
                senden(new Meldung(MeldungsArt.GeschichteFreischalten, 0, 0, 0, id, null, null,
                    feld("alle") == "1" ? "alle" : null));
                break;
            case "welt":
                // Opening the world is left entirely to the callback. Nothing is sent to the
                // service from here.
                weltOeffnen();
                break;
            case "wuenscheLaden":
                // The page sends this each time the wishes view is shown, so that view refreshes
                // its stars and wishes from the service.
                senden(new Meldung(MeldungsArt.WeltLaden));
                break;
            case "heldSpeichern":
                // The id carries the page's hero choice as "held:hero:skin", and the color travels
                // in the extra farbe field.
                senden(new Meldung(MeldungsArt.HeldWaehlen, 0, 0, 0, id, null, null, feld("farbe")));
                break;
            case "schliessen":
                // Close raises OnFormClosed, which disposes the speech output.
                Close();
                break;
            case "vorlesen":
                // Hauptseite, Tour und Spielzeit lesen sich vor: 🔊 tippen, dann spricht der PC
                Stimme.Sprechen(id.Length > 500 ? id[..500] : id, null);
                break;
            case "tourStart":  // einmal gesehen → die Tour kommt beim nächsten Mal nicht mehr von selbst
                // Writing the marker stops the automatic tour next time. An IOException is
                // swallowed, so a failed write only means the tour may start on its own again;
                // other exception types are not caught.
                try { SichereDatei.Schreiben(TourDatei, DateTime.Now.ToString("yyyy-MM-dd")); } catch (IOException) { }
                break;
        }
    }

    /// <summary>
    /// vorleser is null if the page never needed it, hence the null-conditional call.
    /// </summary>
    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        vorleser?.Dispose();
        base.OnFormClosed(e);
    }

    /// <summary>Kachel der neuen Startseite.</summary>
    internal static string Kachel(string art, string klick, string bild, string titel, string unter, string ansage,
        string? zahl = null, int? fortschritt = null)
        => $"""
        <button class='kachel {art}' onclick="{klick}">
          {Ohr(ansage, true)}
          <span class=kbild>{bild}{(zahl != null ? "<i class=zahl>" + zahl + "</i>" : "")}</span>
          <span class=ktitel>{titel}</span>
          <span class=kunter>{Html(unter)}</span>
          {(fortschritt is { } f ? $"<span class=kbalken><i style='width:{f}%'></i></span>" : "")}
        </button>
        """;

    /// <summary>Vorlesen-Knopf 🔊: Klick löst die Kachel darunter nicht aus, der PC liest den Text.</summary>
    private static string Ohr(string text, bool ecke = false)
        => $"<span class='ohr{(ecke ? " ecke" : "")}' role=button tabindex=0 title='Vorlesen' aria-label='Vorlesen' "
         + $"data-t='{Html(Sprechbar(text))}' onclick='vorlesen(event,this)' "
         + """onkeydown="if(event.key==='Enter')vorlesen(event,this)">🔊</span>""";

    /// <summary>
    /// WebUtility.HtmlEncode also encodes the apostrophe. That matters because many attributes
    /// here, such as data-t and data-titel, are quoted with single quotes.
    /// </summary>
    private static string Html(string text) => WebUtility.HtmlEncode(text);

    /// <summary>Größeres Symbol passend zur Aufgabe, wenn sich ein Begriff im Titel findet.</summary>
    private static string AufgabenBild(string titel)
    {
        // The title is lowercased and searched for each keyword in array order; the first hit
        // wins. For "Zimmer aufräumen, Bett machen", "zimmer" comes before "bett" and gives 🧸. The
        // match is by substring, so "Badminton" contains "bad" and gets 🛁. Without a hit the
        // result is ✅.
        var t = titel.ToLowerInvariant();
        return (from e in new[]
            {
                ("spül", "🍽️"), ("geschirr", "🍽️"), ("zimmer", "🧸"), ("aufräum", "🧸"), ("hund", "🐕"), ("katze", "🐈"),
                ("müll", "🗑️"), ("abfall", "🗑️"), ("staub", "🧹"), ("saug", "🧹"), ("fege", "🧹"), ("fenster", "🧽"),
                ("putz", "🧽"), ("tisch", "🍴"), ("bett", "🛏️"), ("hausaufgabe", "📚"), ("lern", "📚"), ("pflanz", "🌱"),
                ("blume", "🌷"), ("gieß", "🌱"), ("wäsche", "👕"), ("einkauf", "🛒"), ("koch", "🍳"), ("back", "🧁"),
                ("auto", "🚗"), ("rasen", "🌿"), ("garten", "🌻"), ("zähne", "🪥"), ("bad", "🛁"), ("schuh", "👟"),
            }
            where t.Contains(e.Item1) select e.Item2).FirstOrDefault() ?? "✅";
    }

    /// <summary>Baut die Inhalte und schickt sie in die Startseite – nur was sich geändert hat.</summary>
    private void Zeichnen()
    {
        // Before Starten has finished there is no CoreWebView2 to talk to, so nothing is built.
        if (!bereit) return;
        // The whole markup is rebuilt on every call and compared as one string. Parts that depend
        // on the clock, such as greyed-out appointments and the challenges of the day, only
        // refresh when some update triggers a redraw.
        var inhalt = Inhalt();
        // Identical content is not sent again. This is what makes the extra Zeichnen calls, for
        // example after NavigationCompleted, harmless.
        if (inhalt == letzterInhalt) return;
        var erstes = letzterInhalt is null;
        letzterInhalt = inhalt;
        // The first time through, the full document from Seite passes through Design.Mit and is
        // navigated to, with the content already inside it.
        if (erstes) browser.CoreWebView2.NavigateToString(Design.Mit(Seite(inhalt)));
        else if (geladen) browser.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(new { inhalt }));
        else letzterInhalt = "";       // noch nicht auf der Seite: wird beim ersten Laden nachgereicht
    }

    /// <summary>„+30 Min. Spielzeit · ★ 2" – der Lohn einer Aufgabe oder Challenge auf einen Blick.</summary>
    private static string Lohn(int minuten, int sterne)
    {
        // Lohn(30, 2) gives "+30 Min. · ★ 2", Lohn(0, 3) gives "★ 3", and Lohn(0, 0) gives "".
        // Callers test for "" to leave the reward badge out.
        var teile = new List<string>();
        if (minuten > 0) teile.Add($"+{minuten} Min.");
        if (sterne > 0) teile.Add($"★ {sterne}");
        return string.Join(" · ", teile);
    }

    /// <summary>
    /// Calls the page's zeigen function, which switches sections on the client without asking the
    /// host.
    /// </summary>
    private static string Zurueck() => "<button class=zurueck onclick=\"zeigen('start')\">← Zurück</button>";

    /// <summary>
    /// Builds the header and the start, lernen, aufgaben and wuensche sections. None of them is
    /// marked visible here; the page script adds the 'an' class to the section that matches its
    /// current view.
    /// </summary>
    private string Inhalt()
    {
        // Substituting an empty state keeps every read below free of null checks. It also means
        // stars, wishes and stories show as empty until the service answers.
        var welt = this.welt ?? new WeltStand();
        // Full version or not: this gates the level and star chips, the tasks, wishes and world
        // tiles, and the challenges.
        var darfLernen = lernen?.Vollversion == true;
        var name = welt.Profil?.Name ?? this.name;
        var aktiv = lernen?.Aktiv == true;
        // Parent tasks only. Challenge entries are shown in their own grid, matched to the catalog
        // by title.
        var aufgabenListe = aufgaben.Where(a => !a.Challenge).ToList();
        // Uses this.name rather than the profile name, so that Nachricht, which also uses
        // this.name, resolves posted indices against the same list.
        var challenges = darfLernen && lernen?.Challenges == true
            ? ChallengeKatalog.Heute(this.name, DateOnly.FromDateTime(DateTime.Now))
            : Array.Empty<ChallengeKatalog.Challenge>();

        var stufe = Heldenleiste.Stufe(welt.Verdient);
        // The level bar shows the remainder of Verdient modulo 100, with negative values clamped
        // to 0. For example, Verdient 245 fills the bar to 45%.
        var prozent = Math.Max(0, welt.Verdient) % 100;
        // The clock card's speaker gets an empty text. Its data-t is then empty, and the page's
        // vorlesen falls back to reading the live clock and its caption.
        var kopf = $"""
        <header class=kopf>
          {Heldenleiste.Avatar(name, welt.Profil?.Avatar, welt.Profil?.Farbe, welt.Profil?.Profilbild, 72, true)}
          <div class=hallo>
            <h1>Hallo, {Html(name)}!</h1>
            <div class=chips>
              {(darfLernen
                  ? $"<span class=chip title='Stufe'>🏅 Stufe {stufe} · {Heldenleiste.TitelFuer(stufe)}"
                    + $"<i class=stufenbalken><i style='width:{prozent}%'></i></i></span>"
                    + $"<span class='chip stern'>★ {welt.Sterne}</span>"
                  : "")}
              {(lernen?.LernSerie > 0 ? $"<span class=chip title='Tage in Folge gelernt'>🔥 {lernen.LernSerie}</span>" : "")}
            </div>
          </div>
          <div id=zeitkarte class=zeit>
            <div class=zeitbild>⏱️</div>
            <div><b id=uhr>…</b><span id=rest>Spielzeit heute</span></div>
            {Ohr("")}
          </div>
          <button class=mehr onclick="anfrageAuf()" title="Mehr Zeit anfragen">🙋<span>Mehr Zeit</span></button>
        </header>
        """;
        // The banner appears only when learning is required first. The same flag also switches the
        // page clock to "Erst lernen" via RestzeitSenden.
        var pflicht = lernen?.Pflicht == true
            ? $"<div class=banner>📚 Erst lernen, dann spielen!{Ohr("Heute heißt es: erst lernen, dann spielen. Tippe auf Lernen!")}</div>"
            : "";
        var termine = "";
        // The reminder strip is built only when reminders exist, so an empty list leaves no gap on
        // the start view.
        if (erinnerungen.Count > 0)
        {
            // An appointment counts as past once at least 30 minutes, or its pause length if that
            // is longer, have gone by since the start that Beginn returns for now. With a
            // 10-minute pause it greys out after 30 minutes; with a 45-minute pause, after 45.
            var jetzt = DateTime.Now;
            termine = $"""
            <div class=termine>{string.Concat(erinnerungen.Select(e =>
            {
                var vorbei = jetzt >= e.Beginn(jetzt).AddMinutes(Math.Max(30, e.PauseMinuten));
                var pause = e.PauseMinuten > 0 ? $" · 💤 {e.PauseMinuten} Min. Pause" : "";
                return $"<div class='termin{(vorbei ? " vorbei" : "")}'><b>{Html(e.Uhrzeit)}</b>"
                     + $"<span>{Html(e.Titel)}{pause}</span>{Ohr($"Um {e.Uhrzeit} Uhr: {e.Titel}."
                     + (e.PauseMinuten > 0 ? $" Der PC macht dann {e.PauseMinuten} Minuten Pause." : ""))}</div>";
            }))}</div>
            """;
        }

        // Subtitle of the learning tile. When inactive it reads "Gerade aus". Otherwise it reads
        // "Genug für heute" when enough was done, or the largest play-time reward over all offered
        // durations while the cap is not reached, or a stars hint once the cap is reached. Dauern
        // must hold at least one duration, since Max over an empty sequence throws.
        var lernUnter = aktiv
            ? lernen!.GenugFuerHeute ? "Genug für heute"
              : !lernen.DeckelErreicht ? (lernen.Dauern.Max(lernen.LohnFuer) is > 0 and var mehr
                  ? $"bis +{mehr} Min. Spielzeit" : "Üben macht schlau")
              : "★ Sterne sammeln"
            : "Gerade aus";
        // Open items are parent tasks without a status or with a rejected one, plus unreported
        // challenges capped at ChallengesUebrig. For example, with one new task, one awaiting
        // check, three challenges of which one is reported and ChallengesUebrig = 1, the total is
        // 1 + min(1, 2) = 2. The null-forgiving operator holds because challenges can only be
        // non-empty when lernen exists.
        var aufgabenOffen = aufgabenListe.Count(a => a.Status is null or "abgelehnt")
            + (challenges.Length == 0 ? 0 : Math.Min(lernen!.ChallengesUebrig,
                challenges.Count(c => !aufgaben.Any(a => a.Challenge && a.Titel == c.Titel))));
        // One open item reads "wartet" and more read "warten". With nothing open, the text tells
        // apart "all reported" from a day without any tasks.
        var aufgabenUnter = aufgabenOffen > 0 ? $"{aufgabenOffen} {(aufgabenOffen == 1 ? "wartet" : "warten")} auf dich"
            : (aufgabenListe.Count > 0 || challenges.Length > 0 ? "Alles gemeldet ✓" : "Heute frei ☀️");
        var sterne = welt.Sterne;
        // The wishes tile invites redemption as soon as any single wish is affordable. Otherwise
        // it shows the star count, or a general hint when no wishes exist.
        var wunschUnter = welt.Wuensche.Any(x => x.Preis <= welt.Sterne) ? "Du kannst etwas einlösen!"
            : welt.Wuensche.Count > 0 ? $"★ {welt.Sterne} gesammelt" : "Sterne gegen Belohnungen";
        // Same maximum as in the tile subtitle, reused for the learning view's subtitle line. It
        // is 0 while learning is inactive.
        var maxMinuten = aktiv ? lernen!.Dauern.Max(lernen.LohnFuer) : 0;
        // Unknown or missing themes give null, and the tile then invites building a world without
        // a progress bar.
        var thema = WeltKatalog.Finden(welt.Thema);
        // Number of pieces built for the current theme; 0 when nothing has been recorded for it.
        var gebaut = thema is not null ? welt.Gebaut.GetValueOrDefault(thema.Id)?.Count ?? 0 : 0;
        var weltUnter = thema is not null ? $"{thema.Bild} {gebaut} von {thema.Teile.Length} gebaut"
            : "Baue deine eigene Welt";
        var kacheln = new StringBuilder();
        // The learning tile shows whenever learning is either active or allowed. When inactive,
        // its onclick is "", which the CSS renders dimmed and which does nothing on click, while
        // its speaker explains why.
        if (aktiv || darfLernen) kacheln.Append(Kachel("k-lernen", aktiv ? "zeigen('lernen')" : "", "📚", "Lernen", lernUnter,
            aktiv ? $"Lernen. {lernUnter}." : "Lernen ist gerade ausgeschaltet. Deine Eltern können es einschalten."));
        // Without the full version, only the learning tile can appear. The leer box below explains
        // the pause instead.
        if (darfLernen)
        {
            // The red count badge appears only when something is open.
            kacheln.Append(Kachel("k-aufgaben", "zeigen('aufgaben')", "✅", "Aufgaben", aufgabenUnter, $"Aufgaben. {aufgabenUnter}.",
                aufgabenOffen > 0 ? aufgabenOffen.ToString() : null));
            // A "!" badge marks the wishes tile when at least one wish is affordable, matching the
            // subtitle rule above.
            kacheln.Append(Kachel("k-wuensche", "zeigen('wuensche')", "🎁", "Sterne einlösen", wunschUnter,
                $"Sterne einlösen. Du hast {welt.Sterne} Sterne. {wunschUnter}.", welt.Wuensche.Any(x => x.Preis <= welt.Sterne) ? "!" : null));
            // The progress bar uses integer percent, for example 3 of 10 pieces gives 30. Without
            // a theme no bar is drawn.
            kacheln.Append(Kachel("k-welt", "post('welt')", "🌍", "Meine Welt", weltUnter,
                $"Meine Welt. {weltUnter}.", null, thema is null ? null : gebaut * 100 / thema.Teile.Length));
        }
        // This text stands in for the tiles hidden without the full version. Without the full
        // version, all stored stars stay displayed nowhere else on the start view.
        var leer = darfLernen ? "" : """
            <div class=leer>Aufgaben, Wünsche und deine Welt machen gerade Pause. Deine Sterne bleiben gespeichert.
            """ + Ohr("Aufgaben, Wünsche und deine Welt machen gerade Pause. Deine Sterne bleiben gespeichert.") + "</div>";
        // The overnight conversion hint is shown only when the service enables it. Yesterday's
        // result is appended only if it was positive.
        var offlineBonus = lernen?.OfflineBonus == true
            ? "🌙 Übrige Spielzeit wird heute Nacht zu Sternen."
              + (lernen.OfflineSterneGestern > 0 ? $" Gestern: ★ {lernen.OfflineSterneGestern}" : "")
            : "";
        // The spoken version appends the exchange rate, which the printed hint leaves out.
        var hinweis = offlineBonus == "" ? "" : $"<div class=hinweis>{Html(offlineBonus)}{Ohr(offlineBonus + " 5 Minuten sind ein Stern.")}</div>";
        // The start section includes the help button, which restarts the tour, and the done
        // button, which posts "schliessen" and closes the window through Nachricht.
        var start = $"""
        <section class='ansicht' data-ansicht=start>
          {pflicht}
          {termine}
          <div class=kacheln>{kacheln}</div>
          {leer}
          {hinweis}
          <div class=fuss>
            <button class=tourknopf onclick="tourStarten()">❓ Hilfe</button>
            <button class=fertigknopf onclick="post('schliessen')">Fertig ✓</button>
          </div>
        </section>
        """;
        // ---------- Untersichten: Lernen ----------
        var faecherHtml = new StringBuilder();
        // Subjects appear in FachReihenfolge order and only if the service lists them and Faecher
        // knows them. A subject unknown to Faecher is skipped rather than drawn without an icon.
        if (aktiv)
            foreach (var fach in FachReihenfolge.Where(f => lernen!.Faecher.Contains(f) && Faecher.ContainsKey(f)))
            {
                // Icon, title and short text come from the Faecher table. The subject key doubles
                // as a CSS class that picks the tile color.
                var (bild, titel, text) = Faecher[fach];
                // Clicking opens the duration dialog via dauerWahl. The chosen duration button
                // then posts "lernen" with "subject:minutes", which reaches lernenStarten.
                faecherHtml.Append($"""
                <button class='fach {fach}' onclick="dauerWahl('{fach}','{bild}','{titel}')">
                  {Ohr($"{titel}. {text}", true)}<span class=fbild>{bild}</span><span class=ftitel>{titel}</span><span class=ftext>{text}</span>
                </button>
                """);
            }
        // Same case split as the learning tile, with longer sentences. When maxMinuten is 0 the
        // text tells the child that today's reward is already earned.
        var lernenUnterzeile = aktiv
            ? lernen!.GenugFuerHeute ? "Für heute ist genug Bildschirm – morgen kannst du wieder lernen."
              : !lernen.DeckelErreicht ? (maxMinuten > 0
                  ? $"Such dir ein Fach aus – heute bis zu +{maxMinuten} Min. Spielzeit!"
                  : "Für heute alles verdient – üben macht trotzdem schlau!")
              : "★ Heute bringt Lernen Sterne für deine Welt."
            : "";
        // The streak chip says "Tag" for 1 and "Tage" otherwise, and adds a done mark when at
        // least one module was completed today.
        var lernenSeite = $"""
        <section class='ansicht' data-ansicht=lernen>
          <div class=titelzeile>{Zurueck()}<h2>📚 Lernen</h2>{(lernen?.LernSerie > 0
              ? $"<span class=serie>🔥 {lernen.LernSerie} {(lernen.LernSerie == 1 ? "Tag" : "Tage")} in Folge{(lernen.ModuleHeute > 0 ? " · heute geschafft ✓" : "")}</span>"
              : "")}</div>
          <p class=unterzeile>{Html(lernenUnterzeile)}{Ohr(lernenUnterzeile)}</p>
          <div class=faecher>{faecherHtml}</div>
        </section>
        """;

        // ---------- Untersichten: Aufgaben ----------
        var aufgabenHtml = new StringBuilder();
        foreach (var a in aufgabenListe)
        {
            // Empty when a task carries neither minutes nor stars. Both the badge and the spoken
            // reward sentence are then left out.
            var lohn = Lohn(a.BonusMinuten, a.Sterne);
            // Only the two known repetition values get a label; any other value shows none.
            var taktHtml = a.Wiederholung == "taeglich" ? "jeden Tag" : a.Wiederholung == "woechentlich" ? "diese Woche" : "";
            // Confirmed and pending tasks show a status pill. Everything else, including rejected
            // tasks, gets an action button again.
            var unterHtml = a.Status switch      // was heute mit ihr ist
            {
                "bestaetigt" => "<span class='status gut'>✓ Geschafft!</span>",
                "offen" => "<span class='status wartet'>⏳ Eltern schauen</span>",
                _ when a.FotoNoetig => $"<button class=aktion data-titel='{Html(a.Titel)}' onclick=\"fotoStart('{a.Id}',this.dataset.titel)\">📷 Foto machen</button>",
                _ => $"<button class=aktion onclick=\"post('erledigt','{a.Id}');gesendet(this)\">✓ Fertig!</button>",
            };
            // The spoken text joins title, description, reward and a status sentence. Sprechbar
            // later rewrites the reward, for example "+30 Min." becomes "plus 30 Minuten".
            var ansage = $"{a.Titel}. {(string.IsNullOrWhiteSpace(a.Beschreibung) ? "" : a.Beschreibung + ". ")}"
                       + (lohn != "" ? $"Dafür gibt es {lohn}. " : "")
                       + a.Status switch
                       {
                           "bestaetigt" => "Geschafft, super!",
                           "offen" => "Deine Eltern schauen es sich an.",
                           "abgelehnt" => "Versuch es nochmal.",
                           _ => a.FotoNoetig ? "Wenn du fertig bist, mach ein Foto." : "Wenn du fertig bist, drück auf Fertig.",
                       };
            // Confirmed tasks get the green background, and rejected ones show a "Nochmal
            // versuchen" badge next to their button.
            aufgabenHtml.Append($"""
            <div class='aufgabe{(a.Status == "bestaetigt" ? " fertig" : "")}'>
              <div class=abild>{AufgabenBild(a.Titel)}</div>
              <div class=ainfo>
                <b>{Html(a.Titel)}</b>
                {(string.IsNullOrWhiteSpace(a.Beschreibung) ? "" : "<span class=atext>" + Html(a.Beschreibung) + "</span>")}
                <span class=amarken>{(lohn != "" ? "<i class=lohn>" + lohn + "</i>" : "")}{(taktHtml != "" ? "<i>" + taktHtml + "</i>" : "")}{(a.Status == "abgelehnt"
                    ? "<i class=nochmal>Nochmal versuchen</i>" : "")}</span>
              </div>
              <div class=aaktion>{Ohr(ansage)}{unterHtml}</div>
            </div>
            """);
        }
        var challengeHtml = new StringBuilder();
        // The loop index is what the button posts. Nachricht resolves it against the same catalog
        // list, so the order must come from ChallengeKatalog.Heute on both sides.
        for (var i = 0; i < challenges.Length; i++)
        {
            var c = challenges[i];
            // A challenge counts as reported when an entry in aufgaben has Challenge set and the
            // same title.
            var aktuell = aufgaben.FirstOrDefault(a => a.Challenge && a.Titel == c.Titel);
            var unterHtml = aktuell?.Status switch
            {
                "bestaetigt" => "<span class='status gut'>✓ Geschafft!</span>",
                "offen" => "<span class='status wartet'>⏳ Eltern schauen</span>",
                _ when lernen!.ChallengesUebrig <= 0 => "<span class=status>Morgen gibt's neue!</span>",
                _ => $"<button class=aktion onclick=\"post('challenge','{i}');gesendet(this)\">Geschafft!</button>",
            };
            // Movement challenges keep the default yellow top border and all others get the purple
            // "kreativ" border. Confirmed ones turn green.
            challengeHtml.Append($"""
            <div class='challenge {(c.Bewegung ? "bewegung" : "kreativ")}{(aktuell?.Status == "bestaetigt" ? " fertig" : "")}'>
              {Ohr(c.Name + ". " + c.Text, true)}<div class=cbild>{c.Bild}</div><div class=cname>{Html(c.Name)}</div>
              <div class=ctext>{Html(c.Text)}</div><div class=caktion>{unterHtml}</div>
            </div>
            """);
        }
        // One reward applies to every challenge. It is empty without a learning state, and the
        // heading then omits the "je … · noch …× heute" note.
        var challengeLohn = lernen == null ? "" : Lohn(lernen.ChallengeMinuten, lernen.ChallengeSterne);
        // Each block is shown only when it has entries. The sunny empty state appears only when
        // both parent tasks and challenges are empty.
        var aufgabenSeite = $"""
        <section class='ansicht' data-ansicht=aufgaben>
          <div class=titelzeile>{Zurueck()}<h2>✅ Aufgaben</h2></div>
          {(aufgabenListe.Count > 0 ? $"<h3>🏠 Von deinen Eltern</h3><div class=aufgaben>{aufgabenHtml}</div>" : "")}
          {(challenges.Length == 0 ? "" : $"<h3>⚡ Challenges{(challengeLohn != "" ? $" <small>je {challengeLohn} · noch {lernen!.ChallengesUebrig}× heute</small>" : "")}</h3>"
                                           + $"<div class=challenges>{challengeHtml}</div>")}
          {(aufgabenListe.Count == 0 && challenges.Length == 0 ? "<div class='leer gross'>☀️<br>Heute gibt es keine Aufgaben." + Ohr("Heute gibt es keine Aufgaben. Genieß den Tag!") + "</div>" : "")}
        </section>
        """;

        // ---------- Untersichten: Wünsche ----------
        var wuenscheHtml = new StringBuilder();
        // Each wish card shows its price, a progress bar and, when affordable, a redeem button.
        foreach (var x in welt.Wuensche)
        {
            // Affordable means stars at least equal to the price. This matches the tile badge and
            // subtitle test.
            var reicht = welt.Sterne >= x.Preis;
            // The button only opens the confirmation dialog. Redemption is posted from that
            // dialog's confirm button.
            var teil = reicht
                ? $"<button class=aktion onclick=\"wunschFrage('{x.Id}')\">Einlösen</button>"
                : $"<span class=fehlt>Noch {x.Preis - welt.Sterne} ★</span>";
            // A price of 0 or less counts as full, which also avoids dividing by zero. Otherwise
            // the bar is stars × 100 / price, capped at 100; for example, 7 stars toward a price
            // of 20 gives 35%.
            var balken = x.Preis <= 0 ? 100 : Math.Min(100, welt.Sterne * 100 / x.Preis);  // bis der Wunsch einlösbar ist
            // The confirmation dialog reads symbol, title and price from these data attributes, so
            // the attributes must stay encoded and in sync with the card.
            wuenscheHtml.Append($"""
            <div class='wunsch{(reicht ? " genug" : "")}' data-id='{x.Id}' data-symbol='{Html(x.Symbol)}' data-titel='{Html(x.Titel)}' data-preis='{x.Preis}'>
              {Ohr($"{x.Titel}. Kostet {x.Preis} Sterne.{(reicht ? " Du kannst ihn einlösen!" : $" Dir fehlen noch {x.Preis - welt.Sterne} Sterne.")}", true)}
              <div class=wbild>{Html(x.Symbol)}</div>
              <div class=wname>{Html(x.Titel)}</div><div class=wpreis>★ {x.Preis}</div>
              <div class=wbalken><i style='width:{balken}%'></i></div>
              {teil}
            </div>
            """);
        }
        var einloesungenHtml = new StringBuilder();
        // Past redemptions are listed in the order the service sends them.
        foreach (var e in welt.Einloesungen)
        {
            // Only "erfuellt" and "abgelehnt" have their own labels. Any other status, including
            // none, reads as waiting for the parents.
            var status = e.Status switch
            {
                "erfuellt" => "<i class=gut>✅ Erfüllt</i>",
                "abgelehnt" => "<i>↩️ Sterne zurück</i>",
                _ => "<i class=wartet>⏳ Eltern wissen Bescheid</i>",
            };
            einloesungenHtml.Append($"<div class=einloesung><span>{Html(e.Symbol)} {Html(e.Titel)}</span>{status}</div>");
        }
        // Hörgeschichten: je Reihe ein Abschnitt, in Kapitel-Reihenfolge
        var geschichtenHtml = new StringBuilder();
        // One block per series, identified by Reihe. The series title, card and series price are
        // taken from its first chapter after sorting.
        foreach (var reihe in welt.Geschichten.GroupBy(g => g.Reihe))
        {
            // Chapters are sorted by number so that the first locked one is the next purchasable.
            var kapitel = reihe.OrderBy(g => g.Nr).ToList();
            // Locked chapters in reading order. Only the first of them can be unlocked; the rest
            // show a lock.
            var naechstes = kapitel.Where(g => !g.Frei).ToList();
            // Die ganze Reihe kostet höchstens ihren Reihenpreis – schon Bezahltes wird abgezogen
            var restpreis = Math.Max(0, kapitel[0].ReihePreis - kapitel.Where(g => g.Frei).Sum(g => g.Preis));
            // 0 when every chapter is free. No purchase button is drawn in that case.
            var preis = naechstes.Count == 0 ? 0 : Math.Min(naechstes[0].Preis, restpreis);
            var alle = Math.Min(naechstes.Sum(g => g.Preis), restpreis);
            // Shows progress as freed out of total, for example "1 von 3 Kapiteln".
            geschichtenHtml.Append($"<h3>📖 {Html(kapitel[0].ReiheTitel)} <small>{kapitel.Count - naechstes.Count} von {kapitel.Count} Kapiteln</small></h3>");
            // The collectible card appears only when every chapter is free and the first chapter
            // carries a card path.
            if (naechstes.Count == 0 && kapitel[0].Karte is { } karte)
                geschichtenHtml.Append($"<div class=karte><img src='https://hoerwelt.example{karte}' alt=''><span>🃏 Sammelkarte freigeschaltet! Du hast die ganze Geschichte.</span></div>");
            geschichtenHtml.Append("<div class=kapitelliste>");
            foreach (var g in kapitel)
            {
                // Free chapters get a lazy-loading audio player. For locked ones, the first
                // decides between a "stars missing" note and the purchase button, and all later
                // ones show a lock.
                var teil = g.Frei ? $"<audio controls preload=none src='https://hoerwelt.example{g.Datei}'></audio>"
                    : g != naechstes.FirstOrDefault() ? "<span class=fehlt>🔒 erst das Kapitel davor</span>"
                    : sterne < preis ? $"<span class=fehlt>Noch {preis - sterne} ★</span>"
                    : $"<button class=aktion onclick=\"post('geschichte','{reihe.Key}')\">Freischalten · ★ {preis}</button>";
                // Dauer is rounded up to whole minutes: 61 becomes 2 Min. and 60 becomes 1. Free
                // chapters and the next one are full opacity; the rest are dimmed.
                geschichtenHtml.Append($"""
                <div class='kapitel {(g.Frei ? "frei" : g == naechstes.FirstOrDefault() ? "naechstes" : "")}'><img src='https://hoerwelt.example{g.Bild}' alt=''><div><b>{g.Nr}. {Html(g.Titel)}</b><small>{(g.Dauer + 59) / 60} Min.</small>{teil}</div></div>
                """);
            }
            // Closes the kapitelliste container opened before the chapter loop.
            geschichtenHtml.Append("</div>");
            // The bulk offer appears only when more than one chapter is locked and the stars cover
            // the capped rest price. The doubled braces produce the JavaScript object {alle:'1'},
            // which Nachricht reads through feld("alle").
            if (naechstes.Count > 1 && sterne >= alle)  // alle weiteren Kapitel auf einen Schlag
                geschichtenHtml.Append($"<button class=aktion onclick=\"post('geschichte','{reihe.Key}',{{alle:'1'}})\">Alle {naechstes.Count} Kapitel freischalten · ★ {alle}</button>");
        }
        // The voice credit is appended only when at least one series was rendered.
        if (geschichtenHtml.Length > 0) geschichtenHtml.Append("<p class=unterzeile>Stimme mit KI erstellt.</p>");

        // The star count in the title row uses the same value as the affordability checks above.
        // The error box appears only while weltFehler is set.
        var wuensche = $"""
        <section class='ansicht' data-ansicht=wuensche>
          <div class=titelzeile>{Zurueck()}<h2>🎁 Sterne einlösen</h2><span class=sterngross>★ {sterne}</span></div>
          <p class=unterzeile>Sterne gibt es fürs Lernen, für Aufgaben und Challenges.{Ohr($"Du hast {sterne} Sterne. Sterne gibt es fürs Lernen, für Aufgaben und Challenges.")}</p>
          {(weltFehler is null ? "" : $"<div class=fehler>{Html(weltFehler)}</div>")}
          <h3>🎁 Wünsche von deinen Eltern</h3>
          {(welt.Wuensche.Count == 0 ? "<div class='leer gross'>🎁<br>Noch keine Wünsche da.<br><small>Frag deine Eltern, ob sie dir welche eintragen!</small>" + Ohr("Noch keine Wünsche da. Frag deine Eltern, ob sie dir welche eintragen!") + "</div>" : $"<div class=wuensche>{wuenscheHtml}</div>")}
          {(einloesungenHtml.Length > 0 ? $"<h3>Eingelöst</h3><div class=einloesungen>{einloesungenHtml}</div>" : "")}
          {geschichtenHtml}
        </section>
        """;

        // The header sits outside main and stays visible on every view. Only the sections inside
        // main are switched.
        return $"{kopf}<main>{start}{lernenSeite}{aufgabenSeite}{wuensche}</main>";
    }

    /// <summary>Die Kinder-Startseite: ruhige Farben, große Flächen, Texte zum Vorlesen lassen.</summary>
    private string Seite(string inhalt)
    {
        // Needs the same fallbacks as Inhalt because the page script embeds the name in the tour
        // greeting and the profile in the hero chooser.
        var welt = this.welt ?? new WeltStand();
        var name = welt.Profil?.Name ?? this.name;
        // Die Helden mit ihren sechs Hautfarben-Bildern, für die Wahl-Ansicht im Fenster
        var heldenJs = JsonSerializer.Serialize(Heldenleiste.Helden.ToDictionary(
            h => h.Item1,
            h => new
            {
                name = h.Item2,
                bilder = Enumerable.Range(0, 6).Select(t => h.Item4 ? Heldenleiste.HeldBild(h.Item3, t) : h.Item3).ToArray(),
            }));
        // The profile string is split on ":" by the script. Only the form "held:hero:skin"
        // preselects a hero and skin; anything else starts with the default hero and skin 0.
        var profilJs = welt.Profil?.Avatar ?? "";
        // The default matches the first entry of ProfilFarben, so the chooser marks a swatch even
        // without a saved color.
        var farbeJs = welt.Profil?.Farbe ?? "#0E6377";
        // One button per offered duration, each showing its play-time reward or "nur üben" when
        // the reward is 0. Without a learning state the dialog has no buttons.
        var dauerKnoepfe = lernen == null ? "" : string.Concat(lernen.Dauern.Select(d =>
            {
                var lohn = lernen.LohnFuer(d);
                return $"<button class=dauer onclick=\"dauerStart({d})\"><b>{d}</b><small>Minuten</small><span>{(lohn > 0 ? $"+{lohn} Min. Spielzeit" : "nur üben")}</span></button>";
            }));
        // The raw string uses $$, so single braces stay literal for CSS and JavaScript and only
        // doubled braces interpolate. The script keeps its own view state, counts the clock
        // locally and posts every user action through post(). The full document is built only
        // once; later updates replace only the inhalt element's content, so dialogs, hero data,
        // durations and the tour text keep the values from this first build.
        return $$"""
        <!doctype html><html lang=de><head><meta charset=utf-8><style>
        :root{--petrol:#0E6377;--petrol-tief:#0A4553;--petrol-hell:#DCECF0;--sonne:#FFC83D;--hinter:#F2F7F9;--tinte:#15191E;--leise:#525B66;--orange:#A35200;--orange-hell:#FFEFD9;--gruen:#27702B;--gruen-hell:#E2F3E3}
        *{box-sizing:border-box}
        html,body{margin:0;background:var(--hinter);color:var(--tinte);user-select:none;font-family:Figtree,'Segoe UI',sans-serif}
        button{font-family:inherit;color:inherit}
        #inhalt{max-width:1000px;margin:0 auto;padding:18px 22px 24px}
        /* ---------- Kopf ---------- */
        .kopf{display:flex;align-items:center;gap:16px;background:linear-gradient(125deg,var(--petrol),var(--petrol-tief));color:#fff;border-radius:28px;padding:14px 16px 14px 18px;box-shadow:0 14px 34px -20px rgba(10,69,83,.9)}
        .hallo{flex:1;min-width:0}
        .hallo h1{margin:0;font-size:28px;font-weight:800;letter-spacing:-.4px;white-space:nowrap;overflow:hidden;text-overflow:ellipsis}
        .chips{display:flex;gap:6px;margin-top:6px;flex-wrap:wrap}
        .chip{display:inline-flex;align-items:center;gap:8px;background:rgba(255,255,255,.14);border-radius:999px;padding:4px 12px;font-size:14px;font-weight:700}
        .chip.stern{background:var(--sonne);color:var(--tinte)}
        .stufenbalken{display:inline-block;width:54px;height:6px;border-radius:3px;background:rgba(255,255,255,.22);overflow:hidden}
        .stufenbalken i{display:block;height:100%;background:var(--sonne)}
        .zeit{display:flex;align-items:center;gap:10px;background:#fff;color:var(--tinte);border-radius:22px;padding:10px 10px 10px 14px;min-width:230px}
        .zeitbild{font-size:30px}
        .zeit b{display:block;font-size:24px;font-weight:800;font-variant-numeric:tabular-nums;line-height:1.1}
        .zeit span{font-size:13px;color:var(--leise);font-weight:600}
        .zeit.um{background:var(--orange-hell)}
        .zeit.um b{color:#B3261E}
        .zeit .ohr{margin-left:auto}
        .mehr{border:0;border-radius:22px;background:var(--sonne);color:var(--tinte);font-size:28px;padding:8px 14px;cursor:pointer;display:flex;flex-direction:column;align-items:center;line-height:1.1;transition:transform .15s}
        .mehr span{font-size:13px;font-weight:800}
        .mehr:hover{transform:translateY(-2px)}
        /* ---------- Startkacheln ---------- */
        .ansicht{display:none;animation:rein .22s ease-out}
        .ansicht.an{display:block}
        @keyframes rein{from{opacity:0;transform:translateY(8px)}to{opacity:1;transform:none} }
        .kacheln{display:grid;grid-template-columns:repeat(2,minmax(0,1fr));gap:16px;margin-top:16px}
        .kachel{position:relative;border:0;border-radius:32px;min-height:184px;padding:20px 24px;cursor:pointer;text-align:left;display:flex;flex-direction:column;align-items:flex-start;gap:4px;overflow:hidden;transition:transform .15s,box-shadow .15s;box-shadow:0 14px 30px -22px rgba(10,40,50,.8)}
        .kachel:hover{transform:translateY(-4px) scale(1.01);box-shadow:0 22px 40px -22px rgba(10,40,50,.9)}
        .kachel:active{transform:scale(.98)}
        .kachel::after{content:"";position:absolute;right:-40px;bottom:-60px;width:200px;height:200px;border-radius:50%;background:rgba(255,255,255,.12)}
        .kbild{position:relative;width:78px;height:78px;border-radius:50%;display:flex;align-items:center;justify-content:center;font-size:48px;background:rgba(255,255,255,.2);margin-bottom:8px}
        .zahl{position:absolute;right:-6px;top:-6px;min-width:32px;height:32px;border-radius:16px;background:#B3261E;color:#fff;font-style:normal;font-size:17px;font-weight:800;display:flex;align-items:center;justify-content:center;padding:0 8px;box-shadow:0 0 0 3px #fff}
        .ktitel{font-size:30px;font-weight:800;letter-spacing:-.4px}
        .kunter{font-size:17px;font-weight:700;opacity:.9}
        .kbalken{width:70%;height:10px;border-radius:5px;background:rgba(255,255,255,.25);overflow:hidden;margin-top:8px}
        .kbalken i{display:block;height:100%;background:var(--sonne);border-radius:5px}
        .k-lernen{background:linear-gradient(140deg,#13809a,var(--petrol) 55%,var(--petrol-tief));color:#fff}
        .k-aufgaben{background:linear-gradient(140deg,#ffd66b,var(--sonne));color:var(--tinte)}
        .k-aufgaben .kbild{background:rgba(255,255,255,.55)}
        .k-wuensche{background:#fff;color:var(--tinte)}
        .k-wuensche .kbild{background:var(--orange-hell)}
        .k-wuensche::after{background:var(--orange-hell);opacity:.6}
        .k-welt{background:linear-gradient(140deg,#1e6f8a,var(--petrol-tief) 60%,#062830);color:#fff}
        .kachel:not([onclick]),.kachel[onclick=""]{cursor:default;opacity:.6}
        .banner{margin-top:14px;background:var(--sonne);border-radius:22px;padding:14px 18px;font-size:20px;font-weight:800;display:flex;align-items:center}
        .banner .ohr{margin-left:auto}
        .termine{display:flex;gap:10px;flex-wrap:wrap;margin-top:14px}
        .termin{display:flex;align-items:center;gap:10px;background:#fff;border-radius:999px;padding:6px 6px 6px 16px;font-size:16px;font-weight:700}
        .termin b{color:var(--petrol);font-variant-numeric:tabular-nums}
        .termin .ohr{width:34px;height:34px;font-size:15px;margin-left:4px}
        .termin.vorbei{opacity:.5}
        .hinweis{margin-top:14px;background:var(--petrol-hell);color:var(--petrol-tief);border-radius:18px;padding:10px 14px;font-weight:700;font-size:15px;display:flex;align-items:center;gap:8px}
        .hinweis .ohr{margin-left:auto}
        .fuss{display:flex;justify-content:center;align-items:center;gap:8px;margin-top:20px}
        .fertigknopf{border:0;border-radius:18px;background:var(--petrol);color:#fff;font-size:18px;font-weight:800;padding:14px 40px;cursor:pointer}
        .tourknopf{border:0;background:none;color:var(--petrol);font-size:16px;font-weight:700;padding:14px 16px;cursor:pointer}
        /* ---------- Unterseiten ---------- */
        .titelzeile{display:flex;align-items:center;gap:14px;margin:18px 0 6px}
        .titelzeile h2{margin:0;font-size:30px;font-weight:800;letter-spacing:-.4px}
        .zurueck{border:0;border-radius:18px;background:#fff;font-size:18px;font-weight:800;padding:12px 20px;cursor:pointer;box-shadow:0 4px 14px -8px rgba(0,0,0,.35)}
        .zurueck:hover{background:var(--petrol-hell)}
        .serie,.sterngross{margin-left:auto;background:#FFF4D6;color:#8a5a00;border-radius:999px;padding:8px 16px;font-weight:800;font-size:16px}
        .sterngross{background:var(--sonne);color:var(--tinte);font-size:24px;padding:8px 20px}
        .unterzeile{margin:4px 2px 14px;font-size:17px;color:var(--leise);font-weight:600;display:flex;align-items:center}
        h3{font-size:20px;margin:20px 2px 10px}
        h3 small{font-weight:600;color:var(--leise);font-size:15px}
        .faecher{display:grid;grid-template-columns:repeat(auto-fill,minmax(210px,1fr));gap:14px}
        .fach{position:relative;border:0;border-radius:28px;padding:20px;min-height:170px;text-align:left;cursor:pointer;color:#fff;display:flex;flex-direction:column;gap:2px;transition:transform .15s;box-shadow:0 12px 26px -20px rgba(0,0,0,.8)}
        .fach:hover{transform:translateY(-4px)}
        .fbild{width:68px;height:68px;border-radius:50%;background:rgba(255,255,255,.2);display:flex;align-items:center;justify-content:center;font-size:38px;margin-bottom:10px}
        .ftitel{font-size:21px;font-weight:800}
        .ftext{font-size:15px;opacity:.88}
        .fach.mathe{background:linear-gradient(140deg,#13809a,#0a4553)}
        .fach.lesen{background:linear-gradient(140deg,#3a9440,#1e5a22)}
        .fach.fakten{background:linear-gradient(140deg,#7d52c8,#4e2c8c)}
        .fach.uhr{background:linear-gradient(140deg,#d0661f,#8a3b12)}
        .fach.englisch{background:linear-gradient(140deg,#3b70c4,#1d4385)}
        .fach.logik{background:linear-gradient(140deg,#c0417a,#7a2246)}
        .fach.geld{background:linear-gradient(140deg,#a77a00,#5f4300)}
        .aufgaben{display:flex;flex-direction:column;gap:12px}
        .aufgabe{display:flex;align-items:center;gap:16px;background:#fff;border-radius:26px;padding:14px 16px}
        .aufgabe.fertig{background:var(--gruen-hell)}
        .abild{flex:none;width:64px;height:64px;border-radius:50%;background:var(--petrol-hell);display:flex;align-items:center;justify-content:center;font-size:36px}
        .ainfo{flex:1;min-width:0;display:flex;flex-direction:column;gap:2px}
        .ainfo b{font-size:19px}
        .atext{font-size:15px;color:var(--leise)}
        .amarken{display:flex;gap:6px;flex-wrap:wrap;margin-top:4px}
        .amarken i{font-style:normal;font-size:14px;font-weight:700;border-radius:999px;padding:3px 10px;background:var(--hinter);color:var(--leise)}
        .amarken i.lohn{background:#FFF4D6;color:#8a5a00}
        .amarken i.nochmal{background:var(--orange-hell);color:var(--orange)}
        .aaktion{display:flex;gap:8px;align-items:center}
        .aktion{border:0;border-radius:18px;background:var(--sonne);font-size:17px;font-weight:800;padding:14px 20px;cursor:pointer;white-space:nowrap;transition:transform .12s}
        .aktion:hover{transform:translateY(-2px)}
        .aktion:disabled{background:#E1E4E8;color:#7A838C;transform:none}
        .status{font-size:15px;font-weight:800;border-radius:999px;padding:8px 14px;background:var(--hinter);color:var(--leise);white-space:nowrap}
        .status.gut{background:#fff;color:var(--gruen)}
        .status.wartet{background:#FFF4D6;color:#8a5a00}
        .challenges{display:grid;grid-template-columns:repeat(auto-fill,minmax(230px,1fr));gap:14px}
        .challenge{position:relative;background:#fff;border-radius:26px;padding:16px 18px;display:flex;flex-direction:column;gap:4px;border-top:6px solid var(--sonne)}
        .challenge.kreativ{border-top-color:#8a5cd0}
        .challenge.fertig{background:var(--gruen-hell)}
        .cbild{font-size:40px;line-height:1.1}
        .cname{font-size:18px;font-weight:800}
        .ctext{font-size:15px;color:var(--leise);flex:1}
        .caktion{margin-top:10px}
        .caktion .aktion{width:100%}
        .wuensche{display:grid;grid-template-columns:repeat(auto-fill,minmax(200px,1fr));gap:14px}
        .kapitelliste{display:grid;gap:10px;margin:8px 0 12px}
        .kapitel{display:flex;gap:12px;align-items:center;background:#fff;border-radius:20px;padding:10px;opacity:.6}
        .kapitel.frei,.kapitel.naechstes{opacity:1}
        .kapitel img{width:64px;height:64px;border-radius:12px;object-fit:cover}
        .kapitel div{display:flex;flex-direction:column;gap:4px;flex:1}
        .kapitel audio{width:100%;height:36px}
        .kapitel .aktion{align-self:flex-start;font-size:15px;padding:8px 14px;border-radius:14px}
        .karte{display:flex;gap:12px;align-items:center;background:#FFF4D6;border-radius:20px;padding:12px;margin:8px 0}
        .karte img{width:72px;height:96px;border-radius:12px;object-fit:cover}
        .wunsch{position:relative;background:#fff;border-radius:28px;padding:20px 16px 16px;text-align:center;display:flex;flex-direction:column;align-items:center;gap:4px}
        .wunsch.genug{box-shadow:0 0 0 3px var(--sonne)}
        .wbild{width:86px;height:86px;border-radius:50%;background:var(--orange-hell);display:flex;align-items:center;justify-content:center;font-size:48px;margin-bottom:6px}
        .wname{font-size:18px;font-weight:800}
        .wpreis{font-size:16px;font-weight:800;color:#8a5a00}
        .wbalken{width:80%;height:8px;border-radius:4px;background:var(--hinter);overflow:hidden;margin:6px 0 10px}
        .wbalken i{display:block;height:100%;background:var(--sonne)}
        .wunsch .aktion{width:100%}
        .fehlt{font-size:15px;font-weight:800;color:var(--leise);padding:14px 0}
        .einloesungen{display:flex;flex-direction:column;gap:8px}
        .einloesung{display:flex;justify-content:space-between;align-items:center;gap:12px;background:#fff;border-radius:18px;padding:12px 16px;font-size:16px;font-weight:700}
        .einloesung i{font-style:normal;font-size:14px;color:var(--leise)}
        .einloesung i.gut{color:var(--gruen)}
        .einloesung i.wartet{color:#8a5a00}
        .fehler{background:#FDE8E7;color:#B3261E;border-radius:16px;padding:12px 16px;font-weight:700;margin-bottom:12px}
        .leer{margin-top:14px;background:#fff;border-radius:22px;padding:16px 18px;color:var(--leise);font-size:16px;font-weight:600;display:flex;align-items:center;gap:8px}
        .leer.gross{flex-direction:column;text-align:center;font-size:20px;padding:34px;line-height:1.5}
        .leer.gross small{font-size:16px}
        /* ---------- Vorlesen ---------- */
        .ohr{display:inline-flex;align-items:center;justify-content:center;width:42px;height:42px;border-radius:50%;background:#fff;border:0;font-size:19px;cursor:pointer;flex:none;vertical-align:middle;margin-left:8px;box-shadow:0 2px 8px rgba(0,0,0,.14);color:var(--tinte)}
        .ohr:hover{background:var(--petrol-hell)}
        .ohr.spricht{background:var(--sonne)}
        .ecke{position:absolute;right:14px;top:14px;margin:0;z-index:1}
        {{(Stimme.Verfuegbar ? "" : ".ohr{display:none!important}")}}
        /* ---------- Dialoge ---------- */
        .dunkel{position:fixed;inset:0;background:rgba(6,40,48,.6);display:none;align-items:center;justify-content:center;z-index:5}
        .dunkel.offen{display:flex}
        .fenster{background:#fff;border-radius:32px;padding:24px 28px;width:min(660px,94vw);max-height:94vh;overflow:auto;text-align:center;animation:auf .2s ease-out}
        @keyframes auf{from{transform:scale(.94);opacity:0}to{transform:none;opacity:1} }
        .fenster h3{margin:0 0 6px;font-size:26px}
        .fenster p{margin:0 0 14px;font-size:17px;color:var(--leise)}
        .riesig{font-size:72px;line-height:1.1}
        .dauern{display:grid;grid-template-columns:repeat(auto-fill,minmax(130px,1fr));gap:12px;margin-top:8px}
        .dauer{border:3px solid var(--petrol-hell);border-radius:24px;background:#fff;padding:14px 8px;cursor:pointer;display:flex;flex-direction:column;align-items:center}
        .dauer:hover{border-color:var(--petrol);background:var(--petrol-hell)}
        .dauer b{font-size:36px;font-weight:800;line-height:1}
        .dauer small{font-size:14px;color:var(--leise);font-weight:700}
        .dauer span{margin-top:6px;font-size:14px;font-weight:800;color:var(--gruen)}
        .knopfreihe{display:flex;gap:12px;justify-content:center;margin-top:18px;flex-wrap:wrap}
        .gross{border:0;border-radius:20px;background:var(--sonne);font-size:19px;font-weight:800;padding:15px 30px;cursor:pointer}
        .gross.blau{background:var(--petrol);color:#fff}
        .gross.hell{background:var(--petrol-hell);color:var(--petrol)}
        .gross:disabled{opacity:.5;cursor:default}
        .abbrechen{border:0;background:none;color:var(--leise);font-size:17px;font-weight:700;cursor:pointer;padding:15px 16px}
        .minuten{display:flex;gap:12px;justify-content:center;margin:6px 0 14px}
        .minuten button{border:3px solid var(--petrol-hell);background:#fff;border-radius:24px;width:120px;padding:14px 0;cursor:pointer}
        .minuten button b{display:block;font-size:34px;font-weight:800;line-height:1}
        .minuten button span{font-size:14px;color:var(--leise);font-weight:700}
        .minuten button.an{border-color:var(--petrol);background:var(--petrol-hell)}
        #grund{width:100%;border:2px solid var(--petrol-hell);border-radius:18px;padding:12px 14px;font:inherit;font-size:17px;outline:none}
        #grund:focus{border-color:var(--petrol)}
        .kamerabild{position:relative;width:100%;aspect-ratio:4/3;background:#062830;border-radius:24px;overflow:hidden;display:flex;align-items:center;justify-content:center;color:#fff;font-size:18px;font-weight:700;margin:8px 0 4px}
        .kamerabild video,.kamerabild img{width:100%;height:100%;object-fit:cover}
        .heldraster{display:grid;grid-template-columns:repeat(6,1fr);gap:8px}
        .heldwahl{border:3px solid #E1E4E8;border-radius:18px;background:#F7FAFB;font-size:34px;padding:6px 0;cursor:pointer}
        .heldwahl.an{border-color:var(--petrol);background:var(--petrol-hell)}
        .vorschau{display:flex;align-items:center;justify-content:center;gap:16px;margin:10px 0 14px}
        .vorschau .rund{width:90px;height:90px;border-radius:50%;display:flex;align-items:center;justify-content:center;font-size:56px;box-shadow:0 0 0 4px #fff,0 6px 16px -6px rgba(0,0,0,.35)}
        .vorschau b{font-size:22px}
        .reihe{display:flex;gap:10px;margin:14px 0 4px;align-items:center;justify-content:center;flex-wrap:wrap}
        .reihe span{font-size:15px;color:var(--leise);width:80px;text-align:left}
        .haut,.farbe{width:38px;height:38px;border-radius:50%;border:3px solid transparent;cursor:pointer;font-size:22px;padding:0;background:var(--hinter)}
        .haut.an,.farbe.an{border-color:var(--tinte)}
        .meldung{position:fixed;left:50%;bottom:26px;transform:translate(-50%,40px);opacity:0;background:var(--tinte);color:#fff;border-radius:18px;padding:14px 22px;font-size:17px;font-weight:700;transition:all .25s;z-index:30;pointer-events:none}
        .meldung.an{transform:translate(-50%,0);opacity:1}
        /* ---------- Tour ---------- */
        .tourloch{position:absolute;border:4px solid var(--sonne);border-radius:30px;box-shadow:0 0 0 9999px rgba(8,30,38,.62);pointer-events:none;z-index:20;transition:all .25s}
        .tourdecke{position:fixed;inset:0;z-index:19}
        .tourblase{position:fixed;left:50%;transform:translateX(-50%);width:min(560px,92vw);background:#fff;border-radius:26px;padding:20px 22px 16px;z-index:21;box-shadow:0 18px 50px -12px rgba(0,0,0,.5)}
        .tourblase h3{margin:0 0 6px;font-size:22px;display:flex;align-items:center;gap:10px}
        .tourblase h3 small{margin-left:auto;font-size:14px;color:var(--leise);font-weight:700}
        .tourblase p{margin:0 0 14px;font-size:18px;line-height:1.45}
        .tourzeile{display:flex;gap:10px;align-items:center;flex-wrap:wrap}
        .tourzeile .weg{border:0;background:none;color:var(--leise);font-size:16px;font-weight:700;cursor:pointer;padding:10px 6px;margin-right:auto}
        .tourzeile .zur{border:0;background:var(--petrol-hell);color:var(--petrol);font-size:16px;font-weight:800;border-radius:14px;padding:11px 18px;cursor:pointer}
        .tourzeile .vor{border:0;background:var(--sonne);color:var(--tinte);font-size:17px;font-weight:800;border-radius:14px;padding:11px 26px;cursor:pointer}
        @media (max-width:880px){.zeit{min-width:0}.zeit span{display:none}.hallo h1{font-size:23px}.ktitel{font-size:26px}.kachel{min-height:170px} }
        .avatar{flex:none;border-radius:50%;display:flex;align-items:center;justify-content:center;color:#fff;font-weight:700;overflow:hidden;box-shadow:0 0 0 3px #fff,0 6px 16px -6px rgba(0,0,0,.35)}
        .avatar img{width:100%;height:100%;object-fit:cover}
        .avatar .heldbild{line-height:1;margin-top:.08em}
        .avatar.waehlbar{cursor:pointer;position:relative}
        .avatar.waehlbar::after{content:"✏️";position:absolute;right:-4px;bottom:-4px;font-size:13px;background:#fff;border-radius:50%;width:22px;height:22px;display:flex;align-items:center;justify-content:center;box-shadow:0 2px 6px rgba(0,0,0,.3)}
        .held{display:flex;align-items:center;gap:16px;background:linear-gradient(120deg,#0E6377,#0A4553);color:#fff;border-radius:22px;padding:14px 18px}
        .hinfo{min-width:150px}
        .hname{font-size:20px;font-weight:800;letter-spacing:-.3px}
        .hstufe{font-size:14px;color:#FFE08A;font-weight:700}
        .hbalken{height:8px;border-radius:4px;background:rgba(255,255,255,.18);margin:6px 0 3px;overflow:hidden;width:160px}
        .hbalken div{height:100%;border-radius:4px;background:linear-gradient(90deg,#FFC83D,#ffe28a)}
        .hklein{font-size:13px;color:rgba(255,255,255,.85)}
        .erfolge{display:flex;gap:8px;margin-left:auto;flex-wrap:wrap;justify-content:flex-end}
        .erfolg{background:rgba(255,255,255,.1);border:1px solid rgba(255,255,255,.14);border-radius:14px;padding:6px 12px;text-align:center;min-width:76px}
        .erfolg b{display:block;font-size:16px;white-space:nowrap}
        .erfolg span{font-size:13px;color:rgba(255,255,255,.85)}
        </style></head><body>
        <div id=inhalt>{{inhalt}}</div>

        <div id=dauerfenster class=dunkel onclick="if(event.target===this)zu(this)">
          <div class=fenster>
            <div id=dauerbild class=riesig></div>
            <h3 id=dauertitel></h3>
            <p>Wie lange möchtest du lernen? Länger = mehr Spielzeit!</p>
            <div class=dauern>{{dauerKnoepfe}}</div>
            <div class=knopfreihe><button class=abbrechen onclick="zu(this)">Abbrechen</button></div>
          </div>
        </div>

        <div id=anfragefenster class=dunkel onclick="if(event.target===this)zu(this)">
          <div class=fenster>
            <div class=riesig>🙋</div>
            <h3>Mehr Zeit anfragen</h3>
            <p>Wie viel Zeit brauchst du noch? Deine Eltern bekommen deine Frage aufs Handy.</p>
            <div class=minuten>
              <button onclick="minutenWahl(this,15)"><b>15</b><span>Minuten</span></button>
              <button onclick="minutenWahl(this,30)" class=an><b>30</b><span>Minuten</span></button>
              <button onclick="minutenWahl(this,60)"><b>60</b><span>Minuten</span></button>
            </div>
            <input id=grund maxlength=200 placeholder="Warum? (freiwillig)">
            <div class=knopfreihe><button class=abbrechen onclick="zu(this)">Abbrechen</button><button class='gross blau' onclick="anfrageSenden()">Fragen ✉️</button></div>
          </div>
        </div>

        <div id=wunschfenster class=dunkel onclick="if(event.target===this)zu(this)">
          <div class=fenster>
            <div id=wunschbild class=riesig></div>
            <h3 id=wunschtitel></h3>
            <p>Deine Eltern bekommen Bescheid und lösen den Wunsch mit dir ein.</p>
            <div class=knopfreihe><button class=abbrechen onclick="zu(this)">Abbrechen</button><button id=wunschja class=gross></button></div>
          </div>
        </div>

        <div id=kamerafenster class=dunkel>
          <div class=fenster>
            <h3 id=fototitel>📷 Foto machen</h3>
            <div class=kamerabild><span id=kameratext>Kamera startet …</span><video id=video autoplay playsinline muted hidden></video><img id=fotobild hidden alt=""></div>
            <input id=datei type=file accept="image/*" hidden onchange="dateiGewaehlt(this)">
            <div class=knopfreihe>
              <button class=abbrechen onclick="kameraZu()">Abbrechen</button>
              <button id=kdatei class='gross hell' onclick="document.getElementById('datei').click()">🖼️ Bild wählen</button>
              <button id=knochmal class='gross hell' onclick="kameraAn()" hidden>↺ Nochmal</button>
              <button id=kausloesen class=gross onclick="ausloesen()" hidden>📸 Knipsen</button>
              <button id=kschicken class='gross blau' onclick="fotoSenden()" hidden>Abschicken ✓</button>
            </div>
          </div>
        </div>

        <div id=heldfenster class=dunkel onclick="if(event.target===this)zu(this)">
          <div class=fenster>
            <h3>Wähle deinen Helden!</h3>
            <div class=vorschau><div id=vrund class=rund></div><b id=vname></b></div>
            <div id=heldraster class=heldraster></div>
            <div class=reihe><span>Hautfarbe</span><div id=hautreihe style="display:flex;gap:8px"></div></div>
            <div class=reihe><span>Farbe</span><div id=farbreihe style="display:flex;gap:8px"></div></div>
            <div class=knopfreihe><button class=abbrechen onclick="zu(this)">Abbrechen</button><button class=gross onclick="heldSpeichern()">Speichern</button></div>
          </div>
        </div>

        <div id=meldung class=meldung></div>

        <script>
          function post(a, x, extra) {
            if (a === 'held') { heldAuf(); return; } // Klick auf das Profilbild öffnet die Heldenwahl
            window.chrome.webview.postMessage(JSON.stringify(Object.assign({ aktion: a, id: x || '' }, extra || {})));
          }
          function $(id) { return document.getElementById(id); }
          function auf(id) { $(id).classList.add('offen'); }
          function zu(el) { (el.closest ? el.closest('.dunkel') : el).classList.remove('offen'); }
          function meldung(text) {
            const m = $('meldung'); m.textContent = text; m.classList.add('an');
            clearTimeout(meldung.t); meldung.t = setTimeout(() => m.classList.remove('an'), 3200);
          }
          function gesendet(knopf) { knopf.disabled = true; knopf.textContent = 'Gesendet ✓'; meldung('Abgeschickt! Deine Eltern schauen es sich an.'); }

          // ---- Ansichten: Start, Lernen, Aufgaben, Wünsche (alles im selben Fenster)
          let ansicht = '{{startAnsicht}}';
          function zeigen(a) {
            if (a === 'anfrage') { anfrageAuf(); a = ansicht; }
            if (!document.querySelector(`[data-ansicht="${a}"]`)) a = 'start';
            ansicht = a;
            document.querySelectorAll('.ansicht').forEach(s => s.classList.toggle('an', s.dataset.ansicht === a));
            window.scrollTo(0, 0);
            if (a === 'wuensche') post('wuenscheLaden');
          }
          document.addEventListener('keydown', e => {
            if (e.key !== 'Escape' || tourNr >= 0) return;
            const offen = document.querySelector('.dunkel.offen');
            if (offen) { if (offen.id === 'kamerafenster') kameraZu(); else offen.classList.remove('offen'); }
            else if (ansicht !== 'start') zeigen('start');
          });

          // 🔊: vorlesen lassen – ohne Text die aktuelle Spielzeit; der Klick löst nicht die Kachel darunter aus
          function vorlesen(e, el) {
            e.stopPropagation(); e.preventDefault();
            const t = el.dataset.t || ($('uhr').textContent + '. ' + $('rest').textContent);
            post('vorlesen', t);
            el.classList.add('spricht'); setTimeout(() => el.classList.remove('spricht'), 1500);
          }

          // ---- Lernen: Fach → Dauer → Lernrunde
          let dauerFach = '';
          function dauerWahl(fach, bild, titel) {
            dauerFach = fach;
            $('dauerbild').textContent = bild; $('dauertitel').textContent = titel;
            auf('dauerfenster');
          }
          function dauerStart(d) { $('dauerfenster').classList.remove('offen'); post('lernen', dauerFach + ':' + d); }

          // ---- Mehr Zeit anfragen
          let anfrageMinuten = 30;
          function anfrageAuf() { $('grund').value = ''; auf('anfragefenster'); }
          function minutenWahl(knopf, m) {
            anfrageMinuten = m;
            knopf.parentNode.querySelectorAll('button').forEach(b => b.classList.toggle('an', b === knopf));
          }
          function anfrageSenden() {
            post('anfrage', String(anfrageMinuten), { text: $('grund').value });
            $('anfragefenster').classList.remove('offen');
            meldung('Gefragt! Deine Eltern bekommen Bescheid. ✉️');
          }

          // ---- Wünsche
          let wunschId = null;
          function wunschFrage(id) {
            const w = document.querySelector(`.wunsch[data-id="${id}"]`); if (!w) return;
            wunschId = id;
            $('wunschbild').textContent = w.dataset.symbol; $('wunschtitel').textContent = w.dataset.titel;
            $('wunschja').textContent = 'Für ★ ' + w.dataset.preis + ' einlösen';
            auf('wunschfenster');
          }
          $('wunschja').onclick = () => { if (wunschId) { post('wunsch', wunschId); $('wunschfenster').classList.remove('offen'); meldung('Wird eingelöst …'); } };

          // ---- Aufgabenfoto: Kamera im Fenster, sonst ein Bild vom PC; wird hier auf 900 Pixel verkleinert
          let fotoAufgabe = null, strom = null, fotoDaten = null;
          function kameraZustand(z, text) {
            $('kameratext').hidden = z === 'live' || z === 'foto'; $('kameratext').textContent = text || '';
            $('video').hidden = z !== 'live'; $('fotobild').hidden = z !== 'foto';
            $('kausloesen').hidden = z !== 'live'; $('kschicken').hidden = $('knochmal').hidden = z !== 'foto';
            $('kdatei').hidden = z === 'foto';
          }
          function fotoStart(id, titel) {
            fotoAufgabe = id; fotoDaten = null;
            $('fototitel').textContent = '📷 ' + titel;
            auf('kamerafenster'); kameraAn();
          }
          async function kameraAn() {
            kameraZustand('laedt', 'Kamera startet …');
            try {
              strom = await navigator.mediaDevices.getUserMedia({ video: { width: 1280, height: 960 } });
              $('video').srcObject = strom; await $('video').play();
              kameraZustand('live');
            } catch (e) {
              kameraZustand('ohne', 'Keine Kamera gefunden – wähle ein Foto vom PC.');
            }
          }
          function kameraAus() { if (strom) strom.getTracks().forEach(t => t.stop()); strom = null; }
          function kameraZu() { kameraAus(); $('kamerafenster').classList.remove('offen'); }
          function verkleinern(quelle, breite, hoehe) {
            const f = Math.min(1, 900 / Math.max(breite, hoehe));
            const c = document.createElement('canvas'); c.width = Math.round(breite * f); c.height = Math.round(hoehe * f);
            c.getContext('2d').drawImage(quelle, 0, 0, c.width, c.height);
            fotoDaten = c.toDataURL('image/jpeg', 0.72);
            $('fotobild').src = fotoDaten; kameraZustand('foto');
          }
          function ausloesen() { const v = $('video'); verkleinern(v, v.videoWidth, v.videoHeight); kameraAus(); }
          function dateiGewaehlt(input) {
            const datei = input.files[0]; input.value = ''; if (!datei) return;
            const bild = new Image();
            bild.onload = () => { kameraAus(); verkleinern(bild, bild.naturalWidth, bild.naturalHeight); URL.revokeObjectURL(bild.src); };
            bild.onerror = () => kameraZustand('ohne', 'Dieses Bild geht nicht – versuch ein anderes.');
            bild.src = URL.createObjectURL(datei);
          }
          function fotoSenden() {
            if (!fotoDaten || !fotoAufgabe) return;
            post('foto', fotoAufgabe, { bild: fotoDaten.split(',')[1] });
            kameraZu(); meldung('Foto abgeschickt! Deine Eltern schauen es sich an. 📷');
          }

          // ---- Spielzeit-Uhr: Solange der Lernbereich vorne ist, zählt der Dienst keine Spielzeit – dann steht die Uhr still.
          // Liegt er im Hintergrund, läuft sie zwischen den Meldungen des Dienstes (alle ~15 s) selbst weiter, höchstens 20 s lang.
          let uhrSek = null, gelaufen = 0, uhrText = '', pflicht = false;
          function uhrZeigen() {
            const uhr = $('uhr'), karte = $('zeitkarte'), rest = $('rest');
            if (!uhr) return;
            if (pflicht) { uhr.textContent = 'Erst lernen'; rest.textContent = 'dann geht die Spielzeit los'; karte.classList.remove('um'); return; }
            if (uhrSek === null) { uhr.textContent = uhrText || 'Kein Limit'; rest.textContent = 'Spielzeit heute'; karte.classList.remove('um'); return; }
            const s = Math.max(0, uhrSek - gelaufen);
            const pause = document.hasFocus() && s > 0;
            const h = Math.floor(s / 3600), m = Math.floor(s % 3600 / 60), x = s % 60;
            uhr.textContent = s === 0 ? 'Zeit ist um' : (h > 0 ? h + ':' + String(m).padStart(2, '0') : m) + ':' + String(x).padStart(2, '0');
            rest.textContent = s === 0 ? 'Verdien dir neue Minuten!' : pause ? '⏸ Pause, solange du hier bist' : 'Spielzeit übrig';
            karte.classList.toggle('um', s === 0);
          }
          setInterval(() => { if (!document.hasFocus() && gelaufen < 20) gelaufen++; uhrZeigen(); }, 1000);
          window.addEventListener('focus', uhrZeigen);
          window.addEventListener('blur', uhrZeigen);

          window.chrome.webview.addEventListener('message', e => {
            const d = e.data;
            if (d.inhalt !== undefined) {           // neue Daten: Inhalt tauschen, Ansicht und Scrollposition behalten
              const y = window.scrollY;
              $('inhalt').innerHTML = d.inhalt;
              document.querySelectorAll('.ansicht').forEach(s => s.classList.toggle('an', s.dataset.ansicht === ansicht));
              if (!document.querySelector('.ansicht.an')) zeigen('start');
              document.querySelectorAll('.ansicht.an').forEach(s => s.style.animation = 'none');
              window.scrollTo(0, y); uhrZeigen();
            }
            if (d.zeige) zeigen(d.zeige);
            if (d.rest !== undefined) { uhrSek = d.sekunden ?? null; gelaufen = 0; uhrText = d.rest; pflicht = d.pflicht; uhrZeigen(); }
          });

          // ---- Heldenwahl
          const helden = {{heldenJs}}, farben = {{JsonSerializer.Serialize(ProfilFarben)}};
          const heldStart = '{{Html(profilJs)}}'.split(':');
          let held = heldStart[0] === 'held' && helden[heldStart[1]] ? heldStart[1] : 'superheldin';
          let haut = heldStart[0] === 'held' ? (parseInt(heldStart[2]) || 0) : 0;
          let farbe = '{{Html(farbeJs)}}';
          function malen() {
            const r = $('heldraster'); r.innerHTML = '';
            for (const [id, h] of Object.entries(helden)) {
              const b = document.createElement('button'); b.className = 'heldwahl' + (id === held ? ' an' : '');
              b.textContent = h.bilder[haut]; b.title = h.name; b.onclick = () => { held = id; malen(); }; r.appendChild(b);
            }
            const hr = $('hautreihe'); hr.innerHTML = '';
            ['✋', '✋🏻', '✋🏼', '✋🏽', '✋🏾', '✋🏿'].forEach((z, i) => {
              const b = document.createElement('button'); b.className = 'haut' + (i === haut ? ' an' : ''); b.textContent = z;
              b.onclick = () => { haut = i; malen(); }; hr.appendChild(b);
            });
            const fr = $('farbreihe'); fr.innerHTML = '';
            farben.forEach(f => {
              const b = document.createElement('button'); b.className = 'farbe' + (f.toLowerCase() === farbe.toLowerCase() ? ' an' : '');
              b.style.background = f; b.onclick = () => { farbe = f; malen(); }; fr.appendChild(b);
            });
            const v = $('vrund'); v.textContent = helden[held].bilder[haut]; v.style.background = farbe;
            $('vname').textContent = helden[held].name;
          }
          function heldAuf() { malen(); auf('heldfenster'); }
          function heldSpeichern() { post('heldSpeichern', 'held:' + held + ':' + haut, { farbe }); $('heldfenster').classList.remove('offen'); meldung('Gespeichert! ✨'); }

          // ---- Tour: zeigt Schritt für Schritt die Startseite (überspringbar, jederzeit beendbar)
          const tourSchritte = [
            [null, '👋 Hallo {{Html(name)}}!', 'Das ist dein Lernbereich. Ich zeige dir kurz, was es hier gibt.'],
            ['#zeitkarte', '⏱️ Deine Spielzeit', 'Hier siehst du, wie viel Spielzeit du heute noch hast.'],
            ['.mehr', '🙋 Mehr Zeit', 'Brauchst du mehr Zeit? Dann frag hier deine Eltern.'],
            ['.k-lernen', '📚 Lernen', 'Lerne ein bisschen – dafür bekommst du Extra-Spielzeit!'],
            ['.k-aufgaben', '✅ Aufgaben', 'Hilf zu Hause mit und melde es hier. Manchmal mit Foto.'],
            ['.k-wuensche', '🎁 Sterne einlösen', 'Tausche deine Sterne gegen Wünsche von deinen Eltern oder Geschichten zum Anhören.'],
            ['.k-welt', '🌍 Deine Welt', 'Mit deinen Sternen baust du deine eigene Welt.'],
            ['.ohr', '🔊 Vorlesen', 'Tippe auf den Lautsprecher, dann liest dir der PC alles vor.'],
            [null, '🎉 Fertig!', 'Viel Spaß! Die Hilfe findest du unten.'],
          ];
          let tourNr = -1, tourEbene = null;
          function tourAuswahl() { return tourSchritte.filter(s => !s[0] || document.querySelector('.ansicht.an ' + s[0] + ', .kopf ' + s[0])); }
          function tourStarten() { zeigen('start'); post('tourStart'); tourZeigen(0); }
          function tourEnde() { if (tourEbene) tourEbene.remove(); tourEbene = null; tourNr = -1; }
          function tourZeigen(nr) {
            const schritte = tourAuswahl();
            if (nr < 0) return;
            if (nr >= schritte.length) { tourEnde(); return; }
            tourNr = nr;
            const [wahl, titel, text] = schritte[nr];
            if (tourEbene) tourEbene.remove();
            tourEbene = document.createElement('div');
            const ziel = wahl ? document.querySelector('.ansicht.an ' + wahl + ', .kopf ' + wahl) : null;
            let html = '<div class=tourdecke></div>';
            if (ziel) {
              ziel.scrollIntoView({ block: 'center' });
              const r = ziel.getBoundingClientRect();
              html += `<div class=tourloch style="left:${r.left + scrollX - 8}px;top:${r.top + scrollY - 8}px;width:${r.width + 16}px;height:${r.height + 16}px"></div>`;
            } else {
              html += '<div class=tourloch style="left:50%;top:50%;width:0;height:0"></div>';
            }
            const oben = ziel && ziel.getBoundingClientRect().top > innerHeight / 2;
            const letzter = nr === schritte.length - 1;
            html += `<div class=tourblase style="${!ziel ? 'top:50%;transform:translate(-50%,-50%)' : oben ? 'top:20px' : 'bottom:20px'}">
              <h3>${titel}<small>${nr + 1}/${schritte.length}</small></h3><p>${text}</p>
              <div class=tourzeile>
                ${letzter ? '<span style="margin-right:auto"></span>' : '<button class=weg onclick="tourEnde()">Tour beenden</button>'}
                <span class=ohr role=button tabindex=0 title=Vorlesen onclick="post('vorlesen', tourAuswahl()[tourNr][2])">🔊</span>
                ${nr > 0 ? '<button class=zur onclick="tourZeigen(tourNr - 1)">Zurück</button>' : ''}
                <button class=vor onclick="tourZeigen(tourNr + 1)">${letzter ? 'Los geht\'s!' : 'Weiter'}</button>
              </div></div>`;
            tourEbene.innerHTML = html;
            document.body.appendChild(tourEbene);
            tourEbene.querySelector('.vor').focus();
            post('vorlesen', titel.replace(/^\S+\s/, '') + '. ' + text); // für Kinder, die noch nicht lesen
          }
          document.addEventListener('keydown', e => { if (tourNr >= 0 && e.key === 'Escape') tourEnde(); });

          zeigen(ansicht);
          if ({{(TourGesehen ? "false" : "true")}}) setTimeout(tourStarten, 600);  // beim ersten Mal von selbst
        </script>
        </body></html>
        """;
    }

    /// <summary>
    /// Color choices offered in the hero chooser, serialized into the script. The chosen value goes
    /// back through heldSpeichern in the farbe field.
    /// </summary>
    private static readonly string[] ProfilFarben =
        ["#0E6377", "#2D5BBA", "#6A3FB5", "#B4235A", "#B3261E", "#A35200", "#2E7D32", "#4A5560"];

    /// <summary>
    /// View names accepted by the constructor and by Zeigen. "anfrage" has no section of its own;
    /// the page opens the more-time dialog for it and falls back to "start" when it is the initial
    /// view.
    /// </summary>
    private static readonly string[] Ansichten = ["start", "lernen", "aufgaben", "wuensche", "anfrage"];

    /// <summary>
    /// Display order of subjects on the learning view. A subject the service enables but this list
    /// lacks is never shown.
    /// </summary>
    public static readonly string[] FachReihenfolge = ["mathe", "lesen", "uhr", "englisch", "logik", "fakten", "geld"];

    /// <summary>
    /// Icon, title and subtitle per subject key. The key is also used as a CSS class with its own
    /// gradient and is passed into dauerWahl, so each key needs a matching .fach rule to get its
    /// color.
    /// </summary>
    private static readonly Dictionary<string, (string Bild, string Titel, string Text)> Faecher = new()
    {
        ["mathe"] = ("🔢", "Mathe", "Rechnen wie ein Profi"),
        ["lesen"] = ("📖", "Lesen", "Wörter & Geschichten"),
        ["fakten"] = ("💭", "Meinung oder Fakt?", "Was stimmt wirklich?"),
        ["uhr"] = ("⏰", "Uhrzeit", "Wie spät ist es?"),
        ["englisch"] = ("🔤", "Englisch", "Erste Wörter"),
        ["logik"] = ("🧩", "Logik & Rätsel", "Muster & Knobeleien"),
        ["geld"] = ("💶", "Was kostet das?", "Preise schätzen"),
    };
}
