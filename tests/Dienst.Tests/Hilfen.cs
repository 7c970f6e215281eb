using System.IO.Pipes;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json.Nodes;
using Bildschirmzeit.Dienst;
using Bildschirmzeit.Ersatz;
using Bildschirmzeit.Gemeinsam;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Logging;

namespace Bildschirmzeit.Tests;

/// <summary>Datenordner und Leitung gehören dem ganzen Prozess: diese Tests laufen allein.</summary>
[CollectionDefinition("Dienst", DisableParallelization = true)]
public class DienstSammlung;

/// <summary>Eine eigene Leitung für diesen Testlauf: ihr Pfad folgt TMPDIR, einmal je Prozess gelesen.</summary>
internal static class EigeneLeitung
{
    [ModuleInitializer]
    internal static void Setzen()
    {
        var ordner = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), $"bz-tests-{Environment.ProcessId}")).FullName;
        Environment.SetEnvironmentVariable("TMPDIR", ordner);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(ordner, true);
    }
}

/// <summary>
/// Der Dienst, wie Program ihn verbindet (Zustand, Katalog, Leitung, Synchronisierung mit Dateiprotokoll), in einem eigenen
/// Datenordner und mit dem Ersatz-Backend; dazu ein Begleiter an der Leitung.
/// </summary>
internal sealed class Aufbau : IAsyncDisposable
{
    private const string ElternStand = """
        { "refresh_token": "geraet-1",
          "regeln": { "tageslimit_minuten": 60,
            "lernen": { "aktiv": true, "klassenstufe": 3, "faecher": ["mathe"], "minuten": 20, "bonus_minuten": 10, "bonus_module": 2 },
            "aufgaben": [
              { "id": "a1000000-0000-4000-8000-000000000001", "titel": "Zimmer aufräumen", "bonus_minuten": 10, "sterne": 5, "erledigt_id": "c1000000-0000-4000-8000-000000000001", "status": "offen" },
              { "id": "a2000000-0000-4000-8000-000000000002", "titel": "Müll rausbringen", "erledigt_id": "c2000000-0000-4000-8000-000000000002", "status": "offen" },
              { "id": "a3000000-0000-4000-8000-000000000003", "titel": "Blumen gießen" } ],
            "anfragen": [{ "id": "d1000000-0000-4000-8000-000000000001", "status": "offen", "erlaubte_minuten": 15 }] },
          "lern_pakete": [{ "fach": "mathe", "version": 2, "inhalt": { "aufgaben": ["1+1"] } }],
          "welt": { "verdient": 40, "profil": { "name": "Mia" } },
          "wuensche": [{ "id": "b1000000-0000-4000-8000-000000000001", "titel": "Eis essen", "preis": 30 }],
          "team": { "verbunden": true, "ziel": 50, "sterne": 60, "bonus": 5, "woche_start": "2026-12-07" } }
        """;

    private readonly string ordner = Directory.CreateTempSubdirectory("bz").FullName;
    private readonly ILoggerFactory protokoll = LoggerFactory.Create(b => b.AddProvider(new DateiProtokoll()));
    public readonly WebApplication Server;
    public readonly SupabaseEinstellungen Supabase = new() { PublishableKey = "ersatz-schluessel" };
    public readonly Zustand Zustand;
    public readonly AppKatalog Katalog = new();
    public readonly BegleiterVerbindung Begleiter;
    public readonly Synchronisierung Sync;
    public Kind Kind = null!;

    private string ElternDatei => Path.Combine(ordner, "eltern.json");

