using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace Bildschirmzeit.Begleiter;

/// <summary>
/// Einheitliches Design: das Tokens.css-Styling samt Figtree-Schrift wird in
/// jedes Begleiter-HTML eingespielt. Die Schrift liegt als Ressource bei, die
/// Schnitte werden als Data-URI eingebettet – kein CDN.
/// </summary>
internal static class Design
{
    // Vier Schnitte der Figtree-Schrift (500/600/700/800).
    private static readonly (string Datei, int Gewicht)[] Schnitte =
    {
        ("Figtree-500.ttf", 500),
        ("Figtree-600.ttf", 600),
        ("Figtree-700.ttf", 700),
        ("Figtree-800.ttf", 800),
    };

    private static string? css;

    private static byte[] Lesen(string datei)
    {
        using var strom = typeof(Design).Assembly.GetManifestResourceStream(
            "Bildschirmzeit.Begleiter.Schrift." + datei)!;
        using var puffer = new MemoryStream();
        strom.CopyTo(puffer);
        return puffer.ToArray();
    }

    /// <summary>Alle vier Schnitte (Gewicht 500 … 800) als Data-URI plus die Design-Variablen und Regeln.</summary>
    public static string Css => css ??=
        string.Concat(Schnitte.Select(s =>
            $"@font-face{{font-family:Figtree;font-weight:{(s.Gewicht == 500 ? "400 500" : s.Gewicht.ToString())};" +
            $"src:url(data:font/ttf;base64,{Convert.ToBase64String(Lesen(s.Datei))}) format('truetype')}}"))
        + ":root{--surface-page:#f2f7f9;--surface-card:#fff;--surface-raised:#f7fafb;--line:#e1e6ea;--ink:#15191e;--ink-muted:#525b66;--accent:#0e6377;--accent-tint:#dcecf0;--sun:#ffc83d;--sun-tint:#fff4d6;--sun-ink:#8a5a00;--success:#27702b;--success-tint:#e2f3e3;--warning:#a35200;--warning-tint:#ffefd9;--danger:#b3261e;--hero-deep:#0b3d49;--hero-night:#062830}"
        + "body,button,input{font-family:Figtree,'Segoe UI',sans-serif}"
        + ":focus-visible{outline:3px solid #0e6377;outline-offset:3px;box-shadow:0 0 0 6px rgba(255,200,61,.55)}"
        + "@media (prefers-reduced-motion:reduce){*{transition-duration:.01ms!important;animation-duration:.01ms!important;animation-iteration-count:1!important}}";

    /// <summary>Fügt das Design am Anfang des ersten &lt;style&gt;-Blocks eines HTML-Dokuments ein.</summary>
    public static string Mit(string html)
    {
        int style = html.IndexOf("<style>", StringComparison.Ordinal);
        return style >= 0 ? html.Insert(style + "<style>".Length, Css) : html;
    }

    // Private Schriftsammlung für das Zeichnen mit GDI+.
    private static readonly PrivateFontCollection Sammlung = new();

    // Die Datei-Puffer müssen ein Leben lang bleiben: PrivateFontCollection
    // bettet die Daten nicht ein (AddMemoryFont), der Puffer ist hier zu halten.
    private static readonly List<IntPtr> Speicher = new();

    [DllImport("gdi32.dll")]
    private static extern IntPtr AddFontMemResourceEx(IntPtr daten, uint laenge, IntPtr reserviert, ref uint anzahl);

    private static bool geladen;
    private static FontFamily? figtree, figtreeFett;

    /// <summary>
    /// Lädt beim ersten Aufruf die Schnitte 500 und 800 und gibt die Schriftfamilie
    /// zurück; scheitert das Laden, sind beide Werte null.
    /// </summary>
    public static (FontFamily Schrift, FontFamily? Fett) Familien()
    {
        if (!geladen)
        {
            geladen = true;
            try
            {
                foreach (var (datei, gewicht) in Schnitte.Where(s => s.Gewicht == 500 || s.Gewicht == 800))
                {
                    var bytes = Lesen(datei);
                    var zeiger = Marshal.AllocCoTaskMem(bytes.Length);
                    Marshal.Copy(bytes, 0, zeiger, bytes.Length);
                    Speicher.Add(zeiger);
                    uint anzahl = 0;
                    AddFontMemResourceEx(zeiger, (uint)bytes.Length, IntPtr.Zero, ref anzahl);
                    Sammlung.AddMemoryFont(zeiger, bytes.Length);
                }
                figtree = Sammlung.Families.FirstOrDefault();
                figtreeFett = figtree;
            }
            catch
            {
                // Die Schrift ist rein dekorativ.
                figtreeFett = figtree = null;
            }
        }
        return (figtree!, figtreeFett);
    }
}
