/*
 * Shows a child's world-building game as HTML pages inside a WebView2 control in a WinForms
 * window: the current world scene, the choice of theme, wishes, trophies, a team view and a
 * friend's world. Each page is built as one string, and its script calls post(), which sends a
 * JSON message that Nachricht parses. Nachricht either changes the ansicht field and redraws, or
 * sends a Meldung through the senden callback and waits. The host program answers through
 * Aktualisieren or TeamAktualisieren, which compare old and new state to trigger celebrations and
 * then redraw. Zeichnen picks the page builder from ansicht and does nothing until Starten has set
 * bereit. One-shot markers (kaufAngefragt, wunschAngefragt, neuGebaut, neueTrophaee) are cleared
 * as soon as they have been used.
 */
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using Bildschirmzeit.Gemeinsam;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Bildschirmzeit.Begleiter;

/// <summary>
/// „Meine Welt“: Themen-Welten bauen, Sets vollmachen, Wünsche, Trophäen.
/// Lebt in einem eigenen großen Fenster.
/// </summary>
internal sealed class WeltFenster : Form
{
    /// <summary>
    /// Every request leaves the window through this callback; answers come back only through
    /// Aktualisieren and TeamAktualisieren.
    /// </summary>
    private readonly Action<Meldung> senden;
    private readonly string name;
    /// <summary>
    /// Fills the whole client area; it is swapped for a label if the WebView2 runtime is missing.
    /// </summary>
    private readonly WebView2 browser = new() { Dock = DockStyle.Fill };

    /// <summary>
    /// Last world state received; it stays null until the first answer, and Zeichnen shows a
    /// loading page while it is null, so the builders that dereference it with ! only run with a
    /// state present.
    /// </summary>
    private WeltStand? stand;
    /// <summary>
    /// Error text shown on the world and wishes pages; each Aktualisieren call replaces it, and the
    /// "themen" and "wuensche" actions clear it.
    /// </summary>
    private string? fehler;
    private Ansicht ansicht = Ansicht.Welt;
    /// <summary>
    /// kaufAngefragt and wunschAngefragt hold the id of a pending build or wish request, and
    /// Aktualisieren clears both after deciding whether to celebrate; neuGebaut marks the part to
    /// reveal on the next world render and neueTrophaee the theme whose trophy animates on the next
    /// trophy render.
    /// </summary>
    private string? kaufAngefragt, wunschAngefragt, neuGebaut, neueTrophaee;
    /// <summary>
    /// Set only after WebView2 setup succeeded; before that CoreWebView2 is not available, so
    /// Zeichnen must return early.
    /// </summary>
    private bool bereit;

    // Team & Familien-Ziele (nur wenn Familien verbunden sind)
    private JsonElement? team;
    private string? teamFehler;
    /// <summary>
    /// Index into the team's "kinder" array, set by the "freund" message; it follows the order in
    /// which Team numbers its buttons.
    /// </summary>
    private int? freund;

    /// <summary>
    /// The page currently shown; Zeichnen maps each value to a page builder, and Freund falls back
    /// to Team when no friend can be shown.
    /// </summary>
    private enum Ansicht { Welt, Themen, Trophaeen, Team, Freund, Wuensche }

    /// <summary>
    /// Stage styles pasted into Seite; .buehne is a size container, so the cqw units used by parts,
    /// sparks and labels scale with the stage width. The classes .neu, .strahlen, .funke and
    /// .neuname drive the reveal of a newly built part in Buehne, and each spark reads its flight
    /// offset from the --x and --y custom properties set inline.
    /// </summary>
    public const string BuehnenCss = """
        .buehne{position:relative;container-type:inline-size;aspect-ratio:16/10;border-radius:24px;overflow:hidden}
        .buehne svg{position:absolute;inset:0;width:100%;height:100%}
        .wolke{animation:ziehen 80s linear infinite}
        @keyframes ziehen{from{transform:translateX(-260px)}to{transform:translateX(1260px)} }
        .welle{animation:wogen 4s ease-in-out infinite alternate}
        @keyframes wogen{to{transform:translateX(18px)} }
        .schaum{animation:schaum 3s ease-in-out infinite alternate}
        @keyframes schaum{to{stroke-opacity:.15} }
        .funkeln{animation:funkeln 3s ease-in-out infinite}
        @keyframes funkeln{50%{opacity:.2} }
        /* Kein Dauer-Wippen: 12 bewegte Teile mit Schatten wären auf schwachen Geräten teuer */
        .teil{position:absolute;transform:translate(-50%,-50%);line-height:1;filter:drop-shadow(0 .4cqw .4cqw rgba(0,0,0,.28))}
        .teil.leer{background:none;border:0;padding:0;cursor:pointer;filter:none;display:flex;flex-direction:column;align-items:center}
        .teil.leer .figur{filter:brightness(0) blur(.15cqw);opacity:.3;transition:opacity .2s,transform .2s}
        .teil.leer:hover .figur{opacity:.5;transform:scale(1.08)}
        .teil.leer .preis{font-size:max(11px,1.3cqw);font-weight:700;background:#fff;color:#8a5a00;border-radius:999px;padding:2px 8px;margin-top:-.3cqw;box-shadow:0 2px 6px rgba(0,0,0,.2);opacity:.9}
        .teil.leer.still{cursor:default}
        .teil.neu{animation:enthuellen 1.2s cubic-bezier(.2,1.6,.4,1) both}
        @keyframes enthuellen{
          0%{transform:translate(-50%,-50%) scale(.6) rotate(-12deg);filter:brightness(0)}
          40%{transform:translate(-50%,-50%) scale(1.5) rotate(8deg);filter:brightness(2.5)}
          100%{transform:translate(-50%,-50%) scale(1) rotate(0);filter:brightness(1) drop-shadow(0 .4cqw .4cqw rgba(0,0,0,.28))}
        }
        .strahlen{position:absolute;width:22cqw;height:22cqw;transform:translate(-50%,-50%);border-radius:50%;pointer-events:none;
          background:repeating-conic-gradient(rgba(255,230,140,.75) 0 12deg,transparent 12deg 30deg);
          -webkit-mask:radial-gradient(circle,#000 20%,transparent 70%);mask:radial-gradient(circle,#000 20%,transparent 70%);
          animation:strahlen 2s ease-out forwards}
        @keyframes strahlen{0%{opacity:0;transform:translate(-50%,-50%) scale(.3) rotate(0)}30%{opacity:1}100%{opacity:0;transform:translate(-50%,-50%) scale(1.4) rotate(90deg)} }
        .funke{position:absolute;font-size:max(16px,2cqw);pointer-events:none;opacity:0;animation:funke 1.1s ease-out .2s forwards}
        @keyframes funke{0%{transform:translate(-50%,-50%) scale(.3);opacity:1}100%{transform:translate(calc(-50% + var(--x)),calc(-50% + var(--y))) scale(1);opacity:0} }
        .neuname{position:absolute;transform:translate(-50%,-50%);font-size:max(18px,2.4cqw);font-weight:800;color:#fff;text-shadow:0 2px 8px rgba(0,0,0,.5);pointer-events:none;animation:name 2.2s ease-out forwards}
        @keyframes name{0%{opacity:0;margin-top:0}20%{opacity:1}100%{opacity:0;margin-top:-8cqw} }
        """;

