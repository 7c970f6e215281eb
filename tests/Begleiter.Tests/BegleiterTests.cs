using Bildschirmzeit.Gemeinsam;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Bildschirmzeit.Begleiter.Tests;

/// <summary>Die Aufgaben des Begleiters, durch den BegleiterKontext wie im Programm, gegen einen falschen Dienst.</summary>
public class BegleiterTests(Begleitung b) : IClassFixture<Begleitung>
{
    private static LernStand Stand(bool vollversion = true, bool toene = true) => new(true, 3, ["mathe", "lesen"], 10, 5, 2, false,
        Toene: toene, Vollversion: vollversion, Challenges: true, ChallengesUebrig: 1, Interessen: []);

    private static CoreWebView2 SeiteVon(Control fenster) => Begleitung.Finden<WebView2>(fenster, _ => true)!.CoreWebView2;

    private bool Offen<T>(string text) where T : Control => Offen<T>(t => t == text);
    private bool Offen<T>(Func<string, bool> text) where T : Control =>
        b.Fenster<Form>().Any(f => Begleitung.Finden<T>(f, c => text(c.Text)) is not null);

    private void Klicken<T>(Form fenster, string text) where T : Button =>
        b.Auf(() => Begleitung.Finden<T>(fenster, k => k.Text == text)!.PerformClick());

    private void Menue(string eintrag) => b.Auf(() => b.Eintrag(eintrag).PerformClick());

    private static void OhneWebView(Action a)
    {
        Environment.SetEnvironmentVariable("WEBVIEW2_FEHLT", "1");
        try { a(); } finally { Environment.SetEnvironmentVariable("WEBVIEW2_FEHLT", null); }
    }

    [Fact]
    public void Leitung_MeldetZuerstDenStatus_DannRegelmaessig_UndFindetDenNeuGestartetenDienst()
    {
        b.Erwarten(MeldungsArt.Status);   // verbunden …
        b.DienstStarten();               // … dann startet der Dienst neu: der Begleiter verbindet sich selbst wieder
        Assert.Equal(MeldungsArt.Status, b.Naechste().Art);
        Assert.Equal(MeldungsArt.Status, b.Naechste().Art);   // und weiter im Takt

        b.Senden(new Befehl(BefehlsArt.Restzeit, Text: "Noch 42 Min.", RestSekunden: 42 * 60));
        b.Warten(() => b.Feld<ToolStripMenuItem>("restzeitEintrag").Text == "Noch 42 Min.", "Befehl über die neue Verbindung");
    }

