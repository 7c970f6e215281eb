// Ersatz für das Supabase-Backend (Anmeldung + PostgREST-Funktionen) und die Update-Seite: eine JSON-Datei steht für
// die Seite der Eltern (Regeln, Aufgaben, Wünsche, Antworten …) und hält fest, was das Gerät meldet.
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Bildschirmzeit.Begleiter;
using Microsoft.Extensions.FileProviders;

namespace Bildschirmzeit.Ersatz;

public static class Ersatzbackend
{
    public static void Main(string[] args) => Bauen(args).Run();

    /// <summary>Argumente: --urls http://127.0.0.1:PORT --zustand datei.json [--updates ordner]</summary>
    public static WebApplication Bauen(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.AddFilter("Microsoft", LogLevel.Warning).AddFilter("Microsoft.Hosting.Lifetime", LogLevel.Information);
        var app = builder.Build();
        var zustand = new Zustandsdatei(Path.GetFullPath(app.Configuration["zustand"]
            ?? throw new ArgumentException("--zustand <datei.json> fehlt")), app.Logger);

        app.MapPost("/auth/v1/token", async (HttpRequest anfrage) =>
        {
            var token = Text((await Koerper(anfrage))["refresh_token"]);
            return zustand.Bearbeiten(d =>
            {
                if (token is null || token != Text(d["refresh_token"]))
                    return Fehler(400, "Dieses Gerät ist nicht mehr angemeldet.");
                d["refresh_token"] = Zufall();
                d["access_token"] = Zufall();
                return Results.Json(new { access_token = Text(d["access_token"]), refresh_token = Text(d["refresh_token"]), expires_in = 3600, token_type = "bearer" });
            });
        });

        app.MapPost("/rest/v1/rpc/{name}", async (string name, HttpRequest anfrage) =>
        {
            var a = await Koerper(anfrage);
            return zustand.Bearbeiten(d =>
            {
                if (anfrage.Headers.Authorization.ToString() != $"Bearer {Text(d["access_token"])}")
                    return Fehler(401, "Anmeldung abgelaufen.");
                app.Logger.LogInformation("rpc {Name} {Argumente}", name, a.ToJsonString().Length > 300 ? a.ToJsonString()[..300] + " …" : a.ToJsonString());
                try
                {
                    var antwort = new Funktionen(d, a, zustand.Vollversion).Aufrufen(name);
                    return antwort is null ? Results.Content("null", "application/json") : Results.Content(antwort.ToJsonString(), "application/json");
                }
                catch (Abgelehnt e) { return Fehler(e.Status, e.Message); }
            });
        });

        // Nur für Tests: die Vollversion an- oder abschalten (im Speicher, nie aus der Datei).
        app.MapPost("/test/vollversion", async (HttpRequest anfrage) =>
        {
            zustand.Vollversion = (await Koerper(anfrage))["an"]?.GetValueKind() == JsonValueKind.True;
            return Results.NoContent();
        });

        if (app.Configuration["updates"] is { } updates)
            app.UseStaticFiles(new StaticFileOptions
            {
                FileProvider = new PhysicalFileProvider(Path.GetFullPath(updates)),
                RequestPath = "/updates", ServeUnknownFileTypes = true,
            });
        return app;
    }

    private static async Task<JsonObject> Koerper(HttpRequest anfrage)
    {
        var text = await new StreamReader(anfrage.Body).ReadToEndAsync();
        return (text.Length > 0 ? JsonNode.Parse(text) as JsonObject : null) ?? new JsonObject();
    }

    private static IResult Fehler(int status, string text) => Results.Json(new { message = text }, statusCode: status);
    private static string Zufall() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
    internal static string? Text(JsonNode? n) => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
}

/// <summary>Eine Ablehnung, wie PostgREST sie meldet: Status + {"message":"…"}.</summary>
internal sealed class Abgelehnt(string text, int status = 400) : Exception(text)
{
    public int Status => status;
}