    /// <summary>
    /// Only stores its arguments and sizes the window; WebView2 setup is deferred to the Load event
    /// because it is asynchronous.
    /// </summary>
    public WeltFenster(string name, Action<Meldung> senden)
    {
        this.name = name;
        this.senden = senden;
        Text = "Meine Welt";
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(1180, 760);
        MinimumSize = new Size(920, 620);
        BackColor = Stil.Hintergrund;
        Controls.Add(browser);
        // Async lambda on an event, so only the runtime-missing exception is handled inside
        // Starten; any other failure escapes the handler.
        Load += async (_, _) => await Starten();
    }

    private async Task Starten()
    {
        try
        {
            // Must finish before CoreWebView2 is touched; everything below depends on it.
            await Browser.Einrichten(browser);
            var einstellungen = browser.CoreWebView2.Settings;
            einstellungen.AreDevToolsEnabled = false;
            einstellungen.AreDefaultContextMenusEnabled = false;
            einstellungen.IsZoomControlEnabled = false;
            einstellungen.IsStatusBarEnabled = false;
            // The page's post() function delivers its JSON here as a string, and Nachricht parses
            // it.
            browser.CoreWebView2.WebMessageReceived += (_, e) => Nachricht(e.TryGetWebMessageAsString());
            // Marking the request handled suppresses any popup window.
            browser.CoreWebView2.NewWindowRequested += (_, e) => e.Handled = true;
            browser.CoreWebView2.NavigationStarting += (_, e) =>
            {
                // Cancels every navigation to an http, https or file: address, so links inside the
                // generated pages cannot replace them.
                if (e.Uri.StartsWith("http", StringComparison.OrdinalIgnoreCase) ||
                    e.Uri.StartsWith("file:", StringComparison.OrdinalIgnoreCase)) e.Cancel = true;
            };
            // Set before the first draw; stand is still null at this point, so the first page is
            // the loading page.
            bereit = true;
            Zeichnen();
            // eigenen Stand und Team gleich mitanfragen
            senden(new Meldung(MeldungsArt.WeltLaden));
            senden(new Meldung(MeldungsArt.TeamLaden));
        }
        catch (WebView2RuntimeNotFoundException)
        {
            // Without the runtime the browser control is useless, so it is replaced by a centered
            // explanatory label.
            Controls.Remove(browser);
            Controls.Add(new Label
            {
                Text = "Für „Meine Welt“ wird „Microsoft Edge WebView2“ benötigt.\n" +
                       "Bitte deine Eltern, es von microsoft.com zu installieren.",
                Font = Stil.Schrift(14), Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
            });
        }
    }

    // ---------- vom Begleiter-Programm ----------

    public void Aktualisieren(WeltStand? neu, string? fehlertext)
    {
        // Replaced on every call, so a successful answer with null text clears an earlier error.
        fehler = fehlertext;
        // No new state: the old state stays visible, the pending requests are dropped without a
        // celebration, and only the error is shown.
        if (neu is null) { kaufAngefragt = wunschAngefragt = null; Zeichnen(); return; }
        // An answer without a profile keeps the previous one, so the name in the header does not
        // vanish.
        neu.Profil ??= stand?.Profil;
        // The previous state is kept to find newly completed sets and trophies by comparison.
        var alt = stand;
        stand = neu;
        // A state without a theme forces the theme choice, whatever view was active.
        if (string.IsNullOrEmpty(neu.Thema)) ansicht = Ansicht.Themen;

        // gab es gerade einen neuen Bauteil / eine geschaffte Trophäe?
        if (kaufAngefragt != null && fehlertext == null && alt is not null)
        {
            // Celebrates only when a build was pending, the answer carries no error and there is a
            // previous state to compare against; the part id becomes the reveal marker for Welt.
            neuGebaut = kaufAngefragt;
            Klang.Kauf();
            var thema = WeltKatalog.Finden(neu.Thema);
            // Set keys have the form "theme:set"; the difference yields only sets completed by
            // this build, e.g. old {"a:x"} and new {"a:x","a:y"} give "a:y".
            foreach (var setId in neu.Sets.Except(alt.Sets))
            {
                // t[0] is the theme id and t[^1] the set id; a key without a colon gives the whole
                // key for both, and an unknown set is skipped silently.
                var t = setId.Split(':');
                var set = WeltKatalog.Finden(t[0])?.Sets.FirstOrDefault(s => s.Id == t[^1]);
                if (set is not null)
                {
                    Effekte.Feier($"Set „{set.Name}“ komplett!",
                        $"{set.Bild}  +{set.MinutenMit(neu.Faktor)} Minuten Spielzeit für heute");
                    Klang.Feier();
                }
            }
            // A higher trophy count than before means this build finished the whole theme, so the
            // trophy view is opened after the celebration.
            if (thema is not null && Heldenleiste.Trophaeen(neu) > Heldenleiste.Trophaeen(alt))
            {
                neueTrophaee = thema.Id;
                Effekte.Feier("Trophäe gewonnen! 🏆", $"Du hast die ganze {thema.Name} gebaut!");
                Klang.Feier();
                // Opens the trophy shelf 2600 ms later; the timer disposes itself on its first
                // tick, so it fires once.
                var spaeter = new System.Windows.Forms.Timer { Interval = 2600 };
                spaeter.Tick += (_, _) => { spaeter.Dispose(); ansicht = Ansicht.Trophaeen; Zeichnen(); };
                spaeter.Start();
            }
        }
        // Any error-free answer while a wish was pending counts as a successful redemption.
        if (wunschAngefragt != null && fehlertext == null)
        {
            Effekte.Feier("Wunsch eingelöst! 🎉", "Deine Eltern bekommen Bescheid.");
            Klang.Feier();
        }
        // Both markers are cleared on every call so a later, unrelated answer does not celebrate
        // again.
        kaufAngefragt = wunschAngefragt = null;
        Zeichnen();
    }

