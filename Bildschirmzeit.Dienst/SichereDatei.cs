namespace Bildschirmzeit.Dienst;

using System.Text.Json;

/// <summary>
/// Sicheres Schreiben und Lesen kleiner Datendateien. Geschrieben wird zuerst in eine
/// Nebendatei (<c>.neu</c>) im selben Ordner und erst danach umbenannt, damit nie eine
/// halbgeschriebene Datei am Ziel landet.
/// </summary>
internal static class SichereDatei
{
    public static void Schreiben(string pfad, string inhalt)
    {
        var nebendatei = pfad + ".neu";
        File.WriteAllText(nebendatei, inhalt);
        File.Move(nebendatei, pfad, true);
    }

    /// <summary>
    /// Liest eine Datei und wandelt sie mit <paramref name="umwandeln"/> um. <c>null</c> heißt
    /// „nicht da oder unlesbar“. Eine unlesbare Datei wird in <c>absturz.txt</c> vermerkt und,
    /// wenn <paramref name="kaputtBeiseitelegen"/> gesetzt ist, nach <c>*.kaputt</c> verschoben.
    /// </summary>
    public static T? Lesen<T>(string pfad, Func<string, T?> umwandeln, bool kaputtBeiseitelegen = true) where T : class
    {
        if (!File.Exists(pfad))
        {
            return null;
        }

        try
        {
            return umwandeln(File.ReadAllText(pfad));
        }
        catch (Exception e) when (e is JsonException or IOException or NotSupportedException or ArgumentException or FormatException)
        {
            try
            {
                File.AppendAllText(
                    Datenordner.Datei("absturz.txt"),
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} Unlesbare Datei {Path.GetFileName(pfad)}: {e.Message}{Environment.NewLine}");
                if (kaputtBeiseitelegen)
                {
                    File.Move(pfad, pfad + ".kaputt", true);
                }
            }
            catch (IOException)
            {
            }

            return null;
        }
    }
}
