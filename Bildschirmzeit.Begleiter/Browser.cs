using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Bildschirmzeit.Begleiter;

/// <summary>Gemeinsamer Start der WebView2-Seiten.</summary>
internal static class Browser
{
    /// <summary>
    /// Startet die WebView2 mit eigenem Datenordner im Benutzerprofil (neben dem Programm darf nicht
    /// geschrieben werden). Fehlt die Laufzeit, wirft es WebView2RuntimeNotFoundException.
    /// </summary>
    public static async Task Einrichten(WebView2 browser)
    {
        var umgebung = await CoreWebView2Environment.CreateAsync(null, Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Bildschirmzeit", "WebView2"));
        await browser.EnsureCoreWebView2Async(umgebung);
    }
}