    public void TeamAktualisieren(string? json, string? fehlertext)
    {
        // Replaced on every call; Team shows it only when no team data has arrived at all.
        teamFehler = fehlertext;
        // A null json keeps the earlier team data; the root is cloned because the document is
        // disposed at the end of this statement. Invalid JSON throws from Parse.
        if (json != null) { using var d = JsonDocument.Parse(json); team = d.RootElement.Clone(); }
        // Redraws on the team views, or when a team is connected, because the world page then
        // shows a team button with the current stars.
        if (ansicht is Ansicht.Team or Ansicht.Freund || TeamVerbunden) Zeichnen();
    }
    /// <summary>
    /// True only when team data exists and has a "verbunden" property set to true; GetBoolean
    /// throws if that property is not a boolean.
    /// </summary>
    private bool TeamVerbunden => team is { } t && t.TryGetProperty("verbunden", out var v) && v.GetBoolean();

    /// <summary>
    /// Messages have the shape {aktion, id, preis} built by post() in Seite; GetProperty throws
    /// when "aktion" is missing, and an unknown action only redraws.
    /// </summary>
    private void Nachricht(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var n = doc.RootElement;
        // A missing or null id becomes an empty string.
        var id = n.TryGetProperty("id", out var i) ? i.GetString() ?? "" : "";
        switch (n.GetProperty("aktion").GetString())
        {
            case "themen": ansicht = Ansicht.Themen; fehler = null; break;
            case "thema":
                ansicht = Ansicht.Welt;
                // Changes the theme locally at once, so the redraw below shows the new world
                // before the host answers.
                if (stand != null) stand.Thema = id;
                senden(new Meldung(MeldungsArt.WeltAendern, Thema: id));
                break;
            case "trophaeen": ansicht = Ansicht.Trophaeen; break;
            case "wuensche":
                ansicht = Ansicht.Wuensche; fehler = null;
                senden(new Meldung(MeldungsArt.WeltLaden));   // immer frischen Stand holen
                break;
            case "wunsch":
                // Remembered so Aktualisieren knows to celebrate the redemption.
                wunschAngefragt = id;
                senden(new Meldung(MeldungsArt.WunschEinloesen, Nachricht: id));
                // No redraw here; the page stays as it is until the host answers through
                // Aktualisieren.
                return;
            // Team data is requested again each time the team view opens; TeamAktualisieren
            // redraws when it arrives.
            case "team": ansicht = Ansicht.Team; senden(new Meldung(MeldungsArt.TeamLaden)); break;
            // The id is the position sent by Team's "Welt ansehen" button; int.Parse throws on a
            // non-numeric id.
            case "freund": freund = int.Parse(id); ansicht = Ansicht.Freund; break;
            case "zurueck":
                // Back from a friend's world leads to the team page, from every other view to the
                // own world; the trophy animation marker is dropped too.
                ansicht = ansicht == Ansicht.Freund ? Ansicht.Team : Ansicht.Welt;
                neueTrophaee = null;
                break;
            case "bauen":
                // Remembered so that Aktualisieren can reveal and celebrate this part once the
                // purchase is confirmed.
                kaufAngefragt = id;
                senden(new Meldung(MeldungsArt.WeltAendern, Thema: stand?.Thema, Bauteil: id,
                    Preis: n.GetProperty("preis").GetInt32()));
                // Like a wish, a build redraws only when the answer arrives.
                return;
        }
        Zeichnen();
    }

    /// <summary>
    /// Lets the host program open the trophy shelf directly.
    /// </summary>
    public void TrophaeenZeigen() { ansicht = Ansicht.Trophaeen; Zeichnen(); }

    // ---------- Seite zeichnen ----------

    private void Zeichnen()
    {
        // Before WebView2 setup finishes there is no CoreWebView2 to navigate.
        if (!bereit) return;
        string html;
        var thema = WeltKatalog.Finden(stand?.Thema);
        switch (ansicht)
        {
            // A friend's world needs a connected team and a chosen index; otherwise the Freund
            // view falls through to the team page.
            case Ansicht.Freund when TeamVerbunden && freund is { } f:
                html = FreundWelt(team!.Value.GetProperty("kinder")[f]); break;
            case Ansicht.Freund:
            case Ansicht.Team: html = Team(); break;
            default:
                // Without a world state every non-team view shows the loading text.
                if (stand is null) html = Seite("<div class=laden>Deine Welt wird geladen …</div>");
                else html = ansicht switch
                {
                    Ansicht.Trophaeen => Trophaeen(),
                    Ansicht.Wuensche => Wuensche(),
                    Ansicht.Themen => Themenwahl(),
                    _ => thema is null ? Themenwahl() : Welt(thema),
                };
                break;
        }
        // The whole page is replaced on every draw; the result of Seite goes through Design.Mit
        // before navigating.
        browser.CoreWebView2.NavigateToString(Design.Mit(html));
    }

