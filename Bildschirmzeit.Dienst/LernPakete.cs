namespace Bildschirmzeit.Dienst;

using System.Text.Json;
using System.Text.Json.Serialization;
using Bildschirmzeit.Gemeinsam;
using Microsoft.Extensions.Logging;

/// <summary>
/// Lern-Pakete je Fach: werden höchstens einmal pro Stunde (oder bei geänderten Fächern)
/// beim Backend abgefragt, mit den bekannten Versionen, und in einer Datei gehalten.
/// </summary>
internal class LernPakete
{
    private static readonly TimeSpan Abstand = TimeSpan.FromHours(1);

    private readonly string datei;
    private readonly Dictionary<string, Paket> pakete;
    private DateTime? zuletztGefragt;
    private string zuletztFaecher = "";

    public LernPakete(string? datei = null)
    {
        this.datei = datei ?? Datenordner.Datei("lern-pakete.json");
        pakete = SichereDatei.Lesen(this.datei, text => JsonSerializer.Deserialize<Dictionary<string, Paket>>(text))
            ?? new Dictionary<string, Paket>();
    }

    /// <summary>Die Lern-Pakete beim Backend abfragen. Gibt zurück, ob sich etwas geändert hat.</summary>
    public async Task<bool> Aktualisieren(Backend backend, string token, IReadOnlyList<string> faecher, CancellationToken stop)
    {
        var jetzt = DateTime.UtcNow;
        var faecherText = string.Join(",", faecher);
        if (faecherText == zuletztFaecher && zuletztGefragt is { } zuletzt && jetzt - zuletzt < Abstand)
        {
            return false;
        }

        zuletztGefragt = jetzt;
        zuletztFaecher = faecherText;
        try
        {
            Dictionary<string, int> versionen;
            lock (pakete)
            {
                versionen = faecher
                    .Distinct()
                    .ToDictionary(f => f, f => pakete.TryGetValue(f, out var paket) ? paket.Version : 0);
            }
            var antwort = await backend.Rpc("lern_pakete_abrufen", new RpcArgumente<Dictionary<string, int>>(versionen), token, stop);
            return Uebernehmen(faecher, antwort);
        }
        catch (Exception e) when (e is BackendFehler or HttpRequestException or TaskCanceledException or JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Antwort des Backends übernehmen. Pakete zu Fächern außerhalb von <paramref name="faecher"/> fallen weg.
    /// <c>true</c> bedeutet: etwas hat sich geändert.
    /// </summary>
    public bool Uebernehmen(IReadOnlyList<string> faecher, JsonElement antwort)
    {
        lock (pakete)
        {
            return UebernehmenGesperrt(faecher, antwort);
        }
    }

    private bool UebernehmenGesperrt(IReadOnlyList<string> faecher, JsonElement antwort)
    {
        var geaendert = false;
        foreach (var fach in pakete.Keys.Where(f => !faecher.Contains(f)).ToList())
        {
            geaendert |= pakete.Remove(fach);
        }

        if (antwort.ValueKind == JsonValueKind.Array)
        {
            foreach (var eintrag in antwort.EnumerateArray())
            {
                if (eintrag.ValueKind == JsonValueKind.Object
                    && eintrag.TryGetProperty("fach", out var f) && f.ValueKind == JsonValueKind.String
                    && eintrag.TryGetProperty("version", out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var version)
                    && eintrag.TryGetProperty("inhalt", out var inhalt) && inhalt.ValueKind == JsonValueKind.Object)
                {
                    pakete[f.GetString()!] = new Paket(version, inhalt.Clone());
                    geaendert = true;
                }
            }
        }

        if (geaendert)
        {
            try
            {
                SichereDatei.Schreiben(datei, JsonSerializer.Serialize(pakete));
            }
            catch (IOException)
            {
            }
        }
        return geaendert;
    }

    /// <summary>Die Inhalte aller Pakete je Fach als JSON.</summary>
    public string FuerBegleiter()
    {
        lock (pakete)
        {
            return JsonSerializer.Serialize(pakete.ToDictionary(p => p.Key, p => p.Value.Inhalt));
        }
    }

    /// <summary>Der Befehl, der die Lerndaten an den Begleiter übergibt.</summary>
    public Befehl Befehl() => new(BefehlsArt.LernPakete, null, FuerBegleiter(), false, null, null, null, null, null);

    /// <summary>Ein Lern-Paket mit seiner Version.</summary>
    public record Paket(int Version, JsonElement Inhalt);
}
