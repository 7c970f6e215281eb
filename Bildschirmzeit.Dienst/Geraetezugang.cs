namespace Bildschirmzeit.Dienst;

using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>Die Kopplung mit der Eltern-App: geraet.json im Datenordner, vom Setup geschrieben.</summary>
internal sealed class Geraetezugang
{
    [JsonPropertyName("geraet_id")]
    public Guid GeraetId { get; set; }

    [JsonPropertyName("refresh_token")]
    public string RefreshToken { get; set; } = "";

    private static string Datei => Datenordner.Datei("geraet.json");

    /// <summary>null = nicht gekoppelt oder unlesbar.</summary>
    public static Geraetezugang? Laden() =>
        SichereDatei.Lesen(Datei, text => JsonSerializer.Deserialize<Geraetezugang>(text)) is { RefreshToken.Length: > 0 } zugang ? zugang : null;

    public void Speichern() => SichereDatei.Schreiben(Datei, JsonSerializer.Serialize(this));
}
