/*
 * Keeps a marked block of blocking entries for payment and game-store domains in the hosts file
 * switched on or off. Anwenden skips the work when the requested state is already recorded or a
 * retry wait is still running. Schreiben rebuilds the whole file text: OhneAbschnitt strips any
 * existing block, and when switching on a fresh block is appended. The file is written only if the
 * text differs, and only then is the DNS resolver cache flushed. The static fields angewendet and
 * naechsterVersuch carry this state between calls; Entfernen neither reads nor updates them.
 */
namespace Bildschirmzeit.Dienst;

using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;

/// <summary>
/// Sperrt Zahlungsplattformen und Spieleläden über einen eigenen Abschnitt in der hosts-Datei.
/// So gilt die Sperre für alle Browser und auch für Spielstarter. Nach einem Schreibfehler
/// wird frühestens nach einer Minute erneut versucht.
/// </summary>
internal static class Kaufschutz
{
    public static void Anwenden(bool an, ILogger log)
    {
        // angewendet starts as null, so the first call always proceeds. For one minute after a
        // failure, every call returns here even when the requested state differs.
        if (an == angewendet || DateTime.UtcNow < naechsterVersuch)
        {
            return;
        }

        try
        {
            if (Schreiben(an))
            {
                DnsCacheLeeren();
                log.LogInformation("Kaufschutz {Stand}", an ? "eingeschaltet" : "ausgeschaltet");
            }

            // The state is recorded even when the file already matched, so repeated calls with the
            // same value do not read the file again.
            angewendet = an;
        }
        catch (Exception e)
        {
            // angewendet stays unchanged here, so the first call after the minute retries the
            // write.
            naechsterVersuch = DateTime.UtcNow.AddMinutes(1);
            log.LogWarning(e, "Kaufschutz konnte nicht geschrieben werden");
        }
    }

    /// <summary>
    /// Den eigenen Abschnitt vollständig entfernen.
    /// </summary>
    public static void Entfernen()
    {
        // Exceptions from Schreiben reach the caller here, unlike in Anwenden.
        if (Schreiben(false))
        {
            DnsCacheLeeren();
        }
    }

    private static bool Schreiben(bool an)
    {
        // A missing file is treated as empty text, so switching on creates the file with only the
        // block.
        var alt = File.Exists(Datei) ? File.ReadAllText(Datei) : "";
        var neu = OhneAbschnitt(alt);
        if (an)
        {
            var block = new System.Text.StringBuilder().AppendLine().AppendLine(Anfang);
            foreach (var seite in Seiten)
            {
                // Each domain gets an IPv4 and an IPv6 entry, so lookups over either protocol
                // resolve to an unspecified address.
                block.AppendLine($"0.0.0.0 {seite}").AppendLine($":: {seite}");
            }
            // Trailing whitespace is dropped and the block starts with an empty line, leaving one
            // blank line before the start marker.
            neu = neu.TrimEnd() + Environment.NewLine + block.AppendLine(Ende);
        }

        // For example, switching off when no block exists returns the text unchanged, so nothing
        // is written or flushed.
        if (neu == alt)
        {
            return false;
        }

        if (File.Exists(Datei))
        {
            // The read-only attribute is cleared first, because writing to a read-only file fails.
            File.SetAttributes(Datei, File.GetAttributes(Datei) & ~FileAttributes.ReadOnly);
        }
        // UTF-8 without a byte order mark, so no extra bytes land before the first hosts entry.
        File.WriteAllText(Datei, neu, new System.Text.UTF8Encoding(false));
        return true;
    }

    /// <summary>
    /// Den eigenen Abschnitt entfernen; fehlt die Endmarke, wird bis zum Dateiende entfernt.
    /// </summary>
    private static string OhneAbschnitt(string text)
    {
        var von = text.IndexOf(Anfang, StringComparison.Ordinal);
        if (von < 0)
        {
            return text;
        }
        // The search for the end marker starts at the start marker, so an end marker appearing
        // earlier in the text is ignored.
        var bis = text.IndexOf(Ende, von, StringComparison.Ordinal);
        bis = bis < 0 ? text.Length : bis + Ende.Length;
        // The text before the block loses trailing whitespace and the text after it loses leading
        // line breaks; the two are joined by one newline, and the result ends with exactly one
        // newline.
        return (text[..von].TrimEnd() + Environment.NewLine + text[bis..].TrimStart('\r', '\n')).TrimEnd() + Environment.NewLine;
    }

    [DllImport("dnsapi.dll", EntryPoint = "DnsFlushResolverCache")]
    private static extern bool DnsCacheLeeren();

    /// <summary>Pfad der hosts-Datei.</summary>
    internal static string Datei { get; set; } = Path.Combine(Environment.SystemDirectory, "drivers", "etc", "hosts");

    private static bool? angewendet;
    private static DateTime naechsterVersuch;

    /// <summary>
    /// The markers are matched ordinally. A block written with different marker text would not be
    /// found and removed.
    /// </summary>
    private const string Anfang = "# >>> Dalrolix Kaufschutz (automatisch verwaltet – bitte nicht ändern)";
    private const string Ende = "# <<< Dalrolix Kaufschutz";

    private static readonly string[] Seiten =
    [
        "paypal.com", "www.paypal.com", "paypal.me", "www.paypal.me",
        "klarna.com", "www.klarna.com", "pay.klarna.com",
        "sofort.com", "www.sofort.com",
        "pay.google.com", "payments.google.com", "pay.amazon.de", "pay.amazon.com", "payments.amazon.de",
        "paysafecard.com", "www.paysafecard.com", "my.paysafecard.com",
        "store.steampowered.com", "checkout.steampowered.com",
        "store.epicgames.com", "secure.xsolla.com", "pay.xsolla.com",
        "store.playstation.com", "buy.itunes.apple.com", "play.google.com",
        "store.ubisoft.com", "shop.battle.net",
        "g2a.com", "www.g2a.com", "eneba.com", "www.eneba.com",
        "kinguin.net", "www.kinguin.net", "instant-gaming.com", "www.instant-gaming.com",
        "mmoga.de", "www.mmoga.de",
    ];
}