    [Fact]
    public void JederBefehl_ErreichtSeinenHandler()
    {
        var aufgabe = new AufgabeInfo { Id = Guid.NewGuid(), Titel = "Zimmer aufräumen" };
        var faelle = new (Action? Vorher, Befehl Befehl, Func<bool> Gilt)[]
        {
            (null, new(BefehlsArt.LernStand, Lernen: Stand(vollversion: false, toene: false)),
                () => !b.Feld<ToolStripMenuItem>("weltEintrag").Available && !Klang.An),
            (null, new(BefehlsArt.Hinweis, "Gleich ist Schluss", "Noch 5 Minuten", AnfrageKnopf: true),
                () => b.Ausgabe.Contains("[Hinweis] Gleich ist Schluss | Noch 5 Minuten | Knöpfe: Zeit verdienen")),
            (null, new(BefehlsArt.LernStand, Lernen: Stand()), () => b.Feld<ToolStripMenuItem>("weltEintrag").Available && Klang.An),
            (null, new(BefehlsArt.AufgabenStand, Aufgaben: [aufgabe]), () => b.Feld<List<AufgabeInfo>>("aufgaben").SingleOrDefault()?.Id == aufgabe.Id),
            (null, new(BefehlsArt.ErinnerungenStand, Erinnerungen: [new() { Titel = "Zähne putzen", Uhrzeit = "19:00" }]),
                () => b.Feld<List<ErinnerungInfo>>("erinnerungen").SingleOrDefault()?.Titel == "Zähne putzen"),
            (null, new(BefehlsArt.LernPakete, Text: """{"lesen":{"vorlese_saetze":["Der Igel schläft."]}}"""),
                () => ServerInhalte.VorleseSaetze.Contains("Der Igel schläft.")),
            (null, new(BefehlsArt.WeltStand, Welt: new WeltStand { Verdient = 7 }),
                () => b.Feld<WeltStand?>("letzteWelt")?.Verdient == 7 && File.Exists(Path.Combine(b.Daten, "Bildschirmzeit", "welt.json"))),
            (null, new(BefehlsArt.Effekt, "Super!", "Alles geschafft"), () => Offen<Label>("Super!")),
            (null, new(BefehlsArt.Erinnerung, "Zähne putzen", "Gleich geht's los"), () => Offen<Label>("Zähne putzen")),
            (null, new(BefehlsArt.NeueAufgabe, "Müll rausbringen", "Bis heute Abend"), () => Offen<Label>("Müll rausbringen")),
            (null, new(BefehlsArt.LernenOeffnen), () => b.Fenster<LerncenterFenster>().Count == 1),
            (null, new(BefehlsArt.StartfensterZeigen), () => b.Fenster<LerncenterFenster>().Count == 1),
            (() => b.Auf(() => b.Eintrag("Meine Welt").PerformClick()), new(BefehlsArt.TeamStand, Text: """{"verbunden":true}"""),
                () => b.Fenster<WeltFenster>().Any(f => b.Feld<object?>("team", f) is not null)),
            (null, new(BefehlsArt.Rahmen, "Gleich ist Schluss", "90"),
                () => b.Fenster<WarnRahmen>().Count == Screen.AllScreens.Length && Offen<Label>(t => t.StartsWith("Gleich ist Schluss  ·  noch 1:"))
                    // nur der Rahmen ist Fenster: die Mitte des Bildschirms bleibt frei
                    && b.Auf(() => Screen.AllScreens.All(s => b.Fenster<Form>().All(f => !f.Visible || !f.Bounds.Contains(
                        s.Bounds.Left + s.Bounds.Width / 2, s.Bounds.Top + s.Bounds.Height / 2))))),
            (null, new(BefehlsArt.Rahmen), () => b.Fenster<WarnRahmen>().Count == 0),
            (null, new(BefehlsArt.Restzeit, Text: "Noch 3 Min.", RestSekunden: 180),
                () => b.Feld<ToolStripMenuItem>("restzeitEintrag").Text == "Noch 3 Min." && b.Feld<SpielzeitUhr>("uhr").Visible),
            (null, new(BefehlsArt.AuswahlZeigen, Lernen: Stand()), () => b.Fenster<AuswahlFenster>().Count == Screen.AllScreens.Length),
            (null, new(BefehlsArt.VerdienenZeigen, Lernen: Stand()),
                () => b.Fenster<VerdienFenster>().Count == Screen.AllScreens.Length && b.Fenster<AuswahlFenster>().Count == 0),
            (null, new(BefehlsArt.VerdienenSchliessen), () => b.Fenster<VerdienFenster>().Count == 0),
            (null, new(BefehlsArt.Sperren), () => b.Nativ.Contains("[Windows] Arbeitsstation gesperrt")),
        };
        Assert.Equal(Enum.GetValues(typeof(BefehlsArt)).Cast<BefehlsArt>().OrderBy(a => a),
            faelle.Select(f => f.Befehl.Art).Distinct().OrderBy(a => a));

        SpielzeitUhr.HeuteAus = false;
        b.NativAuffangen(() =>
        {
            foreach (var (vorher, befehl, gilt) in faelle)
            {
                b.Aufraeumen();
                vorher?.Invoke();
                b.Senden(befehl);
                b.Warten(gilt, befehl.Art.ToString());
            }
        });

        // Ein Klick auf den Brief der neuen Aufgabe führt zu den Aufgaben.
        b.Aufraeumen();
        b.Senden(new Befehl(BefehlsArt.NeueAufgabe, "Blumen gießen"));
        b.Warten(() => Offen<Label>("Blumen gießen"), "Brief");
        b.Anklicken(b.Auf(() => b.Fenster<Form>().Select(f => Begleitung.Finden<Label>(f, l => l.Text == "Blumen gießen")).First(l => l is not null)!));
        b.Warten(() => b.Fenster<LerncenterFenster>().SingleOrDefault() is { } l && SeiteVon(l).Seite!.Contains("let ansicht = 'aufgaben'"), "Klick");
        b.Aufraeumen();
    }

