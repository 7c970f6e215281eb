// Ersatz für Microsoft.Web.WebView2.Core (Edge WebView2): kein Darstellen. Jede Seite wird in eine Datei im
// Temp-Ordner geschrieben (der Pfad wird ausgegeben), jede Nachricht an die Seite ausgegeben; eine JSON-Nachricht je
// Zeile der Standardeingabe geht an die zuletzt gezeigte Seite, als hätte sie sie geschickt.
// Nur die Glieder, die das Projekt aufruft, dazu Zuletzt/Seite/Gesendet/Empfangen zum Nachsehen in Tests und Versuchen.
using System.Diagnostics;
using System.Text;

namespace Microsoft.Web.WebView2.Core;

public class CoreWebView2
{
    private static int nummer;
    private static Thread? leser;
    private readonly Control steuerelement;

    internal CoreWebView2(Control steuerelement) => this.steuerelement = steuerelement;

    private static readonly List<CoreWebView2> gezeigt = [];

    /// <summary>Die offene Seite, die zuletzt gezeigt wurde (an sie gehen die Zeilen der Standardeingabe).</summary>
    public static CoreWebView2? Zuletzt
    {
        get { lock (gezeigt) return gezeigt.LastOrDefault(s => !s.steuerelement.IsDisposed); }
    }

    /// <summary>Das HTML der zuletzt gezeigten Seite.</summary>
    public string? Seite { get; private set; }

    /// <summary>Alle Nachrichten, die an die Seite geschickt wurden.</summary>
    public List<string> Gesendet { get; } = [];

    public CoreWebView2Settings Settings { get; } = new();

    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
    public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
#pragma warning disable CS0067 // ohne Darstellung öffnet keine Seite Fenster und fragt nach keiner Berechtigung
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
    public event EventHandler<CoreWebView2PermissionRequestedEventArgs>? PermissionRequested;
#pragma warning restore CS0067

    public void NavigateToString(string htmlContent)
    {
        var start = new CoreWebView2NavigationStartingEventArgs(
            "data:text/html;charset=utf-8;base64," + Convert.ToBase64String(Encoding.UTF8.GetBytes(htmlContent)));
        NavigationStarting?.Invoke(this, start);
        if (start.Cancel) return;
        Seite = htmlContent;
        lock (gezeigt)
        {
            gezeigt.Remove(this);
            gezeigt.Add(this);
        }
        var ordner = Path.Combine(Path.GetTempPath(), "webview2-ersatz-" + Process.GetCurrentProcess().Id);
        Directory.CreateDirectory(ordner);
        var datei = Path.Combine(ordner, $"seite-{Interlocked.Increment(ref nummer)}.html");
        File.WriteAllText(datei, htmlContent);
        Console.WriteLine("[WebView2] Seite: " + datei);
        NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs());
        EingabeLesen();
    }

    public void PostWebMessageAsJson(string webMessageAsJson)
    {
        Gesendet.Add(webMessageAsJson);
        Console.WriteLine("[WebView2] an die Seite: " + webMessageAsJson);
    }

    /// <summary>Löst WebMessageReceived aus, als hätte die Seite <paramref name="json"/> geschickt.</summary>
    public void Empfangen(string json)
    {
        Console.WriteLine("[WebView2] von der Seite: " + json);
        WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(json));
    }

    // Einmal je Prozess: Zeilen der Standardeingabe im Takt der Oberfläche an die zuletzt gezeigte Seite.
    private static void EingabeLesen()
    {
        if (leser != null) return;
        leser = new Thread(() =>
        {
            using var eingabe = new StreamReader(Console.OpenStandardInput());
            while (eingabe.ReadLine() is { } zeile)
            {
                var json = zeile.Trim();
                if (json.Length == 0) continue;
                try
                {
                    if (Zuletzt is not { } seite) throw new InvalidOperationException();
                    seite.steuerelement.BeginInvoke(new Action(() => seite.Empfangen(json)));
                }
                catch (Exception fehler) when (fehler is InvalidOperationException or ObjectDisposedException)
                {
                    Console.WriteLine("[WebView2] keine Seite offen: " + zeile);
                }
            }
        }) { IsBackground = true, Name = "WebView2-Ersatz" };
        leser.Start();
    }
}

public class CoreWebView2Environment
{
    internal static bool Fehlt => Environment.GetEnvironmentVariable("WEBVIEW2_FEHLT") == "1";

    public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null) =>
        Fehlt ? Task.FromException<CoreWebView2Environment>(new WebView2RuntimeNotFoundException())
              : Task.FromResult(new CoreWebView2Environment(userDataFolder));

    // Wie die echte Laufzeit legt die Umgebung ihren Datenordner an.
    private CoreWebView2Environment(string? datenordner)
    {
        if (datenordner is not null) Directory.CreateDirectory(datenordner);
    }
}

public class WebView2RuntimeNotFoundException() : Exception("Die WebView2-Laufzeit ist nicht installiert.");

public class CoreWebView2Settings
{
    public bool AreDevToolsEnabled { get; set; } = true;
    public bool AreDefaultContextMenusEnabled { get; set; } = true;
    public bool IsZoomControlEnabled { get; set; } = true;
    public bool IsStatusBarEnabled { get; set; } = true;
    public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
}

public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
{
    private readonly string nachricht;
    internal CoreWebView2WebMessageReceivedEventArgs(string nachricht) => this.nachricht = nachricht;
    public string TryGetWebMessageAsString() => nachricht;
}

public class CoreWebView2NavigationStartingEventArgs : EventArgs
{
    internal CoreWebView2NavigationStartingEventArgs(string uri) => Uri = uri;
    public string Uri { get; }
    public bool Cancel { get; set; }
}

public class CoreWebView2NavigationCompletedEventArgs : EventArgs;

public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
{
    public bool Handled { get; set; }
}

public class CoreWebView2PermissionRequestedEventArgs : EventArgs
{
    public CoreWebView2PermissionKind PermissionKind { get; }
    public CoreWebView2PermissionState State { get; set; }
}

public enum CoreWebView2PermissionKind { UnknownPermission, Microphone, Camera }

public enum CoreWebView2PermissionState { Default, Allow, Deny }