    /// <summary>Dezimalwert für CSS – immer mit Punkt, unabhängig von der Gebietsschema-Einstellung.</summary>
    private static string F(double wert) => wert.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>Bauhof-Bühne: Szene + Teile.</summary>
    public static string Buehne(WeltThema thema, ICollection<string> gebaut, bool kaufen, string? neuGebaut = null)
    {
        // Emits one element per catalog part in one of three forms: a built part, a clickable
        // silhouette with its price when kaufen is set, or an inert silhouette.
        var teile = new StringBuilder();
        foreach (var t in thema.Teile)
        {
            // Lage und Größe aus dem Katalog
            var lage = $"left:{t.X}%;top:{t.Y}%;font-size:calc(6cqw * {F(t.Groesse)})";
            if (gebaut.Contains(t.Id))
            {
                // Only the part matching neuGebaut gets the reveal effects; a null neuGebaut
                // reveals nothing.
                var neu = t.Id == neuGebaut;
                // The ray disc is appended before the part so it paints beneath it.
                if (neu) teile.Append($"<div class=strahlen style='{lage}'></div>");
                teile.Append($"<div class='teil{(neu ? " neu" : "")}' style='{lage}' title='{Html(t.Name)}'>{t.Bild}</div>");
                if (neu)
                {
                    teile.Append($"<div class=neuname style='left:{t.X}%;top:{t.Y}%'>{Html(t.Name)}!</div>");
                    // Twelve sparks at 30° steps (π/6) fly 110 px outward; i = 3 gives an angle of
                    // π/2, so --x is 0 and --y is 110, i.e. straight down, and every third spark
                    // (i = 0, 3, 6, 9) is a star.
                    for (var i = 0; i < 12; i++)
                    {
                        var winkel = i * Math.PI / 6;
                        teile.Append($"<div class=funke style='left:{t.X}%;top:{t.Y}%;--x:{(int)(Math.Cos(winkel) * 110)}px;--y:{(int)(Math.Sin(winkel) * 110)}px'>{(i % 3 == 0 ? "⭐" : "✨")}</div>");
                    }
                }
            }
            else if (kaufen)
                teile.Append($"<button class='teil leer' style='{lage}' onclick=\"frage('{t.Id}')\">" +
                             $"<span class=figur>{t.Bild}</span>" +
                             $"<span class=preis>★ {t.Preis}</span></button>");
            else
                teile.Append($"<div class='teil leer still' style='{lage}'><span class=figur>{t.Bild}</span></div>");
        }
        // The 1000×625 viewBox matches the 16/10 aspect ratio of .buehne, and "none" stretches the
        // scene to fill it exactly.
        return $"<div id=welt><div class=buehne><svg viewBox=\"0 0 1000 625\" preserveAspectRatio=\"none\">{thema.Szene}</svg>{teile}</div></div>";
    }

    private string Welt(WeltThema thema)
    {
        // Zeichnen only calls this when stand is not null.
        var s = stand!;
        // A theme without an entry in Gebaut counts as nothing built yet.
        var gebaut = s.Gebaut.GetValueOrDefault(thema.Id) ?? [];
        // Renders the stage with the reveal marker and clears it afterwards, so the reveal plays
        // only on the first draw after a purchase.
        NeuGebautVerbrauchen(out var buehne, () => Buehne(thema, gebaut, true, neuGebaut));
        var kopfleiste = Heldenleiste.Leiste(s, name, false);

        var sets = new StringBuilder();
        foreach (var set in thema.Sets)
        {
            // Same "theme:set" key format that Aktualisieren splits when it looks for completed
            // sets.
            var fertigSet = s.Sets.Contains($"{thema.Id}:{set.Id}");
            // One slot per part of this set: built parts show their picture, missing ones a dark
            // silhouette.
            var plaetze = string.Concat(thema.Teile.Where(t => t.Set == set.Id).Select(t => gebaut.Contains(t.Id)
                ? $"<span class=platz title='{Html(t.Name)}'>{t.Bild}</span>"
                : $"<span class='platz zu'><span class=figur>{t.Bild}</span></span>"));
            sets.Append($"""
                <div class='set{(fertigSet ? " fertig" : "")}'>
                  <div class=setkopf><span>{set.Bild} {Html(set.Name)}</span>
                    <span class=lohn>{(fertigSet ? "✓ geschafft" : $"+{set.MinutenMit(s.Faktor)} Min.")}</span></div>
                  <div class=plaetze>{plaetze}</div>
                </div>
                """);
        }

        // A lookup from part id to price, picture and set, serialized into the page script; its
        // property names (Preis, Bild, set, setBild) are exactly what frage() reads. ToDictionary
        // throws on duplicate part ids.
        var teile = thema.Teile.ToDictionary(t => t.Id,
            t => new { Preis = t.Preis, Bild = t.Bild, set = thema.SetVon(t).Name, setBild = thema.SetVon(t).Bild });
        var trophaeen = Heldenleiste.Trophaeen(s);

        // The progress bar uses integer percent, e.g. 5 of 12 parts gives 500 / 12 = 41 %. The
        // script copies the star count at render time and disables the confirm button when it is
        // short, e.g. 7 stars for a price of 10 shows "3 ★" missing. Confirming posts "bauen" with
        // the id and price, and the dialog closes only on a click on the dark backdrop itself or
        // on Abbrechen.
        return Seite($"""
            <div id=kopfleiste>{kopfleiste}</div>
            <div id=haupt>
              {buehne}
              <div id=laden>
                <div class=kopf>
                  <div class=titel>{Html(Genitiv(s.Profil?.Name ?? name))} {thema.Name}</div>
                  <div class=fortschritt>{gebaut.Count} von {thema.Teile.Length} entdeckt</div>
                  <div class=minibalken><div style="width:{gebaut.Count * 100 / thema.Teile.Length}%"></div></div>
                </div>
                {(fehler is not null ? $"<div class=fehler>{Html(fehler)}</div>" : "")}
                <div class=liste>
                  <div class=hinweis>Klick auf einen Schatten in der Welt – was steckt wohl dahinter? Volle Sets bringen Extra-Spielzeit!</div>
                  {sets}
                </div>
                <div class=knoepfe>
                  <button class=knopf onclick="post('trophaeen')">🏆 Trophäen {trophaeen}/{WeltKatalog.Themen.Length}</button>
                  {(s.Wuensche.Count > 0 || s.Einloesungen.Count > 0 ? $"<button class='knopf gruen' onclick=\"post('wuensche')\">🎁 Wünsche ({s.Wuensche.Count})</button>" : "")}
                  {(TeamVerbunden ? $"<button class='knopf gruen' onclick=\"post('team')\">👫 Team · ★ {team!.Value.GetProperty("sterne").GetInt32()}/{team.Value.GetProperty("ziel").GetInt32()}</button>" : "")}
                  <button class='knopf hell' onclick="post('themen')">🗺️ Andere Welt</button>
                </div>
              </div>
            </div>
            <div id=frage class=dunkel onclick="if(event.target===this)zu()">
              <div class=fenster>
                <div id=fbild class="gross figur"></div>
                <h2>Was steckt dahinter?</h2>
                <p id=fset></p>
                <button id=fja class=kaufen></button>
                <button class=abbrechen onclick="zu()">Abbrechen</button>
              </div>
            </div>
            <script>
              const teile = {JsonSerializer.Serialize(teile)}, sterne = {s.Sterne};
              let gewaehlt = null;
              function frage(id) {"{"}
                const t = teile[id]; gewaehlt = id;
                document.getElementById('fbild').textContent = t.Bild;
                document.getElementById('fset').textContent = 'Gehört zum Set ' + t.setBild + ' ' + t.set;
                const ja = document.getElementById('fja');
                if (sterne >= t.Preis) {"{"} ja.disabled = false; ja.textContent = 'Für ★ ' + t.Preis + ' freischalten'; {"}"}
                else {"{"} ja.disabled = true; ja.textContent = 'Dir fehlen noch ' + (t.Preis - sterne) + ' ★'; {"}"}
                document.getElementById('frage').classList.add('offen');
              {"}"}
              function zu() {"{"} document.getElementById('frage').classList.remove('offen'); {"}"}
              document.getElementById('fja').onclick = () => {"{"} if (gewaehlt) {"{"} post('bauen', gewaehlt, teile[gewaehlt].Preis); zu(); {"}"} {"}"};
            </script>
            """);
    }

