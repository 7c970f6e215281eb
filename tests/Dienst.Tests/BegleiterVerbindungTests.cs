using Bildschirmzeit.Gemeinsam;

namespace Bildschirmzeit.Tests;

/// <summary>Was der Begleiter über die Leitung schickt, kommt beim Server an, und die Antwort zurück.</summary>
[Collection("Dienst")]
public sealed class BegleiterVerbindungTests
{
    private static readonly LernErgebnis Ergebnis = new("mathe", 300, 10, 9, new() { ["3+4"] = 1 }, 5);

    [Fact]
    public async Task ZeitanfrageGehtZuDenElternUndEinLernergebnisOhneNetzWirdNachgereicht()
    {
        await using var dienst = new Aufbau(gekoppelt: true);
        await dienst.Starten(abgleichen: false);
        dienst.Kind.Senden(new Meldung(MeldungsArt.Anfrage, Minuten: 20, Nachricht: "Bitte!"));
        await dienst.Kind.Hinweis("Anfrage gesendet");
        var anfrage = dienst.Eltern()["regeln"]!["anfragen"]![1]!;
        Assert.Equal(("offen", 20, "Bitte!"), ((string?)anfrage["status"], (int)anfrage["minuten"]!, (string?)anfrage["nachricht"]));

        var url = dienst.Supabase.Url;
        dienst.Supabase.Url = "http://127.0.0.1:9";
        dienst.Kind.Senden(new Meldung(MeldungsArt.LernModul, Lernen: Ergebnis));
        Assert.Contains("kein Internet", (await dienst.Kind.Hinweis("Gut gemacht!")).Text);

        dienst.Supabase.Url = url;
        await dienst.Sync.StartAsync(default);
        Assert.Contains("3 Minuten Spielzeit dazubekommen", (await dienst.Kind.Hinweis("Zeit verdient!")).Text);
        Assert.Equal(3, dienst.Zustand.Regeln.BonusMinuten);
        Assert.Single(dienst.Eltern()["gemeldet"]!["lernmodule"]!.AsArray());
    }

    [Fact]
    public async Task WeltUndTeamMeldungenBekommenIhrenStandOderDenFehlerZurueck()
    {
        await using var dienst = new Aufbau(gekoppelt: true);
        await dienst.Starten(abgleichen: false);
        Task<Befehl> Welt() => dienst.Kind.Warten(b => b.Art == BefehlsArt.WeltStand);

        dienst.Kind.Senden(new Meldung(MeldungsArt.WeltLaden));
        Assert.Equal("Mia", (await Welt()).Welt!.Profil!.Name);
        dienst.Kind.Senden(new Meldung(MeldungsArt.WunschEinloesen, Nachricht: "b1000000-0000-4000-8000-000000000001"));
        Assert.Equal(30, (await Welt()).Welt!.Ausgegeben);
        dienst.Kind.Senden(new Meldung(MeldungsArt.WeltAendern, Thema: "wiese", Bauteil: "turm", Preis: 999));
        var fehler = await Welt();
        Assert.Null(fehler.Welt);
        Assert.Contains("reichen deine Sterne", fehler.Text);

        dienst.Kind.Senden(new Meldung(MeldungsArt.TeamLaden));
        Assert.Contains("\"ziel\":50", (await dienst.Kind.Warten(b => b.Art == BefehlsArt.TeamStand)).Text);
        dienst.Supabase.Url = "http://127.0.0.1:9";
        dienst.Kind.Senden(new Meldung(MeldungsArt.TeamLaden));
        Assert.Equal("fehler", (await dienst.Kind.Warten(b => b.Art == BefehlsArt.TeamStand)).Titel);
    }

    [Fact]
    public async Task NachEinemAbbruchNimmtDieLeitungDenNaechstenBegleiterAn()
    {
        await using var dienst = new Aufbau(gekoppelt: false);
        await dienst.Starten(abgleichen: false);
        dienst.Kind.Senden(new Meldung(MeldungsArt.Status, VordergrundPid: 42, LeerlaufSekunden: 3));
        await Aufbau.Bis(() => dienst.Begleiter.LetzterStatus?.VordergrundPid == 42);

        dienst.Kind.Dispose();
        await Aufbau.Bis(() => !dienst.Begleiter.Verbunden && dienst.Begleiter.LetzterStatus is null);
        dienst.Kind = await Kind.Verbinden();
        await dienst.Kind.Warten(b => b.Art == BefehlsArt.LernPakete); // nach jedem Verbinden
        Assert.True(dienst.Begleiter.Verbunden);
    }
}
