using System.Net;
using System.Text.Json;
using Bildschirmzeit.Gemeinsam;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Bildschirmzeit.Begleiter;

/// <summary>
/// Die Seite der Vollbildfenster (Auswahl, Zeit ist um) in einer WebView2. Ein Klick
/// auf der Seite meldet seine Aktion; lädt WebView2 nicht, zeigt das Fenster seine Karte.
/// </summary>
internal sealed class VollbildSeite : UserControl
{
    private readonly Func<string> html;
    private readonly Action<string> aktion;
    private readonly Action ohneWebView;
    private readonly WebView2 browser = new() { Dock = DockStyle.Fill };
    private bool bereit;

    public VollbildSeite(Func<string> html, Action<string> aktion, Action ohneWebView)
    {
        this.html = html;
        this.aktion = aktion;
        this.ohneWebView = ohneWebView;
        Dock = DockStyle.Fill;
        BackColor = Color.FromArgb(11, 61, 73);
        browser.DefaultBackgroundColor = BackColor;
        Controls.Add(browser);
    }

    public async Task Starten()
    {
        try
        {
            await Browser.Einrichten(browser);
            var c = browser.CoreWebView2;
            c.Settings.AreDevToolsEnabled = false;
            c.Settings.AreDefaultContextMenusEnabled = false;
            c.Settings.IsZoomControlEnabled = false;
            c.Settings.IsStatusBarEnabled = false;
            c.WebMessageReceived += (_, e) =>
            {
                using var doc = JsonDocument.Parse(e.TryGetWebMessageAsString());
                if (doc.RootElement.TryGetProperty("aktion", out var a) && a.ValueKind == JsonValueKind.String)
                    aktion(a.GetString()!);
            };
            c.NewWindowRequested += (_, e) => e.Handled = true;
            c.NavigationStarting += (_, e) =>
            {
                if (e.Uri.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                    || e.Uri.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
                    e.Cancel = true;
            };
            bereit = true;
            Neu();
        }
        catch (WebView2RuntimeNotFoundException)
        {
            Visible = false;
            ohneWebView();
        }
    }

    /// <summary>Baut die Seite mit den neuesten Daten neu auf.</summary>
    public void Neu()
    {
        if (bereit) browser.CoreWebView2.NavigateToString(Design.Mit(html()));
    }

    /// <summary>Die erste Wahl des Tages: lernen oder spielen.</summary>
    public static string Auswahl(string name, LernStand lernen, int? restSekunden, List<AufgabeInfo> aufgaben, WeltStand? welt)
    {
        var noch = restSekunden is int sekunden
            ? $"Du hast heute noch {Math.Max(0, (sekunden + 59) / 60)} Minuten Bildschirmzeit."
            : "Was möchtest du als Erstes machen?";
        return Seite($"Hallo, {name}!", $"{noch}<br>Möchtest du dir zuerst Spielzeit dazuverdienen?", welt,
            Knopf("lernen", "Lernen &amp; Spielzeit verdienen", "sonne")
            + Klein($"{lernen.Minuten} Minuten lernen = {lernen.BonusMinuten} Minuten Spielzeit extra")
            + Knopf("spielen", "Nein, ich möchte jetzt spielen", "hell")
            + Klein("Deine Bildschirmzeit startet nach der Auswahl."));
    }

    /// <summary>Die Zeit ist um: was man noch tun kann, um Zeit dazuzuverdienen.</summary>
    public static string Verdienen(string name, LernStand? lernen, List<AufgabeInfo> aufgaben, WeltStand? welt)
    {
        var offene = aufgaben.Count(a => a.Status is null or "abgelehnt");
        var knoepfe = "";
        if (lernen is { Aktiv: true, BonusModuleUebrig: > 0 })
            knoepfe += Knopf("lernen", "Lernen &amp; Zeit verdienen", "sonne")
                + Klein($"{lernen.Minuten} Minuten lernen = {lernen.BonusMinuten} Minuten Spielzeit · heute noch {lernen.BonusModuleUebrig}×");
        if (lernen is { Challenges: true, ChallengesUebrig: > 0 })
            knoepfe += Knopf("challenge", $"Challenge machen ({lernen.ChallengesUebrig})", "hell");
        if (offene > 0) knoepfe += Knopf("aufgaben", $"Familienaufgabe melden ({offene})", "hell");
        if (aufgaben.Any(a => a.Status == "offen"))
            knoepfe += Klein("Deine Eltern schauen sich gerade eine erledigte Aufgabe an …");
        knoepfe += Knopf("anfrage", "Mehr Zeit anfragen", "hell") + Knopf("fertig", "Für heute fertig", "weiss");
        return Seite($"Zeit ist um, {name}!",
            "Deine Bildschirmzeit für heute ist aufgebraucht.<br>Du kannst dir aber noch Zeit dazuverdienen:", welt, knoepfe);
    }

    private static string Knopf(string aktion, string text, string art) =>
        $"<button class={art} onclick=\"post('{aktion}')\">{text}</button>";

    private static string Klein(string text) => $"<p class=klein>{WebUtility.HtmlEncode(text)}</p>";

    private static string Seite(string titel, string frage, WeltStand? welt, string knoepfe) => $$"""
        <!doctype html><html lang=de><head><meta charset=utf-8><style>
        html,body{margin:0;height:100%;background:var(--hero-deep);color:var(--ink);user-select:none}
        body{display:flex;align-items:center;justify-content:center}
        .karte{width:560px;background:var(--surface-page);border-radius:32px;padding:34px 48px 26px;text-align:center}
        h1{margin:0 0 12px;font-size:38px;font-weight:800}
        p{margin:0 0 18px;color:var(--ink-muted);font-size:18px}
        p.klein{margin:6px 0 12px;font-size:14px}
        .sterne{display:inline-block;background:var(--sun-tint);color:var(--sun-ink);border-radius:999px;padding:4px 14px;font-weight:800}
        button{display:block;width:100%;border:0;border-radius:22px;margin-top:12px;padding:20px;font-size:20px;font-weight:800;cursor:pointer}
        .sonne{background:var(--sun);color:var(--ink);font-size:24px;padding:26px}
        .hell{background:var(--accent-tint);color:var(--accent)}
        .weiss{background:#fff;color:var(--ink-muted);font-size:16px}
        </style></head><body><div class=karte>
        <h1>{{WebUtility.HtmlEncode(titel)}}</h1><p>{{frage}}</p>
        {{(welt is null ? "" : $"<p class=sterne>★ {welt.Sterne} Sterne</p>")}}
        {{knoepfe}}
        </div><script>function post(a){window.chrome.webview.postMessage(JSON.stringify({aktion:a}))}</script></body></html>
        """;
}