    /// <summary>Baut mit dem gerade neuen Bauteil und merkt ihn sich danach nicht mehr.</summary>
    private void NeuGebautVerbrauchen(out string html, Func<string> bauen) { html = bauen(); neuGebaut = null; }

    /// <summary>
    /// Builds one card per catalog theme with its progress; clicking a card posts "thema" with the
    /// theme id.
    /// </summary>
    private string Themenwahl()
    {
        var karten = new StringBuilder();
        foreach (var t in WeltKatalog.Themen)
        {
            // A theme without an entry, or no state at all, counts as zero built parts.
            var gebaut = stand?.Gebaut.GetValueOrDefault(t.Id)?.Count ?? 0;
            // A theme counts as finished once the built count reaches its part count, which is
            // also the trophy rule in Trophaeen.
            var fertigWelt = gebaut >= t.Teile.Length;
            karten.Append($"""
                <button class=karte onclick="post('thema','{t.Id}')">
                  {(fertigWelt ? "<div class=pokal>🏆</div>" : "")}
                  <div class=gross>{t.Bild}</div><div class=name>{t.Name}</div>
                  <div class=klein>{t.Beschreibung}</div>
                  <div class=minibalken><div style="width:{gebaut * 100 / t.Teile.Length}%"></div></div>
                  <div class=klein>{gebaut} von {t.Teile.Length} entdeckt</div>
                </button>
                """);
        }
        // The header needs a state, and the back button appears only when the current theme exists
        // in the catalog, since otherwise there is no world to return to.
        return Seite($"""
            {(stand is not null ? "<div id=kopfleiste>" + Heldenleiste.Leiste(stand, name, false) + "</div>" : "")}
            <div class=wahl>
              <h1>Welche Welt möchtest du bauen?</h1>
              <p>Jede Welt hat 12 Geheimnisse, 4 Sammel-Sets und eine Trophäe. Du kannst jederzeit wechseln – nichts geht verloren.</p>
              <div class=karten>{karten}</div>
              {(stand is not null && WeltKatalog.Finden(stand.Thema) is not null ? ZurueckKnopf("Zurück zu meiner Welt") : "")}
            </div>
            """);
    }

    private string Wuensche()
    {
        // Zeichnen only calls this when stand is not null.
        var s = stand!;
        var angebot = new StringBuilder();
        foreach (var w in s.Wuensche)
        {
            // An affordable wish opens the confirm dialog; otherwise the button is disabled and
            // shows the gap, e.g. 7 stars and a price of 10 give "Dir fehlen noch 3 ★".
            var knopf = s.Sterne < w.Preis
                ? $"<button class=kaufen disabled>Dir fehlen noch {w.Preis - s.Sterne} ★</button>"
                : $"<button class=kaufen onclick=\"wunsch('{w.Id}')\">Für ★ {w.Preis} einlösen</button>";
            angebot.Append($"""
                <div class='karte still'>
                  <div class=gross>{Html(w.Symbol)}</div>
                  <div class=name>{Html(w.Titel)}</div>
                  <div class=klein>★ {w.Preis} Sterne</div>
                  <div style="margin-top:14px">{knopf}</div>
                </div>
                """);
        }
        var eingeloest = new StringBuilder();
        foreach (var e in s.Einloesungen)
        {
            // Any status other than the two named ones is shown as waiting for the parents.
            var status = e.Status switch
            {
                "erfuellt" => "✅ Erfüllt",
                "abgelehnt" => "↩️ Abgelehnt – du hast die Sterne zurück",
                _ => "⏳ Wartet auf deine Eltern",
            };
            eingeloest.Append($"<div class=einloesung><span>{Html(e.Symbol)} {Html(e.Titel)}</span><b>{status}</b></div>");
        }
        // Keyed by the id as text, matching the string passed by wunsch('{id}'), so the script can
        // look up title, symbol and price.
        var anzeige = s.Wuensche.ToDictionary(w => w.Id.ToString(),
            w => new { w.Titel, w.Symbol, w.Preis });
        // The redemptions list appears only when there is at least one; confirming in the dialog
        // posts "wunsch" with the chosen id.
        return Seite($"""
            <div id=kopfleiste>{Heldenleiste.Leiste(s, name, false)}</div>
            <div class=wahl>
              <h1>🎁 Deine Wünsche</h1>
              <p>Diese Belohnungen haben deine Eltern für dich ausgesucht. Du hast <b>★ {s.Sterne}</b> Sterne.</p>
              {(fehler is not null ? $"<div class=fehler>{Html(fehler)}</div>" : "")}
              {(s.Wuensche.Count == 0
                  ? "<p>Noch keine Wünsche da – frag deine Eltern, ob sie dir welche eintragen!</p>"
                  : $"<div class=karten>{angebot}</div>")}
              {(eingeloest.Length > 0 ? $"<h2 style='margin:26px 0 8px'>Eingelöst</h2>{eingeloest}" : "")}
              {ZurueckKnopf("Zurück zu meiner Welt")}
            </div>
            <div id=frage class=dunkel onclick="if(event.target===this)zu()">
              <div class=fenster>
                <div id=wbild style="font-size:76px"></div>
                <h2 id=wtitel></h2>
                <p>Deine Eltern bekommen Bescheid und lösen den Wunsch mit dir ein.</p>
                <button id=wja class=kaufen></button>
                <button class=abbrechen onclick="zu()">Abbrechen</button>
              </div>
            </div>
            <script>
              const wuensche = {JsonSerializer.Serialize(anzeige)};
              let gewaehlt = null;
              function wunsch(id) {"{"}
                const w = wuensche[id]; gewaehlt = id;
                document.getElementById('wbild').textContent = w.Symbol;
                document.getElementById('wtitel').textContent = w.Titel;
                document.getElementById('wja').textContent = 'Für ★ ' + w.Preis + ' einlösen';
                document.getElementById('frage').classList.add('offen');
              {"}"}
              function zu() {"{"} document.getElementById('frage').classList.remove('offen'); {"}"}
              document.getElementById('wja').onclick = () => {"{"} if (gewaehlt) {"{"} post('wunsch', gewaehlt); zu(); {"}"} {"}"};
            </script>
            """);
    }

