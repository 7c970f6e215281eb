using System.Text.Json;

namespace Bildschirmzeit.Gemeinsam;

/// <summary>
/// Das Format der Zeilen, die zwischen den beiden Seiten fließen.
/// Eine Zeile ist ein JSON-Gegenstand auf einer Zeile.
/// </summary>
public static class Leitung
{
    public const string Name = "Bildschirmzeit";

    /// So lange wartet der Begleiter auf den Dienst, bevor er es neu versucht.
    public const int VerbindungsTimeoutMs = 5000;

    /// Eine Nachricht als Zeile.
    public static string AlsZeile<T>(T nachricht) =>
        JsonSerializer.Serialize(nachricht);

    /// Eine Zeile als Nachricht; wirft, ist die Zeile kaputt.
    public static T? Lesen<T>(string zeile) =>
        JsonSerializer.Deserialize<T>(zeile);
}
