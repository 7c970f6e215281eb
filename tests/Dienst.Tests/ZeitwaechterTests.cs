using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Pipes;
using Bildschirmzeit.Dienst;
using Bildschirmzeit.Gemeinsam;
using Microsoft.Extensions.Logging.Abstractions;

namespace Bildschirmzeit.Tests;

/// <summary>Datenordner, Leitung und hosts-Datei gehören dem ganzen Prozess: diese Tests laufen allein.</summary>
[CollectionDefinition("Zeitwaechter", DisableParallelization = true)]
public class ZeitwaechterSammlung;

/// <summary>Der Zeitwächter mit echtem Zustand und echter Leitung; ein Begleiter-Ersatz meldet Status und liest die Befehle.</summary>
[Collection("Zeitwaechter")]
public sealed class ZeitwaechterTests : IAsyncLifetime
{
    private readonly string ordner = Directory.CreateTempSubdirectory("zeitwaechter").FullName;
    private readonly BegleiterVerbindung begleiter = new(NullLogger<BegleiterVerbindung>.Instance);
    private readonly BlockingCollection<Befehl> befehle = new();
    private readonly List<Process> kinder = new();
    private readonly Zustand zustand;
    private readonly Zeitwaechter waechter;
    private NamedPipeClientStream rohr = null!;
    private StreamWriter schreiber = null!;

    public ZeitwaechterTests()
    {
        Environment.SetEnvironmentVariable("BILDSCHIRMZEIT_DATEN", ordner);
        Kaufschutz.Datei = Path.Combine(ordner, "hosts");
        zustand = new Zustand();
        waechter = new Zeitwaechter(zustand, begleiter, new AppKatalog(), NullLogger<Zeitwaechter>.Instance);
    }

    public async Task InitializeAsync()
    {
        await begleiter.StartAsync(default);
        rohr = new NamedPipeClientStream(".", Leitung.Name, PipeDirection.InOut, PipeOptions.Asynchronous);
        await rohr.ConnectAsync(Leitung.VerbindungsTimeoutMs);
        schreiber = new StreamWriter(rohr) { AutoFlush = true };
        var leser = new StreamReader(rohr);
        _ = Task.Run(async () =>
        {
            try { while (await leser.ReadLineAsync() is { } zeile) befehle.Add(Leitung.Lesen<Befehl>(zeile)!); }
            catch (Exception e) when (e is IOException or ObjectDisposedException) { }
        });
        while (!begleiter.Verbunden)
            await Task.Delay(10);
        await waechter.StartAsync(default);
    }

    public async Task DisposeAsync()
    {
        await waechter.StopAsync(default);
        rohr.Dispose();
        await begleiter.StopAsync(default);
        foreach (var kind in kinder)
        {
            if (!kind.HasExited) kind.Kill();
            kind.Dispose();
        }
        Environment.SetEnvironmentVariable("BILDSCHIRMZEIT_DATEN", null);
        Directory.Delete(ordner, true);
    }

    private void Melden(Meldung meldung) => schreiber.WriteLine(Leitung.AlsZeile(meldung));

    private static Regeln R(string json) => Regeln.AusJson(json);

    /// <summary>Wartet auf den ersten passenden Befehl (andere werden übergangen).</summary>
    private Befehl Erwarten(BefehlsArt art, Func<Befehl, bool>? passt = null)
    {
        var ende = DateTime.UtcNow.AddSeconds(5);
        while (befehle.TryTake(out var befehl, ende - DateTime.UtcNow > TimeSpan.Zero ? ende - DateTime.UtcNow : TimeSpan.Zero))
        {
            if (befehl.Art == art && (passt is null || passt(befehl)))
                return befehl;
        }
        throw new Xunit.Sdk.XunitException($"Kein {art} angekommen.");
    }

    /// <summary>Alle Befehle der nächsten Sekunden.</summary>
    private List<Befehl> Sammeln(double sekunden = 2.5)
    {
        var liste = new List<Befehl>();
        var ende = DateTime.UtcNow.AddSeconds(sekunden);
        while (DateTime.UtcNow < ende)
        {
            if (befehle.TryTake(out var befehl, 100)) liste.Add(befehl);
        }
        return liste;
    }

    /// <summary>Ein harmloses Programm mit eigenem Namen (eine Kopie von sleep), damit nichts Fremdes geschlossen wird.</summary>
    private Process Starten()
    {
        var datei = Path.Combine(ordner, "zw" + Guid.NewGuid().ToString("N")[..8]);
        File.Copy("/bin/sleep", datei);
        var kind = Process.Start(datei, "60");
        kinder.Add(kind);
        return kind;
    }