    private string Trophaeen()
    {
        // Zeichnen only calls this when stand is not null.
        var s = stand!;
        var pokale = new StringBuilder();
        foreach (var t in WeltKatalog.Themen)
        {
            var gebaut = s.Gebaut.GetValueOrDefault(t.Id)?.Count ?? 0;
            // Same finish rule as the theme choice: the built count has reached the theme's part
            // count.
            var fertig = gebaut >= t.Teile.Length;
            // Only the theme just completed gets the drop-in animation.
            var gerade = fertig && t.Id == neueTrophaee;
            pokale.Append(fertig
                ? $"""
                    <div class='pokalplatz hat{(gerade ? " neu" : "")}'>
                      <div class=pokalbild>🏆<span class=abzeichen>{t.Bild}</span></div>
                      <b>{t.Name}-Meister</b><span>Ganze Welt gebaut</span>
                    </div>
                    """
                : $"""
                    <div class=pokalplatz>
                      <div class='pokalbild zu'><span class=figur>🏆</span><span class=fragezeichen>?</span></div>
                      <b>???</b><span>Baue die ganze {t.Name} ({gebaut}/{t.Teile.Length})</span>
                    </div>
                    """);
        }
        // Cleared once the shelf is built, so the animation plays on this draw only.
        neueTrophaee = null;
        return Seite($"""
            <div id=kopfleiste>{Heldenleiste.Leiste(s, name, false)}</div>
            <div class=wahl>
              <h1>Dein Trophäen-Regal</h1>
              <p>Für jede fertig gebaute Welt bekommst du eine Trophäe. Welche fehlt dir noch?</p>
              <div class=regal>{pokale}</div>
              {ZurueckKnopf("Zurück zu meiner Welt")}
            </div>
            """);
    }

    // ---------- Team & Familien-Ziele ----------

    private static string Avatar(JsonElement kind, int groesse)
    {
        // Each field is read defensively: a missing or non-string value becomes null, and a
        // missing name falls back to "?".
        return Heldenleiste.Avatar(Text("name") ?? "?", Text("avatar"), Text("farbe"),
            null, groesse, false);

        string? Text(string feld) =>
            kind.TryGetProperty(feld, out var wert) && wert.ValueKind == JsonValueKind.String ? wert.GetString() : null;
    }

    private string Team()
    {
        // The header needs the own world state and is left out while it is missing.
        var kopfleiste = stand is not null ? "<div id=kopfleiste>" + Heldenleiste.Leiste(stand, name, false) + "</div>" : "";
        // An error only replaces the page when no team data exists; with earlier data the older
        // team is shown instead.
        if (teamFehler != null && team == null)
            return Seite($"{kopfleiste}<div class=wahl><h1>Unser Team</h1><div class=fehler>{Html(teamFehler)}</div>{ZurueckKnopf("Zurück zu meiner Welt")}</div>");
        if (team == null) return Seite("<div class=laden>Dein Team wird geladen …</div>");
        // Without a connection there is nothing to show but the invitation hint.
        if (!TeamVerbunden)
            return Seite($"""
                {kopfleiste}
                <div class=wahl>
                  <h1>Unser Team</h1>
                  <p>Noch seid ihr mit keiner anderen Familie verbunden. Frag deine Eltern – in ihrer App können sie
                  eine befreundete Familie einladen. Dann sammelt ihr gemeinsam Sterne!</p>
                  {ZurueckKnopf("Zurück zu meiner Welt")}
                </div>
                """);
        var t = team.Value;
        var ziel = t.GetProperty("ziel").GetInt32();
        var sterne = t.GetProperty("sterne").GetInt32();
        var bonus = t.GetProperty("bonus").GetInt32();
        // Capped at 100 and 0 when there is no goal, e.g. 45 stars of a goal of 60 give 75 %.
        var fortschritt = ziel == 0 ? 0 : Math.Min(100, sterne * 100 / ziel);
        var familien = string.Join(" · ", t.GetProperty("familien").EnumerateArray()
            .Select(f => Html(f.GetProperty("name").GetString() ?? "")));
        // Once the goal is reached, the hint switches from the missing stars to the earned bonus.
        var rest = sterne >= ziel ? $"Geschafft! Jedes Kind bekommt {bonus} Bonussterne. 🎉"
            : $"Noch {ziel - sterne} Sterne bis Sonntag – dann bekommt jedes Kind {bonus} Bonussterne!";

        var liste = new StringBuilder();
        // Counts every child, including the own entry and children without a world, so the index
        // posted by "freund" matches the position in "kinder" that Zeichnen reads.
        var i = 0;
        foreach (var kind in t.GetProperty("kinder").EnumerateArray())
        {
            // The own child is marked by an "ich" flag that is true; a missing flag means someone
            // else.
            var ich = kind.TryGetProperty("ich", out var d) && d.GetBoolean();
            var welt = kind.GetProperty("welt");
            // The theme is looked up only when it is a string, so a null theme means no world yet.
            var thema = WeltKatalog.Finden(welt.GetProperty("thema").ValueKind == JsonValueKind.String ? welt.GetProperty("thema").GetString() : null);
            // The built count is the length of the array stored under the theme id, and 0 when
            // that entry is missing.
            var gebaut = thema is null ? 0 :
                welt.GetProperty("gebaut").TryGetProperty(thema.Id, out var g) ? g.GetArrayLength() : 0;
            var fort = thema is not null ? $"{thema.Bild} {thema.Name}: {gebaut} von {thema.Teile.Length}" : "noch keine Welt";
            // No view button for the own entry or for a child without a world, because FreundWelt
            // could show nothing there.
            var knopf = ich || thema is null ? "" : $"<button class=ansehen onclick=\"post('freund','{i}')\">Welt ansehen</button>";
            liste.Append($"""
                <div class='kind{(ich ? " ich" : "")}'>
                  {Avatar(kind, 52)}
                  <div class=infos><div class=kname>{Html(kind.GetProperty("name").GetString() ?? "")}{(ich ? " (du)" : "")}</div>
                  <div class=klein>{Html(kind.GetProperty("familie").GetString() ?? "")} · {fort}</div></div>
                  <div class=ksterne>★ {kind.GetProperty("sterne").GetInt32()}</div>
                  {knopf}
                </div>
                """);
            i++;
        }
        // The badge for goals reached appears only when the count is not zero.
        var erreicht = t.GetProperty("erreichte_wochen").GetInt32();
        return Seite($"""
            {kopfleiste}
            <div class=wahl>
              <h1>Unser Team</h1>
              <p>{familien}</p>
              <div class=ziel>
                <div class=zielkopf><b>Wochenziel</b><span>★ {sterne} von {ziel}</span></div>
                <div class=balken><div style="width:{fortschritt}%"></div></div>
                <div class=klein>{rest}</div>
                {(erreicht != 0 ? $"<div class=abzeichen>🏅 {erreicht}× Teamziel geschafft</div>" : "")}
              </div>
              <div class=kinder>{liste}</div>
              {ZurueckKnopf("Zurück zu meiner Welt")}
            </div>
            """);
    }