    public Aufbau(bool gekoppelt)
    {
        Environment.SetEnvironmentVariable("BILDSCHIRMZEIT_DATEN", Path.Combine(ordner, "daten"));
        File.WriteAllText(ElternDatei, ElternStand);
        if (gekoppelt)
            File.WriteAllText(Datenordner.Datei("geraet.json"), """{"geraet_id":"11111111-2222-4333-8444-555555555555","refresh_token":"geraet-1"}""");
        Server = Ersatzbackend.Bauen(["--urls", "http://127.0.0.1:0", "--zustand", ElternDatei]);
        Zustand = new Zustand();
        Begleiter = new BegleiterVerbindung(protokoll.CreateLogger<BegleiterVerbindung>());
        Sync = new Synchronisierung(Zustand, Supabase, Begleiter, Katalog, protokoll.CreateLogger<Synchronisierung>());
    }

    /// <summary>Backend und Leitung starten, den Begleiter verbinden, auf Wunsch die Abgleich-Schleife starten.</summary>
    public async Task Starten(bool abgleichen = true)
    {
        await Server.StartAsync();
        Supabase.Url = Server.Urls.First();
        await Begleiter.StartAsync(default);
        Kind = await Kind.Verbinden();
        await Bis(() => Begleiter.Verbunden);
        if (abgleichen)
            await Sync.StartAsync(default);
    }

    /// <summary>Der Stand der Eltern-Seite im Ersatz-Backend.</summary>
    public JsonObject Eltern() => JsonNode.Parse(File.ReadAllText(ElternDatei))!.AsObject();

    public void ElternAendern(Action<JsonObject> aenderung)
    {
        var stand = Eltern();
        aenderung(stand);
        File.WriteAllText(ElternDatei, stand.ToJsonString());
    }

    public static string Protokoll()
    {
        using var datei = new FileStream(Directory.GetFiles(Datenordner.Pfad, "protokoll-*.txt").Single(), FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        return new StreamReader(datei).ReadToEnd();
    }

    public static async Task Bis(Func<bool> bedingung)
    {
        for (var i = 0; i < 400 && !bedingung(); i++)
            await Task.Delay(25);
        Assert.True(bedingung());
    }

    public async ValueTask DisposeAsync()
    {
        await Sync.StopAsync(default);
        Kind?.Dispose();
        await Begleiter.StopAsync(default);
        await Server.DisposeAsync();
        protokoll.Dispose();
        Environment.SetEnvironmentVariable("BILDSCHIRMZEIT_DATEN", null);
        Directory.Delete(ordner, true);
    }
}

/// <summary>Ein Begleiter an der Leitung: sendet Meldungen und sammelt die Befehle des Dienstes.</summary>
internal sealed class Kind : IDisposable
{
    private readonly NamedPipeClientStream rohr = new(".", Leitung.Name, PipeDirection.InOut, PipeOptions.Asynchronous);
    private readonly List<Befehl> erhalten = new();

    public static async Task<Kind> Verbinden()
    {
        var kind = new Kind();
        await kind.rohr.ConnectAsync(Leitung.VerbindungsTimeoutMs);
        _ = Task.Run(async () =>
        {
            using var leser = new StreamReader(kind.rohr);
            while (await leser.ReadLineAsync() is { } zeile)
                lock (kind.erhalten)
                    kind.erhalten.Add(Leitung.Lesen<Befehl>(zeile)!);
        });
        return kind;
    }

    public void Senden(Meldung meldung) => rohr.Write(Encoding.UTF8.GetBytes(Leitung.AlsZeile(meldung) + "\n"));

    /// <summary>Der erste noch nicht abgeholte passende Befehl (höchstens 10 Sekunden warten).</summary>
    public async Task<Befehl> Warten(Func<Befehl, bool> passt)
    {
        for (var i = 0; i < 400; i++)
        {
            lock (erhalten)
                if (erhalten.FirstOrDefault(passt) is { } befehl)
                {
                    erhalten.Remove(befehl);
                    return befehl;
                }
            await Task.Delay(25);
        }
        throw new TimeoutException("Kein passender Befehl an den Begleiter.");
    }

    public Task<Befehl> Hinweis(string titel) => Warten(b => b.Art == BefehlsArt.Hinweis && b.Titel == titel);

    public void Dispose() => rohr.Dispose();
}
