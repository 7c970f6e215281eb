using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace Bildschirmzeit.Gemeinsam;

// Lernstand wie vom Server gemeldet.
// BonusRest: Tages-Topf ("Rest") in Minuten (-1 = nicht gemeldet, dann gibt es keine Obergrenze).
// BonusBasis: Minuten pro bestandenem Modul, das Tempo kommt aus Faktor.
// FuerMorgen: Endet die eigene Zeit höchstens SchlussPufferMinuten vor dem Schluss, gilt sie schon als Zeit für morgen.
public record LernStand(
    bool Aktiv, int Klassenstufe, string[] Faecher, int Minuten, int BonusMinuten,
    int BonusModuleUebrig, bool Pflicht,
    bool Toene = true, bool Vollversion = true, int ModuleHeute = 0,
    bool Challenges = false, int ChallengesUebrig = 0, int ChallengeMinuten = 0, int ChallengeSterne = 0,
    double Faktor = 1, int BonusBasis = 0, int BonusRest = -1, bool DeckelErreicht = false,
    bool OfflineBonus = false, int OfflineSterneGestern = 0, int LernSerie = 0, string[] Interessen = default!,
    DateTime? SchlussAb = null, bool GenugFuerHeute = false,
    string? Hilfssprache = null) {

    public bool FuerMorgen(DateTime ende) => SchlussAb is { } s && s - ende <= TimeSpan.FromMinutes(SchlussPufferMinuten);

    // Pufferzeit in Minuten vor dem Schluss
    public const int SchlussPufferMinuten = 15;

    // Wählbare Dauern, aufsteigend und einschl. der eigenen Minuten; bei Pflicht nur die ab den eigenen Minuten.
    public int[] Dauern {
        get {
            var liste = new List<int>();
            liste.AddRange(new[] { 5, 10, 15, 20, 30, Minuten }.Distinct().Order().Where(d => !Pflicht || d >= Minuten));
            return liste.ToArray();
        }
    }

    // Bonus-Minuten für ein bestandenes Modul: anteilig aus BonusBasis gerechnet, höchstens der Tages-Topf,
    // dann mit Faktor aufgerundet — jedes Modul mit Bonus bringt mindestens eine Minute
    public int LohnFuer(int dauer) {
        if (BonusBasis > 0 && Minuten > 0) {
            int bonus = (int) Math.Round((double) BonusBasis * dauer / Minuten, MidpointRounding.AwayFromZero);
            if (BonusRest >= 0) bonus = Math.Min(bonus, BonusRest);
            return bonus > 0 ? Math.Max(1, (int) Math.Ceiling(bonus * Faktor)) : 0;
        }
        if (BonusModuleUebrig <= 0) return 0; // ohne Basis und ohne übrige Bonus-Module gibt es nichts
        return (int) Math.Round((double) BonusMinuten * dauer / Math.Max(1, Minuten), MidpointRounding.AwayFromZero);
    }
}

// Eine Erinnerung des Kindes mit Uhrzeit, Vorlauf und Pause in Minuten.
public class ErinnerungInfo {
    public Guid Id { get; set; }
    public string Titel { get; set; } = "";
    public string Uhrzeit { get; set; } = "00:00";
    public int Vorlauf { get; set; }
    public int PauseMinuten { get; set; }
    // Wann die Erinnerung ihre Zeit hat — immer am angegebenen Tag
    public DateTime Beginn(DateTime heute) => heute.Date + TimeOnly.Parse(Uhrzeit).ToTimeSpan();
}

public class AufgabeInfo {
    public Guid Id { get; set; }
    public string Titel { get; set; } = "";
    public string? Beschreibung { get; set; }
    public int BonusMinuten { get; set; }
    public string Wiederholung { get; set; } = "einmalig";
    public int Sterne { get; set; }
    public bool FotoNoetig { get; set; }
    public Guid? ErledigtId { get; set; }
    public string? Status { get; set; }
    public bool Challenge { get; set; }
}

public class WeltStand {
    public string? Thema { get; set; }
    public int Verdient { get; set; }
    public int Ausgegeben { get; set; }
    public int Sterne => Math.Max(0, Verdient - Ausgegeben);
    public int Module { get; set; }
    public int Aufgaben { get; set; }
    public KindProfil? Profil { get; set; }
    public Dictionary<string, List<string>> Gebaut { get; set; } = new(); // Thema → gebaute Teile
    public List<string> Sets { get; set; } = new();
    public double Faktor { get; set; } = 1;
    public List<WunschInfo> Wuensche { get; set; } = new();
    public List<EinloesungInfo> Einloesungen { get; set; } = new();
    public List<GeschichteInfo> Geschichten { get; set; } = new();
}

public class GeschichteInfo {
    public int Nr { get; set; }
    public string Id { get; set; } = "";
    public string Reihe { get; set; } = "";
    [JsonPropertyName("reihe_titel")] public string ReiheTitel { get; set; } = "";
    [JsonPropertyName("reihe_preis")] public int ReihePreis { get; set; } = 180;
    public string Titel { get; set; } = "";
    public int Dauer { get; set; }
    public int Preis { get; set; }
    public string Datei { get; set; } = "";
    public string Bild { get; set; } = "";
    public string? Karte { get; set; }
    public bool Frei { get; set; }
}

public class WunschInfo {
    public Guid Id { get; set; }
    public string Titel { get; set; } = "";
    public string Symbol { get; set; } = "🎁";
    public int Preis { get; set; }
}

public class EinloesungInfo {
    public Guid Id { get; set; }
    public string Titel { get; set; } = "";
    public string Symbol { get; set; } = "🎁";
    public int Preis { get; set; }
    public string Status { get; set; } = "offen";
}

public enum BefehlsArt { Hinweis, Sperren, Restzeit, Rahmen, LernStand, LernenOeffnen, StartfensterZeigen, AuswahlZeigen, AufgabenStand, WeltStand,
 TeamStand, VerdienenZeigen, VerdienenSchliessen, Effekt, NeueAufgabe, Erinnerung, ErinnerungenStand, LernPakete }
public enum MeldungsArt { Status, Anfrage, LernModul, Auswahl, AufgabeErledigt, WeltLaden, WeltAendern, TeamLaden, HeldWaehlen,
 ChallengeMelden, WunschEinloesen, GeschichteFreischalten, UpdateSuchen }

public class KindProfil {
    public string Name { get; set; } = "";
    public string? Avatar { get; set; }
    public string? Farbe { get; set; }
    public string? Profilbild { get; set; }
}