/// <summary>Die Zustandsdatei: neu gelesen, wenn sie sich geändert hat, geschrieben nach jeder Änderung.</summary>
internal sealed class Zustandsdatei(string pfad, ILogger log)
{
    private static readonly JsonSerializerOptions Schreibweise = new() { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    private JsonObject daten = new();
    private DateTime stand;

    public volatile bool Vollversion;

    public IResult Bearbeiten(Func<JsonObject, IResult> arbeit)
    {
        lock (this)
        {
            if (File.Exists(pfad) && File.GetLastWriteTimeUtc(pfad) != stand)
            {
                try
                {
                    daten = JsonNode.Parse(File.ReadAllText(pfad), null,
                        new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true }) as JsonObject ?? new();
                    stand = File.GetLastWriteTimeUtc(pfad);
                }
                catch (JsonException e) { log.LogWarning("Zustandsdatei fehlerhaft, der alte Stand bleibt: {Fehler}", e.Message); }
            }
            var vorher = daten.ToJsonString();
            var ergebnis = arbeit(daten);
            if (daten.ToJsonString() != vorher)
            {
                File.WriteAllText(pfad, daten.ToJsonString(Schreibweise));
                stand = File.GetLastWriteTimeUtc(pfad);
            }
            return ergebnis;
        }
    }
}

/// <summary>Die Funktionen des Backends auf dem Zustand <paramref name="d"/> mit den Argumenten <paramref name="a"/>.</summary>
internal sealed class Funktionen(JsonObject d, JsonObject a, bool vollversion)
{
    private JsonObject Regeln => Obj(d, "regeln");
    private JsonObject Welt => Obj(d, "welt");
    private JsonObject Gemeldet => Obj(d, "gemeldet");
    private JsonObject Einstellungen => Obj(d, "einstellungen");

    public JsonNode? Aufrufen(string name)
    {
        if (T("p_datum") is { } datum)
            Tageswechsel(datum);
        switch (name)
        {
            case "geraet_abmelden": Arr(Gemeldet, "abmeldungen").Add(Mit(new JsonObject { ["grund"] = T("p_grund") })); return null;
            case "nutzung_melden": Obj(Gemeldet, "nutzung")[T("p_datum")!] = a["p_apps"]?.DeepClone(); return null;
            case "regeln_abrufen": return RegelnAbrufen();
            case "geraet_melden": Gemeldet["version"] = T("p_version"); return d["update_kanal"]?.DeepClone() ?? "stabil";
            case "geraet_version_melden": Gemeldet["version"] = T("p_version"); return null;
            case "app_info_melden":
                Obj(Gemeldet, "apps")[T("p_app")!] = new JsonObject { ["anzeigename"] = T("p_anzeigename"), ["icon_bytes"] = (T("p_icon_png") ?? "").Length * 3 / 4 };
                return null;
            case "lern_pakete_abrufen":
                var bekannt = a["p_versionen"] as JsonObject ?? new();
                return new JsonArray([.. Arr(d, "lern_pakete").Where(p => bekannt.ContainsKey(T(p!["fach"]) ?? "")
                    && Zahl(p!["version"]) > Zahl(bekannt[T(p!["fach"])!])).Select(p => p!.DeepClone())]);
            case "lernmodul_melden": return Lernmodul();
            case "zeit_anfragen":
                Arr(Regeln, "anfragen").Add(Mit(new JsonObject { ["id"] = Guid.NewGuid().ToString(), ["status"] = "offen",
                    ["erlaubte_minuten"] = Zahl(a["p_minuten"]), ["minuten"] = Zahl(a["p_minuten"]), ["nachricht"] = T("p_nachricht"), ["datum"] = T("p_datum") }));
                return null;
            case "team_abrufen": return d["team"]?.DeepClone() ?? new JsonObject { ["verbunden"] = false };
            case "welt_abrufen": return WeltStand();
            case "welt_aendern": return Bauen();
            case "aufgabe_erledigt":
                var aufgabe = Arr(Regeln, "aufgaben").OfType<JsonObject>().FirstOrDefault(x => string.Equals(T(x["id"]), T("p_aufgabe_id"), StringComparison.OrdinalIgnoreCase))
                    ?? throw new Abgelehnt("Diese Aufgabe gibt es nicht mehr.");
                Buchen(aufgabe);
                aufgabe["erledigt_id"] = Guid.NewGuid().ToString();
                aufgabe["status"] = "offen";
                if (T("p_foto") is { } foto)
                    Arr(Gemeldet, "fotos").Add(Mit(new JsonObject { ["aufgabe_id"] = T("p_aufgabe_id"), ["bytes"] = foto.Length * 3 / 4 }));
                return WeltStand();
            case "challenge_melden":
                var lernen = Obj(Regeln, "lernen");
                Arr(Regeln, "aufgaben").Add(new JsonObject { ["id"] = Guid.NewGuid().ToString(), ["titel"] = T("p_titel"), ["challenge"] = true,
                    ["bonus_minuten"] = Zahl(lernen["challenge_minuten"]), ["sterne"] = Zahl(lernen["challenge_sterne"]), ["wiederholung"] = "einmalig",
                    ["erledigt_id"] = Guid.NewGuid().ToString(), ["status"] = "offen" });
                return WeltStand();
            case "wunsch_einloesen":
                var wunsch = Arr(d, "wuensche").OfType<JsonObject>().FirstOrDefault(x => string.Equals(T(x["id"]), T("p_wunsch_id"), StringComparison.OrdinalIgnoreCase))
                    ?? throw new Abgelehnt("Diesen Wunsch gibt es nicht mehr.");
                SterneReichen(Zahl(wunsch["preis"]));
                Arr(d, "einloesungen").Add(Mit(new JsonObject { ["id"] = Guid.NewGuid().ToString(), ["wunsch_id"] = T(wunsch["id"]), ["titel"] = T(wunsch["titel"]),
                    ["symbol"] = T(wunsch["symbol"]) ?? "🎁", ["preis"] = Zahl(wunsch["preis"]), ["status"] = "offen" }));
                return WeltStand();
            case "geschichte_freischalten": return Freischalten();
            case "held_waehlen":
                Obj(Welt, "profil")["avatar"] = T("p_avatar");
                Obj(Welt, "profil")["farbe"] = T("p_farbe");
                return WeltStand();
            default: throw new Abgelehnt($"Die Funktion {name} gibt es nicht.", 404);
        }
    }