    [Fact]
    public async Task RestzeitZaehltMitDenStatusmeldungenHerunterAberNichtImLeerlauf()
    {
        zustand.Regeln = R("""{"tageslimit_minuten": 10}""");
        Erwarten(BefehlsArt.Restzeit, b => b.RestSekunden == 600);
        var ich = Process.GetCurrentProcess();
        Melden(new Meldung(MeldungsArt.Status, ich.Id, 0));
        await Task.Delay(1100);
        Melden(new Meldung(MeldungsArt.Status, ich.Id, 0));
        Assert.Equal("Noch 10 Min. Bildschirmzeit", Erwarten(BefehlsArt.Restzeit, b => b.RestSekunden == 599).Text);
        await Task.Delay(1100);
        Melden(new Meldung(MeldungsArt.Status, ich.Id, 100));
        await Task.Delay(300);
        var nutzung = zustand.Momentaufnahme();
        Assert.Equal(1, nutzung.GesamtSekunden);
        Assert.Equal(1, nutzung.SekundenProApp[ich.ProcessName]);
        Assert.Contains(ich.ProcessName, File.ReadAllText(Path.Combine(ordner, "apps.json")));
    }

    [Fact]
    public void RestzeitZiehtDieAnderenGeraeteAbUndZeigtErstLernen()
    {
        zustand.AndereGeraeteSekunden = 120;
        zustand.Regeln = R("""{"tageslimit_minuten": 10, "zusatz_minuten": 5, "lernen": {"aktiv": true, "pflicht": true}}""");
        Assert.StartsWith("Erst lernen", Erwarten(BefehlsArt.Restzeit, b => b.RestSekunden == 780).Text);
    }

    [Fact]
    public void WarnrahmenKommtKurzVorDemEndeUndGehtBeiMehrZeit()
    {
        zustand.Zaehlen(null, 30);
        zustand.Regeln = R("""{"tageslimit_minuten": 1}""");
        Assert.False(string.IsNullOrEmpty(Erwarten(BefehlsArt.Rahmen, b => b.Text == "30").Titel));
        zustand.Regeln = R("""{"tageslimit_minuten": 1, "zusatz_minuten": 5}""");
        Erwarten(BefehlsArt.Rahmen, b => !int.TryParse(b.Text, out _));
    }

    [Fact]
    public void HinweisMitAnfrageKnopfKommtEinmalMitDemWarnrahmen()
    {
        zustand.Zaehlen(null, 30);
        Assert.DoesNotContain(Sammeln(1.5), b => b.Art == BefehlsArt.Hinweis);   // ohne Tageslimit nicht
        zustand.Regeln = R("""{"tageslimit_minuten": 1}""");
        Assert.True(Erwarten(BefehlsArt.Hinweis).AnfrageKnopf);
        zustand.Zaehlen(null, 5);
        Assert.DoesNotContain(Sammeln(), b => b.Art == BefehlsArt.Hinweis);
    }

    [Fact]
    public void AmEndeVerdienenUndMitNeuerZeitSchliessen()
    {
        zustand.Zaehlen(null, 60);
        zustand.Regeln = R("""{"tageslimit_minuten": 1}""");
        Assert.NotNull(Erwarten(BefehlsArt.VerdienenZeigen).Lernen);
        zustand.Regeln = R("""{"tageslimit_minuten": 1, "bonus_minuten": 10}""");
        Erwarten(BefehlsArt.VerdienenSchliessen);
    }

    [Fact]
    public void GesperrtesProgrammWirdSofortGeschlossen()
    {
        var kind = Starten();
        zustand.Regeln = new Regeln { GesperrteApps = [kind.ProcessName] };
        Assert.True(kind.WaitForExit(5000));
    }

    [Fact]
    public void ProgrammUeberSeinemLimitWirdGeschlossen()
    {
        var drueber = Starten();
        var drunter = Starten();
        zustand.Zaehlen(drueber.ProcessName, 60);
        zustand.Zaehlen(drunter.ProcessName, 60);
        zustand.Regeln = new Regeln { AppLimitsMinuten = new() { [drueber.ProcessName] = 1, [drunter.ProcessName] = 2 } };
        Assert.True(drueber.WaitForExit(5000));
        Assert.False(drunter.WaitForExit(1500));
    }

    [Fact]
    public void InDerSperrzeitWirdEinmalGesperrt()
    {
        Melden(new Meldung(MeldungsArt.Status, 0, 0));
        var jetzt = DateTime.Now;
        zustand.Regeln = R($$"""{"sperrzeiten": [{"tage": [1,2,3,4,5,6,7], "von": "{{jetzt.AddMinutes(-1):HH:mm}}", "bis": "{{jetzt.AddMinutes(2):HH:mm}}"}]}""");
        Erwarten(BefehlsArt.Sperren);
        Assert.DoesNotContain(Sammeln(), b => b.Art == BefehlsArt.Sperren);
    }