    [Fact]
    public void Taskleistenmenue_OeffnetLernbereichWeltUndUhr_UndSuchtUpdates()
    {
        b.Aufraeumen();
        b.Senden(new Befehl(BefehlsArt.LernStand, Lernen: Stand()));
        b.Warten(() => b.Eintrag("Meine Welt").Available, "Meine Welt in der Vollversion");

        Menue("Lernbereich öffnen");
        Assert.Single(b.Fenster<LerncenterFenster>());
        b.Aufraeumen();
        b.Anklicken(b.Feld<NotifyIcon>("symbol"), "OnDoubleClick");
        var lerncenter = Assert.Single(b.Fenster<LerncenterFenster>());

        Menue("Mehr Zeit anfragen");   // die Seite läuft: sie zeigt die Anfrage
        Assert.Contains("""{"zeige":"anfrage"}""", b.Auf(() => SeiteVon(lerncenter).Gesendet));

        Menue("Meine Welt");
        Assert.Single(b.Fenster<WeltFenster>());
        b.Senden(new Befehl(BefehlsArt.LernStand, Lernen: Stand(vollversion: false)));
        b.Warten(() => !b.Eintrag("Meine Welt").Available, "Meine Welt nur in der Vollversion");

        b.Senden(new Befehl(BefehlsArt.Restzeit, Text: "Noch 10 Min.", RestSekunden: 600));
        var uhr = b.Feld<SpielzeitUhr>("uhr");
        b.Warten(() => uhr.Visible, "Uhr zeigt sich");
        b.Auf(() => uhr.Close());
        Assert.False(b.Auf(() => uhr.Visible));
        Menue("Spielzeit-Uhr anzeigen");
        Assert.True(b.Auf(() => uhr.Visible));

        Menue("Nach Updates suchen");
        b.Erwarten(MeldungsArt.UpdateSuchen);
        Assert.False(b.Auf(() => b.Eintrag("Version ").Enabled));
        b.Aufraeumen();
    }

    [Fact]
    public void MehrZeitAnfragen_OhneWebView_ImAnfrageFenster_AbbrechenSchliesst()
    {
        b.Aufraeumen();
        OhneWebView(() =>
        {
            Menue("Mehr Zeit anfragen");
            var fenster = Assert.Single(b.Fenster<AnfrageFenster>());
            Klicken<Button>(fenster, "Abbrechen");
            Assert.Empty(b.Fenster<AnfrageFenster>());

            Menue("Mehr Zeit anfragen");
            Klicken<Button>(Assert.Single(b.Fenster<AnfrageFenster>()), "Anfragen");
            Assert.Equal(30, b.Erwarten(MeldungsArt.Anfrage).Minuten);
            Assert.Empty(b.Fenster<AnfrageFenster>());
        });
        b.Aufraeumen();
    }