    /// <summary>An einem neuen Tag beginnen die Tageszähler von vorn; für morgen Verdientes zählt dann.</summary>
    private void Tageswechsel(string datum)
    {
        var tag = T(d["tag"]);
        if (tag is not null && string.CompareOrdinal(datum, tag) <= 0)
            return;
        if (tag is not null)
        {
            Regeln["bonus_minuten"] = Zahl(d["morgen_bonus_minuten"]);
            foreach (var zaehler in new[] { "module_heute", "bonus_module_heute", "zusatz_minuten" })
                Regeln[zaehler] = 0;
            d["morgen_bonus_minuten"] = 0;
            // Die Challenges gelten je Tag: die gemeldeten von gestern fallen weg.
            var aufgaben = Arr(Regeln, "aufgaben");
            foreach (var alt in aufgaben.OfType<JsonObject>().Where(x => x["challenge"]?.GetValue<bool>() == true).ToList())
                aufgaben.Remove(alt);
        }
        d["tag"] = datum;
    }

    private JsonNode RegelnAbrufen()
    {
        var regeln = (JsonObject)Regeln.DeepClone();
        regeln.Remove("hash");
        regeln["vollversion"] = vollversion;
        regeln["andere_geraete_sekunden"] ??= 0;
        regeln["anfragen"] ??= new JsonArray();
        regeln["aufgaben"] ??= new JsonArray();
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(regeln.ToJsonString())))[..16].ToLowerInvariant();
        if (T("p_hash") == hash)
            return new JsonObject { ["unveraendert"] = true };
        regeln["hash"] = hash;
        return regeln;
    }

    /// <summary>Bestanden ab mindest_aufgaben Aufgaben und mindest_anteil richtig; Bonus wie vom Begleiter angekündigt
    /// (<see cref="Gemeinsam.LernStand.LohnFuer"/> der gelernten Minuten), solange Bonus-Module übrig sind, bis zur Tagesgrenze.</summary>
    private JsonNode Lernmodul()
    {
        var lernen = Obj(Regeln, "lernen");
        int aufgaben = Zahl(a["p_aufgaben"]), grenze = Zahl(Einstellungen["bonus_grenze_minuten"], 60);
        var bestanden = aufgaben >= Zahl(Einstellungen["mindest_aufgaben"], 5)
            && Zahl(a["p_richtig"]) >= aufgaben * Dezimal(Einstellungen["mindest_anteil"], 0.5);
        var heute = T("p_datum") == T(d["tag"]);
        var morgen = Ja(a["p_morgen"]);
        var bisher = morgen ? Zahl(d["morgen_bonus_minuten"]) : Zahl(Regeln["bonus_minuten"]);
        // Gelernt: die ganze Dauer; bei früh geschlossener Runde die ganzen aktiven Minuten, die der Begleiter gutschreibt
        var gelernt = Math.Min(Zahl(a["p_dauer"], Zahl(lernen["minuten"])), (Zahl(a["p_sekunden_aktiv"]) + 5) / 60);
        var lohn = new Gemeinsam.LernStand(true, 0, [], Zahl(lernen["minuten"]), Zahl(lernen["bonus_minuten"]),
            Math.Max(0, Zahl(lernen["bonus_module"]) - Zahl(Regeln["bonus_module_heute"])), false, Faktor: Dezimal(lernen["faktor"], 1),
            BonusBasis: Zahl(lernen["bonus_basis"]), BonusRest: Zahl(lernen["bonus_rest"], -1)).LohnFuer(gelernt);
        var bonus = bestanden && heute && Zahl(Regeln["bonus_module_heute"]) < Zahl(lernen["bonus_module"])
            ? Math.Max(0, Math.Min(lohn, grenze - bisher)) : 0;
        var tagesgrenze = false;
        if (bestanden && heute)
        {
            Regeln["module_heute"] = Zahl(Regeln["module_heute"]) + 1;
            if (bonus > 0)
            {
                Regeln["bonus_module_heute"] = Zahl(Regeln["bonus_module_heute"]) + 1;
                if (morgen) d["morgen_bonus_minuten"] = bisher + bonus;
                else Regeln["bonus_minuten"] = bisher + bonus;
            }
            tagesgrenze = !morgen && (Zahl(Regeln["bonus_module_heute"]) >= Zahl(lernen["bonus_module"]) || Zahl(Regeln["bonus_minuten"]) >= grenze);
        }
        if (bestanden)
        {
            Welt["module"] = Zahl(Welt["module"]) + 1;
            Welt["verdient"] = Zahl(Welt["verdient"]) + Zahl(Einstellungen["sterne_pro_modul"], 5);
        }
        var antwort = new JsonObject { ["bestanden"] = bestanden, ["bonus_minuten"] = bonus, ["tagesgrenze"] = tagesgrenze, ["morgen"] = morgen && bonus > 0 };
        var eintrag = (JsonObject)a.DeepClone();
        eintrag["antwort"] = antwort.DeepClone();
        Arr(Gemeldet, "lernmodule").Add(Mit(eintrag));
        return antwort;
    }

    /// <summary>Thema wählen oder ein Bauteil kaufen; ein volles Set bringt seine Minuten heute dazu.</summary>
    private JsonNode Bauen()
    {
        var thema = T("p_thema") ?? throw new Abgelehnt("Bitte wähle zuerst eine Welt.");
        Welt["thema"] = thema;
        if (T("p_bauteil") is not { } id)
            return WeltStand();
        var gebaut = Arr(Obj(Welt, "gebaut"), thema);
        if (gebaut.Any(x => T(x) == id))
            return WeltStand();
        var katalog = WeltKatalog.Finden(thema);
        var teil = katalog?.Teile.FirstOrDefault(t => t.Id == id);
        if (katalog is not null && teil is null)
            throw new Abgelehnt("Dieses Teil gibt es in dieser Welt nicht.");
        var preis = teil?.Preis ?? Zahl(a["p_preis"]);
        SterneReichen(preis);
        Welt["ausgegeben"] = Zahl(Welt["ausgegeben"]) + preis;
        gebaut.Add(id);
        if (teil is not null && katalog!.Teile.Where(t => t.Set == teil.Set).All(t => gebaut.Any(x => T(x) == t.Id)))
        {
            Arr(Welt, "sets").Add($"{thema}:{teil.Set}");
            var faktor = Dezimal(Obj(Regeln, "lernen")["faktor"], 1);
            Regeln["zusatz_minuten"] = Zahl(Regeln["zusatz_minuten"]) + katalog.SetVon(teil).MinutenMit(faktor);
        }
        return WeltStand();
    }

    /// <summary>Das nächste Kapitel einer Reihe oder alle übrigen; die ganze Reihe kostet höchstens ihren Reihenpreis.</summary>
    private JsonNode Freischalten()
    {
        var kapitel = Arr(d, "geschichten").OfType<JsonObject>().Where(g => T(g["reihe"]) == T("p_reihe")).OrderBy(g => Zahl(g["nr"])).ToList();
        var zu = kapitel.Where(g => !Ja(g["frei"])).ToList();
        if (zu.Count == 0)
            throw new Abgelehnt("Diese Geschichte ist schon freigeschaltet.");
        var rest = Math.Max(0, Zahl(kapitel[0]["reihe_preis"], 180) - kapitel.Except(zu).Sum(g => Zahl(g["preis"])));
        if (!Ja(a["p_alle"]))
            zu = [zu[0]];
        var preis = Math.Min(zu.Sum(g => Zahl(g["preis"])), rest);
        SterneReichen(preis);
        Welt["ausgegeben"] = Zahl(Welt["ausgegeben"]) + preis;
        zu.ForEach(g => g["frei"] = true);
        return WeltStand();
    }

    /// <summary>Der WeltStand: Verdient = gutgeschriebene Sterne + bestätigte Aufgaben; Ausgegeben = Gebautes + nicht abgelehnte Einlösungen.</summary>
    private JsonObject WeltStand()
    {
        var bestaetigt = Arr(Regeln, "aufgaben").OfType<JsonObject>().Where(x => T(x["status"]) == "bestaetigt").ToList();
        return new JsonObject
        {
            ["thema"] = Welt["thema"]?.DeepClone(),
            ["verdient"] = Zahl(Welt["verdient"]) + bestaetigt.Sum(x => Zahl(x["sterne"])),
            ["ausgegeben"] = Zahl(Welt["ausgegeben"]) + Arr(d, "einloesungen").Where(x => T(x!["status"]) != "abgelehnt").Sum(x => Zahl(x!["preis"])),
            ["module"] = Zahl(Welt["module"]),
            ["aufgaben"] = Zahl(Welt["aufgaben"]) + bestaetigt.Count,
            ["profil"] = Obj(Welt, "profil").DeepClone(),
            ["gebaut"] = Obj(Welt, "gebaut").DeepClone(),
            ["sets"] = Arr(Welt, "sets").DeepClone(),
            ["faktor"] = Obj(Regeln, "lernen")["faktor"]?.DeepClone() ?? 1,
            ["wuensche"] = Arr(d, "wuensche").DeepClone(),
            ["einloesungen"] = Arr(d, "einloesungen").DeepClone(),
            ["geschichten"] = Arr(d, "geschichten").DeepClone(),
        };
    }

    private void SterneReichen(int preis)
    {
        var w = WeltStand();
        var sterne = Zahl(w["verdient"]) - Zahl(w["ausgegeben"]);
        if (sterne < preis)
            throw new Abgelehnt($"Dafür reichen deine Sterne noch nicht – dir fehlen {preis - sterne} ★.");
    }

    /// <summary>Eine schon bestätigte Aufgabe wird neu gemeldet: ihre Sterne bleiben gutgeschrieben.</summary>
    private void Buchen(JsonObject aufgabe)
    {
        if (T(aufgabe["status"]) != "bestaetigt")
            return;
        Welt["verdient"] = Zahl(Welt["verdient"]) + Zahl(aufgabe["sterne"]);
        Welt["aufgaben"] = Zahl(Welt["aufgaben"]) + 1;
    }

    private static JsonObject Mit(JsonObject eintrag)
    {
        eintrag["zeit"] = DateTimeOffset.Now.ToString("O");
        return eintrag;
    }

    private string? T(string arg) => T(a[arg]);
    private static string? T(JsonNode? n) => Ersatzbackend.Text(n);
    private static int Zahl(JsonNode? n, int sonst = 0) => (int)Dezimal(n, sonst);
    private static double Dezimal(JsonNode? n, double sonst) => n?.GetValueKind() == JsonValueKind.Number ? n.Deserialize<double>() : sonst;
    private static bool Ja(JsonNode? n) => n?.GetValueKind() == JsonValueKind.True;
    private static JsonObject Obj(JsonObject o, string k) => o[k] as JsonObject ?? (JsonObject)(o[k] = new JsonObject());
    private static JsonArray Arr(JsonObject o, string k) => o[k] as JsonArray ?? (JsonArray)(o[k] = new JsonArray());
}
