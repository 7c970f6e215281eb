namespace Bildschirmzeit.Dienst;

using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

/// <summary>Spricht mit dem Backend: Anmeldung erneuern (auth) und Funktionen aufrufen (rest/v1/rpc).</summary>
internal sealed class Backend(SupabaseEinstellungen einstellungen)
{
    private static readonly HttpClient web = new() { Timeout = TimeSpan.FromSeconds(30) };

    public async Task<Anmeldung> Erneuern(string refreshToken, CancellationToken stop)
    {
        var antwort = await Senden("auth/v1/token?grant_type=refresh_token", new { refresh_token = refreshToken }, null, stop);
        return new Anmeldung(antwort.GetProperty("access_token").GetString()!, antwort.GetProperty("refresh_token").GetString()!,
            antwort.GetProperty("expires_in").GetInt32());
    }

    public Task<JsonElement> Rpc(string name, object args, string token, CancellationToken stop = default) =>
        Senden($"rest/v1/rpc/{name}", args, token, stop);

    private async Task<JsonElement> Senden(string pfad, object inhalt, string? token, CancellationToken stop)
    {
        using var anfrage = new HttpRequestMessage(HttpMethod.Post, $"{einstellungen.Url.TrimEnd('/')}/{pfad}")
        {
            Content = new StringContent(JsonSerializer.Serialize(inhalt, inhalt.GetType()), Encoding.UTF8, "application/json")
        };
        anfrage.Headers.Add("apikey", einstellungen.PublishableKey);
        if (token is not null)
            anfrage.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var antwort = await web.SendAsync(anfrage, stop);
        var text = await antwort.Content.ReadAsStringAsync(stop);
        if (!antwort.IsSuccessStatusCode)
            throw new BackendFehler(FehlerText(text) ?? $"Der Server antwortet mit Fehler {(int)antwort.StatusCode}.");
        using var dokument = JsonDocument.Parse(string.IsNullOrWhiteSpace(text) ? "null" : text);
        return dokument.RootElement.Clone();
    }

    /// <summary>Das Feld „message“ einer Fehlerantwort (PostgREST).</summary>
    private static string? FehlerText(string text)
    {
        try
        {
            using var dokument = JsonDocument.Parse(text);
            return dokument.RootElement.ValueKind == JsonValueKind.Object && dokument.RootElement.TryGetProperty("message", out var m)
                ? m.GetString() : null;
        }
        catch (JsonException) { return null; }
    }
}

/// <summary>Eine frische Anmeldung: Zugriffs-Token, neues Refresh-Token und Gültigkeit in Sekunden.</summary>
internal sealed record Anmeldung(string AccessToken, string RefreshToken, int GueltigSekunden);

/// <summary>Der Server hat abgelehnt; die Nachricht ist für das Kind lesbar.</summary>
internal sealed class BackendFehler(string nachricht) : Exception(nachricht);

/// <summary>Das eine Argument von lern_pakete_abrufen.</summary>
internal sealed record RpcArgumente<T>(T p_versionen);