    [Fact]
    public void LerncenterSeite_JedeAktionErreichtIhrZiel()
    {
        b.Aufraeumen();
        var aufgabe = new AufgabeInfo { Id = Guid.NewGuid(), Titel = "Müll rausbringen" };
        var wunsch = new WunschInfo { Id = Guid.NewGuid(), Titel = "Eis", Preis = 3 };
        b.Senden(new Befehl(BefehlsArt.LernStand, Lernen: Stand()));
        b.Senden(new Befehl(BefehlsArt.AufgabenStand, Aufgaben: [aufgabe]));
        b.Senden(new Befehl(BefehlsArt.WeltStand, Welt: new WeltStand { Verdient = 50, Wuensche = [wunsch],
            Geschichten = [new GeschichteInfo { Reihe = "drache", Titel = "Kapitel 1", Preis = 5 }] }));
        b.Warten(() => b.Feld<WeltStand>("letzteWelt")?.Verdient == 50, "Welt angekommen");
        Menue("Lernbereich öffnen");
        var lerncenter = Assert.Single(b.Fenster<LerncenterFenster>());
        var seite = b.Auf(() => SeiteVon(lerncenter));
        var bild = new string('A', 200);

        var faelle = new (string Json, MeldungsArt? Art, Func<Meldung, bool>? Passt, Func<bool>? Gilt)[]
        {
            ($$"""{"aktion":"erledigt","id":"{{aufgabe.Id}}"}""", MeldungsArt.AufgabeErledigt, m => m.Nachricht == aufgabe.Id.ToString() && m.Foto is null, null),
            ($$"""{"aktion":"foto","id":"{{aufgabe.Id}}","bild":"{{bild}}"}""", MeldungsArt.AufgabeErledigt, m => m.Foto == bild, null),
            ("""{"aktion":"challenge","id":"0"}""", MeldungsArt.ChallengeMelden, m => m.Nachricht is { Length: > 0 }, null),
            ($$"""{"aktion":"wunsch","id":"{{wunsch.Id}}"}""", MeldungsArt.WunschEinloesen, m => m.Nachricht == wunsch.Id.ToString(), null),
            ("""{"aktion":"anfrage","id":"30","text":"Referat fertig"}""", MeldungsArt.Anfrage, m => m.Minuten == 30 && m.Nachricht == "Referat fertig", null),
            ("""{"aktion":"geschichte","id":"drache","alle":"1"}""", MeldungsArt.GeschichteFreischalten, m => m.Nachricht == "drache" && m.Thema == "alle", null),
            ("""{"aktion":"wuenscheLaden"}""", MeldungsArt.WeltLaden, null, null),
            ("""{"aktion":"heldSpeichern","id":"fuchs","farbe":"#27702B"}""", MeldungsArt.HeldWaehlen, m => m.Nachricht == "fuchs" && m.Thema == "#27702B", null),
            ("""{"aktion":"vorlesen","id":"Hallo Mia"}""", null, null, () => b.Ausgabe.Contains("[Sprache] Hallo Mia")),
            ("""{"aktion":"tourStart"}""", null, null, () => File.Exists(Path.Combine(b.Daten, "Bildschirmzeit", "tour-lerncenter.txt"))),
            ("""{"aktion":"welt"}""", null, null, () => b.Fenster<WeltFenster>().Count == 1),
            ("""{"aktion":"lernen","id":"mathe:10"}""", null, null, () => b.Fenster<LernFenster>().Count == 1),
            ("""{"aktion":"schliessen"}""", null, null, () => lerncenter.IsDisposed),
        };
        b.Leeren();
        foreach (var (json, art, passt, gilt) in faelle)
        {
            b.Auf(() => seite.Empfangen(json));
            if (art is { } a) Assert.True((passt ?? (_ => true))(b.Erwarten(a)), json);
            if (gilt is not null) b.Warten(gilt, json);
        }
        b.Aufraeumen();
    }

    [Fact]
    public void Auswahl_AntwortUeberSeiteUndKarte_SchliesstErstNachDerWahl()
    {
        b.Aufraeumen();
        b.Senden(new Befehl(BefehlsArt.AuswahlZeigen, Lernen: Stand()));
        b.Warten(() => b.Fenster<AuswahlFenster>().Count == Screen.AllScreens.Length, "Auswahl offen");
        var fenster = b.Fenster<AuswahlFenster>().Single(f => f.ShowInTaskbar);
        b.Auf(() => fenster.Close());   // wegklicken gilt nicht
        Assert.False(fenster.IsDisposed);
        b.Auf(() => SeiteVon(fenster).Empfangen("""{"aktion":"spielen"}"""));
        Assert.Equal("spielen", b.Erwarten(MeldungsArt.Auswahl).Nachricht);
        b.Warten(() => b.Fenster<AuswahlFenster>().Count == 0, "nach der Wahl zu");

        OhneWebView(() =>
        {
            b.Senden(new Befehl(BefehlsArt.AuswahlZeigen, Lernen: Stand()));
            b.Warten(() => b.Fenster<AuswahlFenster>().Count > 0, "Auswahl als Karte");
            Klicken<RundKnopf>(b.Fenster<AuswahlFenster>().Single(f => f.ShowInTaskbar), "Lernen & Spielzeit verdienen");
            Assert.Equal("lernen", b.Erwarten(MeldungsArt.Auswahl).Nachricht);
            b.Warten(() => b.Fenster<AuswahlFenster>().Count == 0 && b.Fenster<LerncenterFenster>().Count == 1, "weiter zum Lernen");
        });
        b.Aufraeumen();
    }

