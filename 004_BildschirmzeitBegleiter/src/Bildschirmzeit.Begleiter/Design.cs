using System.Collections.Generic;
using System.Drawing.Text;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Bildschirmzeit.Begleiter;

/// <summary>
/// Die Gestaltung: ein Stil-Bogen, den jede Karte teilt. Die Fläche liegt
/// kühl und ruhig im Hintergrund, Karten erheben sich auf einer zartgrauen
/// Fläche; das Salbei ist zurückgenommen, das Sonnengelb haucht dort, wo es
/// leuchtet sein soll.
///
/// Die Schrift liegt in der Anwendung selbst: Figtree, in ihre Schnitte
/// gefaltet, wird zur Laufzeit in den Speicher geholt (die Ansichten kennen sie
/// als Daten, WinForms als Font-Objekt), ohne die Datei berühren zu müssen.
/// </summary>
internal static class Design
{
    /// <summary>Der gemeinsame Stil-Bogen, jedem Bogen voran gestellt.</summary>
    public static string Css
    {
        get
        {
            if (css is not null) return css;
            var bogen = string.Concat(Schnitte.Select(s =>
                $"@font-face{{font-family:Figtree;font-weight:{(s.Gewicht == 500 ? "400 500" : s.Gewicht.ToString())};" +
                $"src:url(data:font/ttf;base64,{Convert.ToBase64String(Lesen(s.Datei))}) format('truetype')}}"));
            return css = bogen +
                ":root{" +
                "--surface-page:#f2f7f9;--surface-card:#fff;--surface-raised:#f7fafb;" +
                "--line:#e1e6ea;" +
                "--ink:#15191e;--ink-muted:#525b66;--accent:#0e6377;" +
                "--accent-tint:#dcecf0;--sun:#ffc83d;--sun-tint:#fff4d6;--sun-ink:#8a5a00;" +
                "--success:#27702b;--success-tint:#e2f3e3;--warning:#a35200;--warning-tint:#ffefd9;--danger:#b3261e;" +
                "--hero-deep:#0b3d49;--hero-night:#062830}" +
                // Alle Stellen, die ihre Schrift anders laden, folgen der Hausschrift.
                "body,button,input{font-family:Figtree,'Segoe UI',sans-serif}" +
                ":focus-visible{outline:3px solid #0e6377;outline-offset:3px;box-shadow:0 0 0 6px rgba(255,200,61,.55)}" +
                // Wer weniger Bewegung wünscht, bekommt Übergänge und Animationen
                // praktisch ohne Dauer und ohne Wiederholung.
                "@media (prefers-reduced-motion:reduce){*{transition-duration:.01ms!important;" +
                "animation-duration:.01ms!important;animation-iteration-count:1!important}}";
        }
    }

    private static readonly (string Datei, int Gewicht)[] Schnitte = { ("Figtree-500.ttf", 500), ("Figtree-600.ttf", 600), ("Figtree-700.ttf", 700), ("Figtree-800.ttf", 800) };
    private static readonly PrivateFontCollection Sammlung = new();
    private static readonly List<nint> Speicher = new();
    private static string? css;

    /// <summary>Die zwei Schnitte für WinForms, einmalig aus dem Speicher geholt.</summary>
    public static (FontFamily Normal, FontFamily? Fett) Familien()
    {
        if (geladen) return (figtree!, figtreeFett);
        geladen = true;
        try
        {
            foreach (var datei in new[] { "Figtree-500.ttf", "Figtree-800.ttf" })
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
            figtreeFett = null;
            figtree = null;
        }
        return (figtree!, figtreeFett);
    }
    private static bool geladen;
    private static FontFamily? figtree;
    private static FontFamily? figtreeFett;

    /// <summary>Der Stil-Bogen den Ansichten voran gestellt, so dass sie in der Hausschrift stehen.</summary>
    public static string Mit(string html)
    {
        var kopf = html.IndexOf("<style>", StringComparison.Ordinal);
        return kopf < 0 ? html : html.Insert(kopf + 7, Css);
    }

    private static byte[] Lesen(string datei)
    {
        using var strom = typeof(Design).Assembly
            .GetManifestResourceStream("Bildschirmzeit.Begleiter.Schrift." + datei)!;
        using var speicher = new MemoryStream();
        strom.CopyTo(speicher);
        return speicher.ToArray();
    }

    [DllImport("gdi32.dll")]
    private static extern nint AddFontMemResourceEx(nint daten, uint laenge, nint reserviert, ref uint anzahl);
}
