namespace Bildschirmzeit.Dienst;

using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using Bildschirmzeit.Gemeinsam;

/// <summary>
/// Die Regeln der Eltern: vom Server (regeln-vom-server.json) oder, ohne Kopplung, aus regeln.json.
/// Dazu die heutigen Zähler (Bonus, Module, Zusatzminuten), die der Dienst selbst mitführt.
/// </summary>
internal sealed class Regeln
{
    private static readonly JsonSerializerOptions optionen = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        WriteIndented = true,
    };

    public int? TageslimitMinuten { get; set; }
    public Dictionary<string, int> AppLimitsMinuten { get; set; } = new();
    public List<string> GesperrteApps { get; set; } = new();
    public List<Sperrzeit> Sperrzeiten { get; set; } = new();
    public bool Kaufschutz { get; set; }
    public bool Vollversion { get; set; }
    public int BonusMinuten { get; set; }
    public int ModuleHeute { get; set; }
    public int BonusModuleHeute { get; set; }
    public int ZusatzMinuten { get; set; }
    public LernEinstellungen? Lernen { get; set; }
    public List<AufgabeInfo> Aufgaben { get; set; } = new();
    public List<ErinnerungInfo> Erinnerungen { get; set; } = new();
    public DateTimeOffset? UpdateAngefordert { get; set; }

    /// <summary>Die Lernfächer, wenn Lernen eingeschaltet ist, sonst keine.</summary>
    [JsonIgnore]
    public IReadOnlyList<string> LernenFaecher => Lernen is { Aktiv: true } lernen ? lernen.Faecher : [];

    /// <summary>Tageslimit samt Bonus- und Zusatzminuten in Sekunden; null = kein Limit.</summary>
    [JsonIgnore]
    public int? TageslimitSekunden => TageslimitMinuten is { } minuten ? (minuten + BonusMinuten + ZusatzMinuten) * 60 : null;

    /// <summary>Beginn der nächsten Sperrzeit heute ab <paramref name="jetzt"/>, sonst null.</summary>
    public DateTime? SchlussHeuteAb(DateTime jetzt)
    {
        var tag = Wochentag(jetzt);
        DateTime? schluss = null;
        foreach (var sperre in Sperrzeiten.Where(s => s.Tage.Contains(tag)))
        {
            if (TimeSpan.TryParse(sperre.Von, CultureInfo.InvariantCulture, out var von) && jetzt.Date + von is var beginn
                && beginn >= jetzt && (schluss is null || beginn < schluss))
                schluss = beginn;
        }
        return schluss;
    }

    /// <summary>
    /// Ob jetzt eine Sperrzeit gilt; eine über Mitternacht gehört zu dem Tag, an dem sie beginnt.
    /// Auch die Pause einer Erinnerung („Der PC macht dann … Minuten Pause“) sperrt.
    /// </summary>
    public bool InSperrzeit(DateTime jetzt)
    {
        if (Erinnerungen.Any(e => e.PauseMinuten > 0 && jetzt >= e.Beginn(jetzt) && jetzt < e.Beginn(jetzt).AddMinutes(e.PauseMinuten)))
            return true;
        int tag = Wochentag(jetzt);
        int gestern = tag == 1 ? 7 : tag - 1;
        var uhr = jetzt.TimeOfDay;
        foreach (var zeit in Sperrzeiten)
        {
            if (!TimeSpan.TryParse(zeit.Von, CultureInfo.InvariantCulture, out var von)
                || !TimeSpan.TryParse(zeit.Bis, CultureInfo.InvariantCulture, out var bis))
                continue;
            if (von <= bis ? zeit.Tage.Contains(tag) && uhr >= von && uhr < bis
                : (zeit.Tage.Contains(tag) && uhr >= von) || (zeit.Tage.Contains(gestern) && uhr < bis))
                return true;
        }
        return false;
    }

    /// <summary>Der Wochentag wie in den Sperrzeiten: 1 = Montag … 7 = Sonntag.</summary>
    private static int Wochentag(DateTime zeit) => ((int)zeit.DayOfWeek + 6) % 7 + 1;

    /// <summary>Liest Regeln (Kommentare und Kommas am Ende erlaubt); wirft JsonException bei kaputtem Inhalt.</summary>
    public static Regeln AusJson(string json) =>
        JsonSerializer.Deserialize<Regeln>(json, optionen) ?? throw new JsonException("Keine Regeln in der Datei.");

    public string AlsJson() => JsonSerializer.Serialize(this, optionen);
}

/// <summary>Eine Sperrzeit an den Tagen 1 (Montag) … 7 (Sonntag), „von“ bis „bis“, auch über Mitternacht.</summary>
internal sealed class Sperrzeit
{
    public int[] Tage { get; set; } = [];
    public string Von { get; set; } = "00:00";
    public string Bis { get; set; } = "00:00";
}

/// <summary>Die Lern-Einstellungen der Eltern.</summary>
internal sealed class LernEinstellungen
{
    public bool Aktiv { get; set; }
    public int Klassenstufe { get; set; } = 1;
    public string[] Faecher { get; set; } = [];
    public int Minuten { get; set; }
    public int BonusMinuten { get; set; }
    public int BonusModule { get; set; }
    public bool Pflicht { get; set; }
    public bool Toene { get; set; } = true;
    public bool Challenges { get; set; }
    public int ChallengeMinuten { get; set; }
    public int ChallengeSterne { get; set; }
    public double Faktor { get; set; } = 1;
    public int BonusBasis { get; set; }
    public int BonusRest { get; set; } = -1;
    public string[] Interessen { get; set; } = [];
    public string? Hilfssprache { get; set; }
}
