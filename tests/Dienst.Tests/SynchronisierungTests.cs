using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Bildschirmzeit.Dienst;
using Bildschirmzeit.Gemeinsam;

namespace Bildschirmzeit.Tests;

/// <summary>Der Abgleich mit den Eltern: ohne Kopplung über regeln.json, gekoppelt über das Ersatz-Backend.</summary>
[Collection("Dienst")]
public sealed class SynchronisierungTests
{
    [Fact]
    public async Task UngekoppeltGiltRegelnJsonUndEineKaputteDateiLaesstDieAltenRegeln()
    {
        await using var dienst = new Aufbau(gekoppelt: false);
        await dienst.Starten();
        await Aufbau.Bis(() => Aufbau.Protokoll().Contains("Lokale Regeln geladen")); // die Vorlage mit ihren Kommentaren
        var datei = Datenordner.Datei("regeln.json");
        Assert.Contains("gesperrte_apps", File.ReadAllText(datei));

        Schreiben(datei, "{ \"tageslimit_minuten\": 30, // geändert\n \"gesperrte_apps\": [\"mspaint\"], \"vollversion\": true, }", 1);
        await Aufbau.Bis(() => dienst.Zustand.Regeln.TageslimitMinuten == 30);
        Assert.False(dienst.Zustand.Regeln.Vollversion); // die lokale Datei schaltet die Vollversion nicht frei
        Schreiben(datei, "{ \"tageslimit_minuten\": ", 2);
        await Aufbau.Bis(() => Aufbau.Protokoll().Contains("FEHLER Synchronisierung: regeln.json ist fehlerhaft"));
        Assert.Equal(30, dienst.Zustand.Regeln.TageslimitMinuten);
        Assert.Equal(["mspaint"], dienst.Zustand.Regeln.GesperrteApps);

        dienst.Kind.Senden(new Meldung(MeldungsArt.WeltLaden));
        await dienst.Kind.Hinweis("Noch nicht verbunden");
    }

    [Fact]
    public async Task GekoppeltMeldetDerDienstSichHoltRegelnUndGibtDieAntwortenDerElternWeiter()
    {
        await using var dienst = new Aufbau(gekoppelt: true);
        File.WriteAllText(Datenordner.Datei("regeln-vom-server.json"), "{ kaputt");
        dienst.Katalog.Sehen("notepad", null);
        dienst.Zustand.Zaehlen("notepad", 90);
        await dienst.Starten();

        // Erster Abgleich: Token erneuert, Nutzung, Version und Apps gemeldet, Regeln übernommen, Lernpakete an den Begleiter.
        await dienst.Kind.Warten(b => b.Art == BefehlsArt.LernPakete && b.Text!.Contains("aufgaben"));
        var gemeldet = dienst.Eltern()["gemeldet"]!;
        Assert.Equal(90, (int)gemeldet["nutzung"]![DateTime.Now.ToString("yyyy-MM-dd")]!["notepad"]!);
        Assert.Matches(@"^\d+\.\d+\.\d+$", (string?)gemeldet["version"]);
        Assert.Equal("notepad", (string?)gemeldet["apps"]!["notepad"]!["anzeigename"]);
        Assert.NotEqual("geraet-1", Geraetezugang.Laden()!.RefreshToken);
        Assert.Equal(60, dienst.Zustand.Regeln.TageslimitMinuten);
        Assert.Equal(60, Regeln.AusJson(File.ReadAllText(Datenordner.Datei("regeln-vom-server.json"))).TageslimitMinuten);
        Assert.Contains("Unlesbare Datei regeln-vom-server.json", File.ReadAllText(Datenordner.Datei("absturz.txt")));

        // Die Eltern antworten und schalten die Vollversion frei; das Kind meldet eine Aufgabe erledigt.
        dienst.ElternAendern(e =>
        {
            var regeln = e["regeln"]!;
            regeln["anfragen"]![0]!["status"] = "erlaubt";
            regeln["aufgaben"]![0]!["status"] = "bestaetigt";
            regeln["aufgaben"]![1]!["status"] = "abgelehnt";
            regeln["aufgaben"]!.AsArray().Add(new JsonObject { ["id"] = Guid.NewGuid().ToString(), ["titel"] = "Hund füttern", ["sterne"] = 2 });
        });
        using (var web = new HttpClient())
            await web.PostAsJsonAsync(dienst.Supabase.Url + "/test/vollversion", new { an = true });
        dienst.Kind.Senden(new Meldung(MeldungsArt.AufgabeErledigt, Nachricht: "a3000000-0000-4000-8000-000000000003"));
        Assert.NotNull((await dienst.Kind.Warten(b => b.Art == BefehlsArt.WeltStand)).Welt);

        // Gleich danach der nächste Abgleich.
        Assert.Contains("15 Minuten", (await dienst.Kind.Hinweis("Mehr Zeit!")).Text);
        Assert.Contains("10 Minuten Spielzeit und 5 Sterne", (await dienst.Kind.Hinweis("Super gemacht!")).Text);
        await dienst.Kind.Warten(b => b.Art == BefehlsArt.Effekt && b.Titel == "Super gemacht!");
        Assert.Contains("Müll rausbringen", (await dienst.Kind.Hinweis("Noch nicht ganz")).Text);
        Assert.Equal("Hund füttern", (await dienst.Kind.Warten(b => b.Art == BefehlsArt.NeueAufgabe)).Titel);
        await dienst.Kind.Warten(b => b.Art == BefehlsArt.Effekt && b.Titel == "Teamziel geschafft!");
        Assert.Equal("offen", dienst.Zustand.Regeln.Aufgaben.Single(a => a.Titel == "Blumen gießen").Status);

        // Entkoppelt (es gilt wieder regeln.json), dann mit einem neuen Gerät gekoppelt: dessen Zugang, die Regeln der Eltern.
        File.Delete(Datenordner.Datei("geraet.json"));
        File.Delete(Datenordner.Datei("regeln.json"));
        await Aufbau.Bis(() => File.Exists(Datenordner.Datei("regeln.json")) && dienst.Zustand.Regeln.TageslimitMinuten is null);
        dienst.ElternAendern(e => { e["refresh_token"] = "geraet-2"; e["access_token"] = "neues-geraet"; });
        File.WriteAllText(Datenordner.Datei("geraet.json"), """{"geraet_id":"22222222-3333-4444-8555-666666666666","refresh_token":"geraet-2"}""");
        await Aufbau.Bis(() => dienst.Zustand.Regeln.TageslimitMinuten == 60);
        Assert.NotEqual("geraet-2", Geraetezugang.Laden()!.RefreshToken);
    }

    /// <summary>Schreibt die Datei mit einem sicher neuen Änderungszeitpunkt.</summary>
    private static void Schreiben(string datei, string inhalt, int sekunden)
    {
        File.WriteAllText(datei, inhalt);
        File.SetLastWriteTimeUtc(datei, DateTime.UtcNow.AddSeconds(sekunden));
    }
}
