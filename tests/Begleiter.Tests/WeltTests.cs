using System.Text.Json;
using Bildschirmzeit.Begleiter;
using Bildschirmzeit.Gemeinsam;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Bildschirmzeit.Begleiter.Tests;

public class WeltTests
{
    private readonly List<Meldung> gesendet = [];

    private static CoreWebView2 Oeffnen(Form fenster)
    {
        fenster.Show();
        return fenster.Controls.OfType<WebView2>().Single().CoreWebView2;
    }

    private static WeltStand Stand(int verdient, string? thema, params string[] gebaut) => new()
    {
        Verdient = verdient, Thema = thema, Profil = new KindProfil { Name = "Anna" },
        Gebaut = thema is null ? new() : new() { [thema] = [.. gebaut] },
    };

    [Fact]
    public void ThemaWaehlenTeileBauenSetUndTrophaeeZeigen()
    {
        using var fenster = new WeltFenster("Anna", gesendet.Add);
        var seite = Oeffnen(fenster);
        fenster.Aktualisieren(Stand(200, null), null);
        Assert.Contains("Welche Welt möchtest du bauen?", seite.Seite);
        seite.Empfangen("""{"aktion":"thema","id":"insel"}""");
        Assert.Equal(new Meldung(MeldungsArt.WeltAendern, Thema: "insel"), gesendet.Last());

        var alle = WeltKatalog.Finden("insel")!.Teile.Select(t => t.Id).ToArray();
        fenster.Aktualisieren(Stand(200, "insel", alle.Take(2).ToArray()), null);
        Assert.Contains("2 von 12 entdeckt", seite.Seite);
        seite.Empfangen("""{"aktion":"bauen","id":"schirm","preis":4}""");
        Assert.Equal(new Meldung(MeldungsArt.WeltAendern, Thema: "insel", Bauteil: "schirm", Preis: 4), gesendet.Last());
        fenster.Aktualisieren(null, "Dir fehlen noch Sterne.");       // der Dienst lehnt ab
        Assert.Contains("Dir fehlen noch Sterne.", seite.Seite);

        seite.Empfangen("""{"aktion":"bauen","id":"schirm","preis":4}""");
        var mitSet = Stand(200, "insel", alle.Take(3).ToArray());
        mitSet.Sets.Add("insel:strand");
        fenster.Aktualisieren(mitSet, null);
        Assert.Contains("✓ geschafft", seite.Seite);

        seite.Empfangen("""{"aktion":"bauen","id":"schatz","preis":12}""");
        fenster.Aktualisieren(Stand(200, "insel", alle), null);
        Assert.Contains("🏆 Trophäen 1/2", seite.Seite);
        seite.Empfangen("""{"aktion":"trophaeen"}""");
        Assert.Contains("pokalplatz hat neu", seite.Seite);
    }

    [Fact]
    public void TeamUndFreundesweltKommenAusDemTeamJson()
    {
        using var fenster = new WeltFenster("Anna", gesendet.Add);
        var seite = Oeffnen(fenster);
        fenster.Aktualisieren(Stand(50, "insel"), null);
        seite.Empfangen("""{"aktion":"team"}""");
        Assert.Equal(MeldungsArt.TeamLaden, gesendet.Last().Art);
        fenster.TeamAktualisieren("""
            {"verbunden":true,"ziel":100,"sterne":40,"bonus":5,"woche_start":"2026-12-07","erreichte_wochen":0,"familien":[{"name":"Müller"}],
             "kinder":[{"name":"Anna","avatar":null,"farbe":null,"familie":"Müller","sterne":25,"ich":true,"welt":{"thema":null,"gebaut":{}}},
                       {"name":"Ben","avatar":"held:ninja:2","farbe":"#B4235A","familie":"Müller","sterne":15,"ich":false,
                        "welt":{"thema":"burg","gebaut":{"burg":["turm","fahne"]}}}]}
            """, null);
        Assert.Contains("Noch 60 Sterne bis Sonntag", seite.Seite);
        Assert.Contains("🏰 Burg: 2 von 12", seite.Seite);

        seite.Empfangen("""{"aktion":"freund","id":"1"}""");
        Assert.Contains("Bens Burg", seite.Seite);
        Assert.Contains(Heldenleiste.HeldBild("🥷", 2), seite.Seite, StringComparison.Ordinal);
        Assert.Contains("title='Turm'", seite.Seite);                // gebaut
        Assert.Contains("teil leer still", seite.Seite);             // der Rest als Schatten, nicht kaufbar
    }

    [Fact]
    public void GewaehlterHeldErscheintInDerLeiste()
    {
        using var lerncenter = new LerncenterFenster("Anna", gesendet.Add, _ => { }, () => { });
        Oeffnen(lerncenter).Empfangen("""{"aktion":"heldSpeichern","id":"held:fee:3","farbe":"#6A3FB5"}""");
        var wahl = gesendet.Last();
        Assert.Equal(new Meldung(MeldungsArt.HeldWaehlen, Nachricht: "held:fee:3", Thema: "#6A3FB5"), wahl);

        using var fenster = new WeltFenster("Anna", gesendet.Add);
        var seite = Oeffnen(fenster);
        var stand = Stand(250, "insel");
        stand.Profil!.Avatar = wahl.Nachricht;                       // so kommt die Wahl vom Dienst zurück
        stand.Profil.Farbe = wahl.Thema;
        fenster.Aktualisieren(stand, null);
        Assert.Contains("🧚🏽‍♀️", seite.Seite, StringComparison.Ordinal);
        Assert.Contains("background:#6A3FB5", seite.Seite);
        Assert.Contains("Stufe 3 · Baumeister", seite.Seite);
    }

    [Fact]
    public void WunschUndGeschichteNurFuerBekannteIdsUndOhneVollversionVerborgen()
    {
        using var lerncenter = new LerncenterFenster("Anna", gesendet.Add, _ => { }, () => { });
        var seite = Oeffnen(lerncenter);
        var wunsch = Guid.NewGuid();
        var stand = Stand(30, null);
        stand.Wuensche.Add(new WunschInfo { Id = wunsch, Titel = "Eis essen", Preis = 20 });
        stand.Geschichten.Add(new GeschichteInfo { Nr = 1, Reihe = "drachen", Preis = 10 });
        lerncenter.WeltAktualisieren(stand, null);

        seite.Empfangen($$"""{"aktion":"wunsch","id":"{{Guid.NewGuid()}}"}""");   // unbekannt: nichts
        seite.Empfangen("""{"aktion":"geschichte","id":"andere"}""");
        Assert.DoesNotContain(gesendet, m => m.Art != MeldungsArt.WeltLaden);

        // Ohne Vollversion zeigt die Startseite weder Wünsche noch Welt
        lerncenter.Aktualisieren(new LernStand(true, 3, ["mathe"], 20, 10, 1, false, Vollversion: false), [], "", null);
        var inhalt = JsonDocument.Parse(seite.Gesendet.Last(g => g.Contains("\"inhalt\""))).RootElement.GetProperty("inhalt").GetString();
        Assert.DoesNotContain("k-welt", inhalt);
        Assert.DoesNotContain("k-wuensche", inhalt);
    }
}
