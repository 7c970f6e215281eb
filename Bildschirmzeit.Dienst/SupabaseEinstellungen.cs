namespace Bildschirmzeit.Dienst;

/// <summary>Adresse und öffentlicher Schlüssel des Backends (Abschnitt „Supabase“ in appsettings.json).</summary>
internal sealed class SupabaseEinstellungen
{
    public string Url { get; set; } = "";
    public string PublishableKey { get; set; } = "";
    public bool Vorhanden => !string.IsNullOrWhiteSpace(Url) && !string.IsNullOrWhiteSpace(PublishableKey);
}