    private string FreundWelt(JsonElement kind)
    {
        // Reads the same JSON shape as the team list: a "welt" object with "thema" and per-theme
        // "gebaut" arrays.
        var welt = kind.GetProperty("welt");
        var thema = WeltKatalog.Finden(welt.GetProperty("thema").ValueKind == JsonValueKind.String
            ? welt.GetProperty("thema").GetString() : null);
        // Without a known theme there is no stage to show, so the team page is shown instead.
        if (thema is null) return Team();
        var gebaut = welt.GetProperty("gebaut").TryGetProperty(thema.Id, out var g)
            ? g.EnumerateArray().Select(x => x.GetString() ?? "").ToList() : new List<string>();
        // This local name is the friend's name and hides the window's own name field.
        var name = kind.GetProperty("name").GetString() ?? "";
        return Seite($"""
            <div id=haupt>
              {Buehne(thema, gebaut, false)}
              <div id=laden>
                <div class=kopf>
                  <div style="display:flex;align-items:center;gap:10px">{Avatar(kind, 44)}<div class=titel>{Html(Genitiv(name))} {thema.Name}</div></div>
                  <div class=fortschritt style="margin-top:8px">{gebaut.Count} von {thema.Teile.Length} entdeckt</div>
                  <div class=minibalken><div style="width:{gebaut.Count * 100 / thema.Teile.Length}%"></div></div>
                </div>
                <div class=liste></div>
                <div class=knoepfe><button class='knopf hell' onclick="post('zurueck')">Zurück zum Team</button></div>
              </div>
            </div>
            """);
    }

    /// <summary>
    /// Every back button posts "zurueck"; Nachricht decides where it leads.
    /// </summary>
    private static string ZurueckKnopf(string text) =>
        $"<button class='knopf hell breit' onclick=\"post('zurueck')\">{text}</button>";

    /// <summary>
    /// Encodes user- and server-supplied text before it is placed into the HTML.
    /// </summary>
    private static string Html(string text) => WebUtility.HtmlEncode(text);

    /// <summary>Deutscher Genitiv für Namen: nach s, ß, x oder z ein Apostroph, sonst ein angehängtes „s“.</summary>
    public static string Genitiv(string name) =>
        name.Length > 0 && "sßxz".Contains(char.ToLower(name[^1])) ? name + "’" : name + "s";

