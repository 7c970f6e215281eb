using System.Text.Json;
using System.Text.Json.Serialization;

namespace Bildschirmzeit.Begleiter;

/// <summary>
/// Lerninhalte aus den Lern-Paketen des Dienstes, als JSON {fach: inhalt}, z. B.
/// {"lesen":{"woerter":[{"wort","bild","aehnlich":[],"anlaut"}],"luecken":[{"satz","optionen":[],"kategorie"}],
/// "ja_nein":[{"satz","wahr"}],"kurz_texte"/"lang_texte":[{"titel","bild","text","fragen":[{"frage","optionen":[]}]}],
/// "vorlese_saetze":[],"vorlese_saetze_schwer":[]}, "fakten":{"saetze":[{"satz","art":"Fakt|Meinung|Falsch","stufe","warum"}]},
/// "englisch":{"woerter":[{"en","de","bild","gruppe","art"}],"saetze":[{"en","de"}]},
/// "logik":{"raetsel":[{"raetsel","richtig","falsch":[]}]}, "geld":{"dinge":[{"emoji","name","preis","spanne"}]}};
/// in jedem Fach dazu "ausgeblendet": Sätze/Wörter/Titel, die nicht mehr kommen sollen.
/// Die letzten Pakete bleiben in einer Datei, damit sie auch nach einem Neustart da sind.
/// </summary>
internal static class ServerInhalte
{
    internal record EnglischWort(string En, string De, string Bild, int Gruppe = 1, int Art = 3);
    private record Satzpaar(string En, string De);
    private record Raetselzeile(string Raetsel, string Richtig, string[] Falsch);
    private record Ding(string Emoji, string Name, decimal Preis, string Spanne);
    private record JaNeinSatz(string Satz, bool Wahr);

    private static readonly JsonSerializerOptions Optionen = new()
    {
        PropertyNameCaseInsensitive = true, Converters = { new JsonStringEnumConverter() }
    };

    private static string Datei => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Bildschirmzeit", "lern-inhalte.json");

    public static List<FaktSatz> FaktenSaetze { get; private set; } = [];
    public static List<EnglischWort> EnglischWoerter { get; private set; } = [];
    public static List<(string En, string De)> EnglischSaetze { get; private set; } = [];
    public static List<(string raetsel, string richtig, string[] falsch)> Raetsel { get; private set; } = [];
    public static List<(string Emoji, string Name, decimal Preis, string Spanne)> GeldDinge { get; private set; } = [];
    public static List<BildWort> Woerter { get; private set; } = [];
    public static List<LueckenSatz> Luecken { get; private set; } = [];
    public static List<(string Satz, bool Wahr)> JaNein { get; private set; } = [];
    public static List<LeseText> KurzTexte { get; private set; } = [];
    public static List<LeseText> LangTexte { get; private set; } = [];
    public static List<string> VorleseSaetze { get; private set; } = [];
    public static List<string> VorleseSaetzeSchwer { get; private set; } = [];
    public static HashSet<string> Ausgeblendet { get; private set; } = [];

    /// <summary>Die zuletzt empfangenen Pakete aus der Datei (beim Start).</summary>
    public static void AusSpeicher()
    {
        try
        {
            if (File.Exists(Datei)) Uebernehmen(File.ReadAllText(Datei));
        }
        catch (Exception e) when (e is IOException or JsonException) { }
    }

    /// <summary>Neue Pakete vom Dienst: übernehmen und für den nächsten Start merken.</summary>
    public static void Empfangen(string json)
    {
        try
        {
            Uebernehmen(json);
            Directory.CreateDirectory(Path.GetDirectoryName(Datei)!);
            SichereDatei.Schreiben(Datei, json);
        }
        catch (Exception e) when (e is IOException or JsonException) { }
    }

    /// <summary>Eingebaute und Server-Inhalte zusammen, jeder Schlüssel einmal (der Server gewinnt),
    /// ohne die ausgeblendeten – außer es bliebe dann gar nichts übrig.</summary>
    public static List<T> Mit<T>(IEnumerable<T> eingebaut, IEnumerable<T> server, Func<T, string> schluessel)
    {
        var alle = server.Concat(eingebaut).DistinctBy(schluessel).ToList();
        var frei = alle.Where(x => !Ausgeblendet.Contains(schluessel(x))).ToList();
        return frei.Count > 0 ? frei : alle;
    }

    private static void Uebernehmen(string json)
    {
        var pakete = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(json) ?? [];
        List<T> Liste<T>(string fach, string schluessel) =>
            pakete.TryGetValue(fach, out var inhalt) && inhalt.ValueKind == JsonValueKind.Object
            && inhalt.TryGetProperty(schluessel, out var liste) && liste.ValueKind == JsonValueKind.Array
                ? liste.Deserialize<List<T>>(Optionen) ?? [] : [];

        FaktenSaetze = Liste<FaktSatz>("fakten", "saetze");
        EnglischWoerter = Liste<EnglischWort>("englisch", "woerter");
        EnglischSaetze = [.. Liste<Satzpaar>("englisch", "saetze").Select(s => (s.En, s.De))];
        Raetsel = [.. Liste<Raetselzeile>("logik", "raetsel").Select(r => (r.Raetsel, r.Richtig, r.Falsch))];
        GeldDinge = [.. Liste<Ding>("geld", "dinge").Select(d => (d.Emoji, d.Name, d.Preis, d.Spanne))];
        Woerter = Liste<BildWort>("lesen", "woerter");
        Luecken = Liste<LueckenSatz>("lesen", "luecken");
        JaNein = [.. Liste<JaNeinSatz>("lesen", "ja_nein").Select(s => (s.Satz, s.Wahr))];
        KurzTexte = Liste<LeseText>("lesen", "kurz_texte");
        LangTexte = Liste<LeseText>("lesen", "lang_texte");
        VorleseSaetze = Liste<string>("lesen", "vorlese_saetze");
        VorleseSaetzeSchwer = Liste<string>("lesen", "vorlese_saetze_schwer");
        Ausgeblendet = [.. pakete.Keys.SelectMany(f => Liste<string>(f, "ausgeblendet"))];
    }
}