    [Fact]
    public void SperrzeitUeberMitternachtGehoertZumTagIhresBeginns()
    {
        var regeln = R("""{"sperrzeiten": [{"tage": [1], "von": "20:00", "bis": "07:00"}]}""");
        var montag = new DateTime(2026, 12, 7);
        Assert.True(regeln.InSperrzeit(montag.AddHours(21)));
        Assert.True(regeln.InSperrzeit(montag.AddDays(1).AddHours(6)));
        Assert.False(regeln.InSperrzeit(montag.AddHours(6)));
        Assert.False(regeln.InSperrzeit(montag.AddDays(1).AddHours(21)));
        Assert.False(regeln.InSperrzeit(montag.AddHours(19.99)));

        // Die Pause einer Erinnerung sperrt ab ihrer Uhrzeit für ihre Minuten.
        var pause = R("""{"erinnerungen": [{"titel": "Zähne putzen", "uhrzeit": "18:00", "pause_minuten": 10}]}""");
        Assert.True(pause.InSperrzeit(montag.AddHours(18.1)));
        Assert.False(pause.InSperrzeit(montag.AddHours(18.2)));
    }

    [Fact]
    public async Task DieErsteWahlDesTagesKommtEinmalMitDemLernstand()
    {
        zustand.Regeln = R("""{"vollversion": true, "bonus_module_heute": 1, "lernen": {"aktiv": true, "faecher": ["mathe"], "bonus_module": 2}}""");
        var stand = Erwarten(BefehlsArt.LernStand, b => b.Lernen!.Aktiv).Lernen!;
        Assert.Equal((true, 1, true, "mathe"), (stand.Aktiv, stand.BonusModuleUebrig, stand.Vollversion, string.Join(",", stand.Faecher)));
        Assert.True(Erwarten(BefehlsArt.AuswahlZeigen).Lernen!.Aktiv);
        Assert.DoesNotContain(Sammeln(), b => b.Art == BefehlsArt.AuswahlZeigen);
        Melden(new Meldung(MeldungsArt.Auswahl, Nachricht: "spielen"));
        var datei = Path.Combine(ordner, "auswahl.txt");
        for (var i = 0; i < 50 && !File.Exists(datei); i++)
            await Task.Delay(20);
        Assert.Equal($"{DateTime.Now:yyyy-MM-dd} spielen", File.ReadAllText(datei));
    }

    [Fact]
    public void ErinnerungKommtZuIhrerZeitAbzueglichVorlauf()
    {
        var um = DateTime.Now.AddMinutes(5);
        if (um.Date != DateTime.Now.Date) um = DateTime.Now; // kurz vor Mitternacht
        var spaeter = $$"""{"id": "{{Guid.NewGuid()}}", "titel": "Später", "uhrzeit": "23:59"}""";
        zustand.Regeln = R($$"""{"erinnerungen": [{"id": "{{Guid.NewGuid()}}", "titel": "Zähne putzen", "uhrzeit": "{{um:HH:mm}}", "vorlauf": 10}, {{spaeter}}]}""");
        Assert.Equal("Zähne putzen", Erwarten(BefehlsArt.Erinnerung).Titel);
        Assert.DoesNotContain(Sammeln(), b => b.Art == BefehlsArt.Erinnerung);
    }

    [Fact]
    public void AufgabenUndErinnerungenErreichenDenBegleiter()
    {
        zustand.Regeln = R("""{"aufgaben": [{"titel": "Zimmer aufräumen"}], "erinnerungen": [{"titel": "Training", "uhrzeit": "23:59"}]}""");
        Assert.Equal("Zimmer aufräumen", Erwarten(BefehlsArt.AufgabenStand, b => b.Aufgaben!.Count == 1).Aufgaben![0].Titel);
        Assert.Equal("Training", Erwarten(BefehlsArt.ErinnerungenStand, b => b.Erinnerungen!.Count == 1).Erinnerungen![0].Titel);
        zustand.Regeln = R("""{"aufgaben": [{"titel": "Zimmer aufräumen"}, {"titel": "Müll"}], "erinnerungen": [{"titel": "Training", "uhrzeit": "23:59"}]}""");
        Erwarten(BefehlsArt.AufgabenStand, b => b.Aufgaben!.Count == 2);
    }

    [Fact]
    public async Task KaufschutzSchreibtUndEntferntSeinenAbschnittInDerHostsDatei()
    {
        File.WriteAllText(Kaufschutz.Datei, "127.0.0.1 localhost\n");
        zustand.Regeln = new Regeln { Kaufschutz = true };
        await Warten(() => File.ReadAllText(Kaufschutz.Datei).Contains("0.0.0.0 paypal.com"));
        zustand.Regeln = new Regeln();
        await Warten(() => File.ReadAllText(Kaufschutz.Datei).Trim() == "127.0.0.1 localhost"); // nicht mitten im Schreiben lesen
    }

    private static async Task Warten(Func<bool> bedingung)
    {
        for (var i = 0; i < 50 && !bedingung(); i++)
            await Task.Delay(100);
        Assert.True(bedingung());
    }
}