    /// <summary>
    /// Uses a $$ raw string, so single braces stay literal CSS and only {{…}} interpolates. post()
    /// sends {aktion, id, preis}, with a missing id becoming '' and a missing price 0; this is
    /// exactly the shape Nachricht parses.
    /// </summary>
    private static string Seite(string inhalt) => $$"""
        <!doctype html><html lang=de><head><meta charset=utf-8><style>
        *{box-sizing:border-box}
        body{margin:0;height:100vh;display:flex;flex-direction:column;font-family:Figtree,'Segoe UI',sans-serif;background:#F2F7F9;color:#15191E;overflow:hidden;user-select:none}
        button{font-family:Figtree,'Segoe UI',sans-serif}
        #kopfleiste{padding:12px 14px 0}
        #haupt{flex:1;display:flex;min-height:0}
        #welt{flex:1;display:flex;align-items:center;justify-content:center;padding:12px;min-width:0}
        {{BuehnenCss}}
        .buehne{width:min(100%,calc((100vh - 150px) * 1.6));box-shadow:0 20px 50px -24px rgba(10,69,83,.6)}
        #laden{width:330px;background:#fff;display:flex;flex-direction:column;border-left:1px solid #E1E4E8;min-height:0}
        .kopf{padding:16px 18px 10px}
        .titel{font-size:21px;font-weight:800}
        .fortschritt{font-size:15px;color:#525B66;margin-top:2px}
        .minibalken{height:8px;border-radius:4px;background:#E7F1F3;overflow:hidden;margin-top:6px}
        .minibalken div{height:100%;border-radius:4px;background:linear-gradient(90deg,#FFC83D,#0E6377)}
        .fehler{margin:0 14px 8px;padding:10px 12px;border-radius:12px;background:#FFEFD9;color:#A35200;font-weight:600;font-size:14px}
        .liste{flex:1;overflow-y:auto;padding:4px 14px}
        .hinweis{font-size:15px;color:#525B66;background:#F2F7F9;border-radius:12px;padding:10px 12px;margin-bottom:10px}
        .set{border:2px solid #E1E4E8;border-radius:16px;padding:10px 12px;margin-bottom:10px}
        .set.fertig{border-color:#9ed3a1;background:#F2FAF2}
        .setkopf{display:flex;justify-content:space-between;align-items:center;font-weight:700;font-size:15px}
        .lohn{font-size:14px;background:#FFF4D6;color:#8a5a00;border-radius:999px;padding:3px 9px}
        .set.fertig .lohn{background:#E2F3E3;color:#2E7D32}
        .plaetze{display:flex;gap:8px;margin-top:8px}
        .platz{width:48px;height:48px;border-radius:14px;background:#F2F7F9;display:flex;align-items:center;justify-content:center;font-size:28px}
        .platz.zu .figur{filter:brightness(0);opacity:.2}
        .knoepfe{padding:10px 14px 14px;display:flex;flex-direction:column;gap:8px}
        .knopf{border:0;border-radius:14px;padding:11px;font-size:15px;font-weight:700;cursor:pointer;background:#FFF4D6;color:#8a5a00}
        .knopf:hover{filter:brightness(.97)}
        .knopf.gruen{background:#E2F3E3;color:#2E7D32}
        .knopf.hell{background:#DCECF0;color:#0E6377}
        .knopf.breit{display:block;margin-top:22px;padding:12px 24px}
        .dunkel{position:fixed;inset:0;background:rgba(10,30,40,.55);display:none;align-items:center;justify-content:center;z-index:5}
        .dunkel.offen{display:flex}
        .fenster{background:#fff;border-radius:26px;padding:26px 30px;width:340px;text-align:center;animation:auf .25s ease-out}
        @keyframes auf{from{transform:scale(.85);opacity:0} }
        .fenster .gross{font-size:86px;line-height:1.1;filter:brightness(0);opacity:.25}
        .fenster h2{margin:6px 0 4px}
        .fenster p{margin:0 0 16px;color:#525B66}
        .kaufen{width:100%;border:0;border-radius:16px;padding:14px;font-size:17px;font-weight:800;background:#FFC83D;cursor:pointer}
        .kaufen:disabled{background:#E1E4E8;color:#7A838C;cursor:default}
        .abbrechen{margin-top:8px;border:0;background:none;color:#525B66;font-size:15px;cursor:pointer;padding:8px}
        .wahl{flex:1;padding:22px 34px;overflow:auto}
        .wahl h1{margin:6px 0 6px;font-size:30px}
        .wahl p{margin:0 0 20px;color:#525B66;font-size:16px}
        .karten{display:grid;grid-template-columns:repeat(2,minmax(0,1fr));gap:16px}
        .karte{position:relative;background:#fff;border:2px solid #E1E4E8;border-radius:24px;padding:20px;text-align:left;cursor:pointer}
        .karte:hover{border-color:#0E6377}
        .karte .gross{font-size:56px}
        .karte .name{font-size:23px;font-weight:800;margin-top:4px}
        .karte .klein{font-size:14px;color:#525B66;margin-top:4px}
        .karte.still{cursor:default}
        .karte.still:hover{border-color:#E1E4E8}
        .einloesung{display:flex;justify-content:space-between;gap:12px;background:#fff;border:2px solid #E1E4E8;border-radius:16px;padding:12px 16px;margin-top:8px;font-size:16px}
        .einloesung b{color:#525B66;font-weight:600}
        .pokal{position:absolute;right:18px;top:16px;font-size:36px}
        .regal{display:grid;grid-template-columns:repeat(4,minmax(0,1fr));gap:16px;padding:26px 22px 46px;border-radius:26px;
          background:linear-gradient(#fff 0 calc(100% - 34px),#d9b07a calc(100% - 34px) calc(100% - 24px),#b98a4f calc(100% - 24px));box-shadow:inset 0 0 0 2px #E1E4E8}
        .pokalplatz{text-align:center;display:flex;flex-direction:column;align-items:center;gap:2px}
        .pokalplatz b{font-size:15px;margin-top:6px}
        .pokalplatz > span{font-size:14px;color:#525B66}
        .pokalbild{position:relative;font-size:84px;line-height:1.1;filter:drop-shadow(0 8px 10px rgba(199,138,0,.45))}
        .pokalbild .abzeichen{position:absolute;right:-6px;bottom:4px;font-size:34px;background:#fff;border-radius:50%;width:48px;height:48px;display:flex;align-items:center;justify-content:center;box-shadow:0 3px 8px rgba(0,0,0,.2)}
        .pokalbild.zu{filter:none}
        .pokalbild.zu .figur{filter:brightness(0);opacity:.15}
        .fragezeichen{position:absolute;inset:0;display:flex;align-items:center;justify-content:center;font-size:36px;font-weight:800;color:#9aa3ac}
        .pokalplatz.neu .pokalbild{animation:einfuegen 1.6s cubic-bezier(.2,1.4,.4,1) both}
        @keyframes einfuegen{0%{transform:translateY(-260px) scale(2.2) rotate(-20deg);opacity:0}60%{opacity:1}100%{transform:none} }
        .pokalplatz.neu::after{content:"";position:absolute;width:140px;height:140px;border-radius:50%;background:radial-gradient(rgba(255,214,90,.6),transparent 70%);animation:strahlen 2.2s ease-out forwards;pointer-events:none}
        .pokalplatz{position:relative}
        .laden{margin:auto;font-size:20px;color:#525B66}
        .ziel{background:#fff;border-radius:20px;padding:18px 20px;margin-bottom:16px}
        .zielkopf{display:flex;justify-content:space-between;font-size:18px;margin-bottom:10px}
        .zielkopf span{font-weight:700;color:#C78A00}
        .balken{height:22px;border-radius:11px;background:#DCECF0;overflow:hidden;margin-bottom:8px}
        .balken div{height:100%;border-radius:11px;background:linear-gradient(90deg,#FFC83D,#ffb800)}
        .abzeichen{margin-top:10px;display:inline-block;background:#FFF4D6;color:#8a5a00;border-radius:12px;padding:6px 12px;font-weight:600;font-size:14px}
        .kinder{display:flex;flex-direction:column;gap:10px}
        .kind{display:flex;align-items:center;gap:14px;background:#fff;border-radius:18px;padding:12px 16px;border:2px solid transparent}
        .kind.ich{border-color:#0E6377}
        .infos{flex:1;min-width:0}
        .kname{font-size:18px;font-weight:700}
        .ksterne{font-size:20px;font-weight:700;color:#C78A00;margin-right:6px}
        .ansehen{border:0;border-radius:12px;background:#DCECF0;color:#0E6377;font-size:14px;font-weight:600;padding:9px 14px;cursor:pointer}
        .klein{font-size:14px;color:#525B66}
        {{Heldenleiste.Css}}
        </style></head><body>{{inhalt}}
        <script>function post(a,x,p){window.chrome.webview.postMessage(JSON.stringify({aktion:a,id:x||'',preis:p||0}))}</script>
        </body></html>
        """;
}