    [Fact]
    public void Verdienen_AntwortUeberSeiteUndKarte_SchliesstErstBeimFreigeben()
    {
        b.Aufraeumen();
        b.Senden(new Befehl(BefehlsArt.AufgabenStand, Aufgaben: [new AufgabeInfo { Id = Guid.NewGuid(), Titel = "Tisch decken" }]));
        b.Senden(new Befehl(BefehlsArt.VerdienenZeigen, Lernen: Stand()));
        b.Warten(() => b.Fenster<VerdienFenster>().Count == Screen.AllScreens.Length, "Zeit ist um");
        var fenster = b.Fenster<VerdienFenster>().Single(f => f.ShowInTaskbar);
        var seite = b.Auf(() => SeiteVon(fenster));
        Assert.Contains("Familienaufgabe melden (1)", seite.Seite);

        b.Auf(() => seite.Empfangen("""{"aktion":"aufgaben"}"""));
        var lerncenter = Assert.Single(b.Fenster<LerncenterFenster>());
        Assert.Contains("let ansicht = 'aufgaben'", b.Auf(() => SeiteVon(lerncenter).Seite));
        foreach (var (aktion, ansicht) in new[] { ("lernen", "lernen"), ("challenge", "lernen"), ("anfrage", "anfrage") })
        {
            b.Auf(() => seite.Empfangen($$"""{"aktion":"{{aktion}}"}"""));
            Assert.Equal($$"""{"zeige":"{{ansicht}}"}""", b.Auf(() => SeiteVon(lerncenter).Gesendet.Last(g => g.Contains("zeige"))));
        }
        b.NativAuffangen(() =>
        {
            b.Auf(() => seite.Empfangen("""{"aktion":"fertig"}"""));
            b.Warten(() => b.Nativ.Contains("[Windows] Arbeitsstation gesperrt"), "für heute fertig: sperren");
        });
        b.Auf(() => fenster.Close());
        Assert.False(fenster.IsDisposed);
        b.Senden(new Befehl(BefehlsArt.VerdienenSchliessen));
        b.Warten(() => b.Fenster<VerdienFenster>().Count == 0, "freigegeben");

        b.Aufraeumen();
        OhneWebView(() =>
        {
            b.Senden(new Befehl(BefehlsArt.VerdienenZeigen, Lernen: Stand()));
            b.Warten(() => b.Fenster<VerdienFenster>().Count > 0, "Zeit ist um als Karte");
            Klicken<RundKnopf>(b.Fenster<VerdienFenster>().Single(f => f.ShowInTaskbar), "Mehr Zeit anfragen");
            Assert.Single(b.Fenster<AnfrageFenster>());

            // Kommen neue Aufgaben, solange die Seite noch lädt, zeigt die Karte schon diese.
            var karte = b.Auf(() =>
            {
                var f = new VerdienFenster(Screen.PrimaryScreen!, true, "Mia", Stand(), [], new WeltStand(), () => { }, () => { }, () => { });
                f.AufgabenAktualisieren([new AufgabeInfo { Id = Guid.NewGuid(), Titel = "Tisch decken" }]);
                f.Show();
                return f;
            });
            Assert.True(b.Auf(() => Begleitung.Finden<RundKnopf>(karte, k => k.Text == "Familienaufgabe melden (1)") is not null));
            b.Auf(karte.Freigeben);
        });
        b.Senden(new Befehl(BefehlsArt.VerdienenSchliessen));
        b.Warten(() => b.Fenster<VerdienFenster>().Count == 0, "freigegeben");
        b.Aufraeumen();
    }
}
