using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using Bildschirmzeit.Dienst;
using Bildschirmzeit.Ersatz;
using Bildschirmzeit.Gemeinsam;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Logging.Abstractions;

namespace Bildschirmzeit.Tests;

/// <summary>Die Update-Suche gegen den Ersatz-Server; ein Begleiter an der Leitung liest die Hinweise, cmd.exe ist ein Skript.</summary>
[Collection("Dienst")]
public sealed class AktualisierungTests : IAsyncLifetime
{
    private static readonly Version Jetzt = Version.Parse(Aktualisierung.EigeneVersion.ToString(3)), Neu = new(Jetzt.Major, Jetzt.Minor, Jetzt.Build + 1);
    private readonly string ordner = Directory.CreateTempSubdirectory("aktualisierung").FullName;
    private readonly string? alterPfad = Environment.GetEnvironmentVariable("PATH");
    private readonly BegleiterVerbindung begleiter = new(NullLogger<BegleiterVerbindung>.Instance);
    private readonly WebApplication server;
    private readonly Zustand zustand;
    private readonly Aktualisierung aktualisierung;
    private NamedPipeClientStream rohr = null!;
    private StreamReader leser = null!;

    private string Cmd => Path.Combine(ordner, "cmd.txt");

    public AktualisierungTests()
    {
        Environment.SetEnvironmentVariable("BILDSCHIRMZEIT_DATEN", Path.Combine(ordner, "daten"));
        Directory.CreateDirectory(Path.Combine(ordner, "updates"));
        File.WriteAllText(Path.Combine(ordner, "zustand.json"), "{}");
        var skript = Path.Combine(ordner, "cmd.exe");
        File.WriteAllText(skript, $"#!/bin/sh\necho \"$*\" >> '{Cmd}'\n");
        File.SetUnixFileMode(skript, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        Environment.SetEnvironmentVariable("PATH", ordner + ":" + alterPfad);
        server = Ersatzbackend.Bauen(["--urls", "http://127.0.0.1:0", "--zustand", Path.Combine(ordner, "zustand.json"), "--updates", Path.Combine(ordner, "updates")]);
        zustand = new Zustand();
        aktualisierung = new Aktualisierung(zustand, begleiter, NullLogger<Aktualisierung>.Instance) { Anlauf = TimeSpan.Zero, Takt = TimeSpan.FromMilliseconds(20) };
    }

    public async Task InitializeAsync()
    {
        await server.StartAsync();
        Aktualisierung.Seite = server.Urls.First() + "/updates/";
        await begleiter.StartAsync(default);
        rohr = new NamedPipeClientStream(".", Leitung.Name, PipeDirection.InOut, PipeOptions.Asynchronous);
        await rohr.ConnectAsync(Leitung.VerbindungsTimeoutMs);
        leser = new StreamReader(rohr);
        while (!begleiter.Verbunden)
            await Task.Delay(10);
    }

    public async Task DisposeAsync()
    {
        await aktualisierung.StopAsync(default);
        rohr.Dispose();
        await begleiter.StopAsync(default);
        await server.DisposeAsync();
        Environment.SetEnvironmentVariable("PATH", alterPfad);
        Environment.SetEnvironmentVariable("BILDSCHIRMZEIT_DATEN", null);
        Directory.Delete(ordner, true);
    }

    [Fact]
    public async Task NachUpdatesSuchenMeldetAktuellOderLaedtPrueftUndInstalliertDieNeue()
    {
        Versionen(Eintrag(Jetzt, "alt"));
        await aktualisierung.StartAsync(default);
        await Senden(new Meldung(MeldungsArt.UpdateSuchen));
        Assert.Equal("Tendaroo ist aktuell", await Hinweis());

        Versionen(Eintrag(Neu, "neu"));
        await Senden(new Meldung(MeldungsArt.UpdateSuchen));
        Assert.Equal("Update wird geladen", await Hinweis());
        Assert.Equal("Tendaroo wird aktualisiert", await Hinweis());
        Assert.Contains($"Tendaroo-Setup-{Neu}.exe /VERYSILENT", await CmdZeile());
        Assert.Equal("neu", File.ReadAllText(Datenordner.Datei($"update/Tendaroo-Setup-{Neu}.exe")));
    }

    [Fact]
    public async Task FalschePruefsummeVerwirftDasSetupUndInstalliertNichts()
    {
        Versionen(Eintrag(Neu, "neu", pruefsumme: new string('a', 64)));
        aktualisierung.JetztSuchen(meldenAnKind: true);
        await aktualisierung.StartAsync(default);
        Assert.Equal("Update wird geladen", await Hinweis());
        Assert.Equal("Update gerade nicht möglich", await Hinweis());
        Assert.Empty(Directory.GetFiles(Datenordner.Datei("update")));
        Assert.False(File.Exists(Cmd));
    }

    [Theory]
    [InlineData("test", "Update wird geladen")]
    [InlineData("stabil", "Tendaroo ist aktuell")]
    public async Task NurDerTestkanalNimmtDieNeuereTestversion(string kanal, string hinweis)
    {
        zustand.UpdateKanal = kanal;
        Versionen(Eintrag(Jetzt, "stabil"), Eintrag(Neu, "test"));
        aktualisierung.JetztSuchen(meldenAnKind: true);
        await aktualisierung.StartAsync(default);
        Assert.Equal(hinweis, await Hinweis());
        if (kanal == "test")
            Assert.Contains($"Tendaroo-Setup-{Neu}.exe", await CmdZeile());
    }

    [Fact]
    public async Task ElternWunschDerLetzten12StundenSuchtOhneHinweisUndInstalliertSofort()
    {
        Versionen(Eintrag(Neu, "neu"));
        zustand.Regeln.UpdateAngefordert = DateTimeOffset.UtcNow.AddHours(-1);
        await aktualisierung.StartAsync(default);
        Assert.Equal("Tendaroo wird aktualisiert", await Hinweis()); // ohne „wird geladen"
        Assert.Contains($"Tendaroo-Setup-{Neu}.exe", await CmdZeile());
    }

    [Fact]
    public async Task AeltererElternWunschWirdNurQuittiert()
    {
        Versionen(Eintrag(Jetzt, "alt"));
        await aktualisierung.StartAsync(default);
        await Quittiert(DateTimeOffset.UtcNow.AddHours(-20));
        await Quittiert(DateTimeOffset.UtcNow.AddHours(-21)); // eine Runde später: die erste Prüfung ist vorbei
        Versionen(Eintrag(Neu, "neu"));
        await Quittiert(DateTimeOffset.UtcNow.AddHours(-13));
        await Quittiert(DateTimeOffset.UtcNow.AddHours(-14)); // die Runde mit dem Wunsch ist durch
        Assert.False(File.Exists(Cmd));
        Assert.False(Directory.Exists(Datenordner.Datei("update")));
    }

    [Fact]
    public async Task OhneNetzMeldetDieSucheUpdateGeradeNichtMoeglich()
    {
        await server.StopAsync();
        aktualisierung.JetztSuchen(meldenAnKind: true);
        await aktualisierung.StartAsync(default);
        Assert.Equal("Update gerade nicht möglich", await Hinweis());
    }

    /// <summary>Legt das Setup auf die Update-Seite und gibt seinen Eintrag in versionen.json.</summary>
    private string Eintrag(Version version, string inhalt, string? pruefsumme = null)
    {
        File.WriteAllText(Path.Combine(ordner, "updates", inhalt + ".exe"), inhalt);
        pruefsumme ??= Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(inhalt))).ToLowerInvariant();
        return $$"""{"version":"{{version}}","url":"{{Aktualisierung.Seite}}{{inhalt}}.exe","sha256":"{{pruefsumme}}"}""";
    }

    private void Versionen(string windows, string? test = null) => File.WriteAllText(Path.Combine(ordner, "updates", "versionen.json"),
        $$"""{"windows":{{windows}}{{(test is null ? "" : ",\"windows_test\":" + test)}}}""");

    private Task Senden(Meldung meldung) => rohr.WriteAsync(Encoding.UTF8.GetBytes(Leitung.AlsZeile(meldung) + "\n")).AsTask();

    /// <summary>Der Titel des nächsten Hinweises an den Begleiter.</summary>
    private async Task<string> Hinweis()
    {
        Befehl befehl;
        do befehl = Leitung.Lesen<Befehl>((await leser.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(10)))!)!;
        while (befehl.Art != BefehlsArt.Hinweis);
        return befehl.Titel!;
    }

    private async Task<string> CmdZeile()
    {
        for (var i = 0; i < 500 && !(File.Exists(Cmd) && new FileInfo(Cmd).Length > 0); i++)
            await Task.Delay(20);
        return File.ReadAllText(Cmd);
    }

    /// <summary>Setzt einen Update-Wunsch der Eltern und wartet, bis die Schleife ihn quittiert hat.</summary>
    private async Task Quittiert(DateTimeOffset angefordert)
    {
        zustand.Regeln.UpdateAngefordert = angefordert;
        var datei = Datenordner.Datei("update-anforderung.txt");
        for (var i = 0; i < 500 && !(File.Exists(datei) && File.ReadAllText(datei).Trim() == angefordert.ToUnixTimeSeconds().ToString()); i++)
            await Task.Delay(20);
        Assert.Equal(angefordert.ToUnixTimeSeconds().ToString(), File.ReadAllText(datei).Trim());
    }
}
