// Ersatz für Microsoft.Web.WebView2.WinForms.WebView2 (das Edge-Steuerelement): zeigt nichts an; die Seiten und
// Nachrichten hält CoreWebView2 fest. Nur die Glieder, die das Projekt aufruft.
using System.Drawing;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

public class WebView2 : Control
{
    /// <summary>Erst nach EnsureCoreWebView2Async da.</summary>
    public CoreWebView2 CoreWebView2 { get; private set; } = null!;

    public Color DefaultBackgroundColor
    {
        get => BackColor;
        set => BackColor = value;
    }

    /// <summary>Mit WEBVIEW2_FEHLT=1 tut es so, als fehle die Laufzeit.</summary>
    public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
    {
        if (CoreWebView2Environment.Fehlt) return Task.FromException(new WebView2RuntimeNotFoundException());
        CoreWebView2 ??= new CoreWebView2(this);
        return Task.CompletedTask;
    }
}
