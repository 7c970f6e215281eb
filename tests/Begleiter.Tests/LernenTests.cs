using System.Globalization;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Bildschirmzeit.Gemeinsam;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

// Alle Begleiter-Tests teilen Rohr, Datenordner (XDG_DATA_HOME) und Standardausgabe: nacheinander laufen lassen.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Bildschirmzeit.Begleiter.Tests;

/// <summary>Lernrunden: Fächer im Lernfenster, Start aus dem Lernbereich, Ergebnis an den Dienst, Vorlesen, Lern-Pakete.</summary>
public class LernenTests(Begleitung b) : IClassFixture<Begleitung>
{
    private static LernStand Stand(int klasse = 3, string? hilfe = null, bool genug = false, DateTime? schluss = null) =>
        new(true, klasse, ["mathe", "lesen"], 10, 10, 1, false, Toene: false, Interessen: [], SchlussAb: schluss,
            GenugFuerHeute: genug, Hilfssprache: hilfe);

    private static object? Feld(object o, string name) =>
        o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(o);

    // der Sekundentakt des Lernfensters: zählt nur, solange das Fenster den Fokus hat und jemand antwortet
    private static void Sekunden(LernFenster f, int anzahl)
    {
        var sekunde = typeof(LernFenster).GetMethod("Sekunde", BindingFlags.NonPublic | BindingFlags.Instance)!;
        for (var i = 0; i < anzahl; i++) sekunde.Invoke(f, null);
    }

    private static int Stufe(LernFenster f)
    {
        var quelle = Feld(f, "mathe") ?? Feld(Feld(f, "lesen")!, "quelle")!;   // hinter der AbwechslungsQuelle
        return Feld(quelle, "stufen") is LernStufen s ? s.Stufe : (int)Feld(quelle, "stufe")!;
    }

    private static CoreWebView2? Seite(Form f) => Begleitung.Finden<WebView2>(f, _ => true)?.CoreWebView2;

    private LernFenster Oeffnen(string fach, LernStand stand) => b.Auf(() =>
    {
        var f = new LernFenster(stand, fach, 10, "Lina", _ => { });
        f.Show();
        return f;
    });

    // Mathe über die Zifferntasten: richtig oder um eins daneben
    private static bool Bereit(LernFenster f) => f.Controls.OfType<RundKnopf>().All(k => k.Enabled);
    private static void Tippen(LernFenster f, bool richtig)
    {
        var zahl = ((Aufgabe)Feld(f, "aufgabe")!).Antwort + (richtig ? 0 : 1);
        foreach (var taste in zahl.ToString(CultureInfo.InvariantCulture).Select(c => c.ToString()).Append("OK"))
            f.Controls.OfType<RundKnopf>().First(k => k.Text == taste).PerformClick();
    }

    /// <summary>Eine Runde: 4 richtige, dann eine falsche Antwort; sammelt die Rückmeldungen (gut/fast, +hilfe).</summary>
    private sealed class Runde(LernFenster f, string fach)
    {
        public readonly List<string> Rueck = [];
        public readonly int StufeVorher = Stufe(f);
        public int StufeDanach;
        private int antworten, gelesen;

        private void Antworten(Action antwort)
        {
            antwort();
            if (++antworten == 4) StufeDanach = Stufe(f);
        }

        public bool Schritt()
        {
            if (fach == "mathe")
            {
                if (antworten < 5 && Bereit(f)) Antworten(() => Tippen(f, antworten < 4));
                if (antworten > Rueck.Count && ((Label)Feld(f, "rueckmeldung")!).Text is { Length: > 0 } t)
                    Rueck.Add((t.StartsWith("Fast!") ? "fast" : "gut") + (t.Contains('\n') ? "+hilfe" : ""));
                return Rueck.Count == 5;
            }
            var seite = Seite(f);
            if (seite?.Seite == null) return false;
            if (gelesen == 0 && seite.Gesendet.Count == 0) seite.Empfangen("""{"a":"bereit"}""");
            while (gelesen < seite.Gesendet.Count)
            {
                var n = JsonNode.Parse(seite.Gesendet[gelesen++])!.AsObject();
                if (n["einleitung"] != null) seite.Empfangen("""{"a":"los"}""");
                if (n["rueck"]?.GetValue<string>() is { Length: > 0 } && n["art"]?.GetValue<string>() is "gut" or "fast")
                    Rueck.Add(n["art"] + (n["hilfe"] != null ? "+hilfe" : ""));
                if (n["zeige"] is JsonObject aufgabe && antworten < 5)
                {
                    Assert.Equal("wahl", (string?)aufgabe["Art"]);
                    var optionen = aufgabe["Optionen"]!.AsArray().Count;
                    var richtig = (int)aufgabe["Richtig"]!;
                    Assert.InRange(richtig, 0, optionen - 1);
                    Antworten(() => seite.Empfangen(JsonSerializer.Serialize(
                        new { a = "antwort", i = antworten < 4 ? richtig : (richtig + 1) % optionen })));
                }
            }
            return Rueck.Count == 5;
        }
    }

    [Fact]
    public void JedesFach_GibtBeantwortbareAufgaben_MitRueckmeldungUndWanderndenStufen()
    {
        b.Aufraeumen();
        var gemerkt = Path.Combine(b.Daten, "Bildschirmzeit");
        if (Directory.Exists(gemerkt)) foreach (var d in Directory.GetFiles(gemerkt, "*-stufe-*")) File.Delete(d);   // ein neues Kind
        string[] faecher = ["mathe", "lesen", "fakten", "englisch", "logik", "geld", "uhr"];
        var runden = faecher.Select(fach => new Runde(Oeffnen(fach, Stand(hilfe: "tr")), fach)).ToList();
        b.Warten(() => runden.Select(r => r.Schritt()).ToList().All(fertig => fertig), "alle Runden", 60000);
        for (var i = 0; i < faecher.Length; i++)
        {
            Assert.Equal(["gut+hilfe", "gut+hilfe", "gut+hilfe", "gut+hilfe", "fast+hilfe"], runden[i].Rueck);
            Assert.True(runden[i].StufeDanach == runden[i].StufeVorher + 1, faecher[i] + $": Stufe {runden[i].StufeVorher} -> {runden[i].StufeDanach}");
        }
        b.Aufraeumen();
    }

    /// <summary>Der Lernbereich mit diesem Lernstand, wie der Dienst ihn schickt.</summary>
    private CoreWebView2 Lernbereich(LernStand stand)
    {
        b.Aufraeumen();
        b.Senden(new Befehl(BefehlsArt.LernStand, Lernen: stand));
        b.Warten(() => b.Feld<LernStand?>("lernStand") is { } s && s with { Faecher = stand.Faecher, Interessen = stand.Interessen } == stand, "Lernstand");
        b.Senden(new Befehl(BefehlsArt.LernenOeffnen));
        b.Warten(() => b.Fenster<LerncenterFenster>().SingleOrDefault() is { } l && Seite(l)?.Seite != null, "Lernbereich");
        return b.Auf(() => Seite(b.Fenster<LerncenterFenster>()[0])!);
    }

    // wie der Klick auf eine Dauer: "fach:minuten" (ohne zu warten – es kann ein Dialog kommen)
    private void Waehlen(CoreWebView2 seite, string id) => b.Auf(() =>
        b.Fenster<LerncenterFenster>()[0].BeginInvoke(new Action(() => seite.Empfangen($$"""{"aktion":"lernen","id":"{{id}}"}"""))));

    private LernFenster Starten(LernStand stand, string id)
    {
        Waehlen(Lernbereich(stand), id);
        b.Warten(() => b.Fenster<LernFenster>().Count == 1, "Lernrunde");
        return b.Fenster<LernFenster>()[0];
    }

    private Form Dialog(string titel)
    {
        b.Warten(() => b.Fenster<Form>().Any(f => f.Text == titel), titel);
        return b.Fenster<Form>().First(f => f.Text == titel);
    }

    [Fact]
    public void FertigeRunde_MeldetLernModul_ErstWennZeitAnzahlUndHaelfteRichtigErreicht()
    {
        var f = Starten(Stand(), "mathe:5");
        b.Leeren();
        foreach (var richtig in new[] { true, false, false, false, true, true })
        {
            b.Warten(() => Bereit(f), "nächste Aufgabe");
            b.Auf(() => Sekunden(f, 60));   // nach dem fliegenden Stern der ersten Antwort zählt es weiter
            Assert.Throws<TimeoutException>(() => b.Erwarten(MeldungsArt.LernModul, 0)); // unter 5 Aufgaben oder 50 %
            b.Auf(() => Tippen(f, richtig));
        }
        var e = b.Erwarten(MeldungsArt.LernModul).Lernen!;
        Assert.Equal(("mathe", 6, 3, 5), (e.Fach, e.Aufgaben, e.Richtig, e.Dauer));
        Assert.Equal(3, e.Fehler.Values.Sum());
        Assert.InRange(e.SekundenAktiv, 360, 400);
        b.Aufraeumen();
    }

    [Fact]
    public void FruehGeschlossen_MeldetTeilergebnis_NurNachFuenfAktivenMinuten()
    {
        b.Leeren();
        foreach (var sekunden in new[] { 299, 300 })
        {
            var f = Starten(Stand(), "mathe:10");
            b.Auf(() => Tippen(f, true));
            b.Warten(() => Bereit(f), "nächste Aufgabe");
            b.Auf(() => { Sekunden(f, sekunden - (int)Feld(f, "aktiveSekunden")!); f.Close(); });   // der Takt lief schon mit
        }
        var e = b.Erwarten(MeldungsArt.LernModul).Lernen!;
        Assert.Equal(("mathe", 300, 1, 1, 10), (e.Fach, e.SekundenAktiv, e.Aufgaben, e.Richtig, e.Dauer));
    }

    [Fact]
    public void LernenStarten_NurErlaubteDauern_GenugFuerHeute_UndSchlussHinweis()
    {
        var spaet = DateTime.Now.AddHours(2);
        Assert.Equal(10, (int)Feld(Starten(Stand(schluss: spaet), "mathe:7"), "dauer")!);   // 7 gibt es nicht: eigene Minuten
        Assert.Equal(30, (int)Feld(Starten(Stand(schluss: spaet), "mathe:30"), "dauer")!);

        Waehlen(Lernbereich(Stand(genug: true)), "mathe:10");
        var genug = Dialog("Genug für heute");
        b.Auf(() => genug.Close());
        b.Warten(() => b.Ausgabe.Contains("[Sprache] Für heute ist genug Bildschirm"), "gesagt");
        Assert.Empty(b.Fenster<LernFenster>());

        foreach (var antwort in new[] { DialogResult.Cancel, DialogResult.OK })   // Lohn erst morgen: erst fragen
        {
            Waehlen(Lernbereich(Stand(schluss: DateTime.Now.AddMinutes(20))), "lesen:10");
            var hinweis = (SchlussHinweis)Dialog("Bald ist Schluss");
            b.Auf(() => hinweis.DialogResult = antwort);
            b.Warten(() => hinweis.IsDisposed || !hinweis.Visible, "Hinweis zu");
            if (antwort == DialogResult.OK) b.Warten(() => b.Fenster<LernFenster>().Count == 1, "trotzdem lernen");
            else Assert.Empty(b.Fenster<LernFenster>());
        }
        b.Aufraeumen();
    }

    [Fact]
    public void Vorlesen_GehtAnDieStimme_OhneMikrofonOhneLautAufgaben()
    {
        b.Aufraeumen();
        var f = Oeffnen("lesen", Stand());
        b.Warten(() => Seite(f)?.Seite != null, "Seite");
        var seite = b.Auf(() => Seite(f)!);
        b.Auf(() => seite.Empfangen("""{"a":"bereit"}"""));
        var einleitung = b.Auf(() => seite.Gesendet.Single(g => g.Contains("\"einleitung\"")));
        Assert.DoesNotContain("🎤", JsonNode.Parse(einleitung)!.ToString());
        b.Auf(() => seite.Empfangen("""{"a":"los"}"""));
        var aufgabe = b.Auf(() => (LeseAufgabe)Feld(f, "leseAufgabe")!);
        b.Auf(() => seite.Empfangen("""{"a":"vorlesen"}"""));
        b.Warten(() => b.Ausgabe.Contains("[Sprache] " + aufgabe.Vorlesen.Split('|')[0].Trim()), "vorgelesen");

        var quelle = b.Auf(() => (ILernQuelle)Feld(f, "lesen")!);
        Assert.DoesNotContain("laut", Enumerable.Range(0, 40).Select(_ => quelle.Naechste().Art));
        b.Aufraeumen();
    }

    [Fact]
    public void LernPakete_VomDienst_KommenInDieAufgaben_UndBleibenUeberDenNeustart()
    {
        b.Aufraeumen();
        var saetze = new[] { ("Zebras haben Streifen.", "Fakt"), ("Zebras sind die schönsten Tiere.", "Meinung"),
            ("Ein Jahr hat zwölf Monate.", "Fakt"), ("Rosenkohl schmeckt lecker.", "Meinung") };
        var json = JsonSerializer.Serialize(new Dictionary<string, object>
        {
            ["fakten"] = new
            {
                saetze = saetze.Select(s => new { satz = s.Item1, art = s.Item2, stufe = 1, warum = "Vom Server." }),
                ausgeblendet = FaktenInhalte.Saetze.Select(s => s.Satz)
            }
        });
        var datei = Path.Combine(b.Daten, "Bildschirmzeit", "lern-inhalte.json");
        try
        {
            b.Senden(new Befehl(BefehlsArt.LernPakete, Text: json));
            b.Warten(() => ServerInhalte.FaktenSaetze.Count == 4, "Pakete angekommen");
            Assert.Equal(json, File.ReadAllText(datei));

            var f = Oeffnen("fakten", Stand(klasse: 1));
            b.Warten(() => Seite(f)?.Seite != null, "Seite");
            b.Auf(() => Seite(f)!.Empfangen("""{"a":"bereit"}"""));
            var aufgabe = b.Auf(() => (LeseAufgabe)Feld(f, "leseAufgabe")!);
            Assert.All(aufgabe.Optionen, o => Assert.Contains(o, saetze.Select(s => s.Item1)));
            Assert.EndsWith("Vom Server.", aufgabe.Erklaerung);

            ServerInhalte.Empfangen("{}");                   // Neustart: was in der Datei steht, gilt wieder
            File.WriteAllText(datei, json);
            ServerInhalte.AusSpeicher();
            Assert.Equal(4, ServerInhalte.FaktenSaetze.Count);
        }
        finally { ServerInhalte.Empfangen("{}"); b.Aufraeumen(); }
    }

    [Fact]
    public void LernStufen_HochNachDreiRichtigen_RunterNachZweiFalschen_JeFachUndKlasseGemerkt()
    {
        var stufen = new LernStufen("probe", 2, (0, 0, 1), (1, 1, 2));
        foreach (var richtig in new[] { true, true, true, true, true, true }) stufen.Rueckmeldung(richtig);
        Assert.Equal(2, stufen.Stufe);                                   // höchstens Max
        Assert.Equal(2, new LernStufen("probe", 2, (0, 0, 1), (1, 1, 2)).Stufe);
        Assert.Equal(0, new LernStufen("probe", 1, (0, 0, 1), (1, 1, 2)).Stufe);   // andere Klasse
        stufen.Rueckmeldung(false);
        stufen.Rueckmeldung(true);
        stufen.Rueckmeldung(false);
        Assert.Equal(1, new LernStufen("probe", 2, (0, 0, 1), (1, 1, 2)).Stufe);
    }

    [Fact]
    public void Mathe_JedeAufgabeStimmtUndPasstAufDieZifferntasten()
    {
        for (var klasse = 1; klasse <= 4; klasse++)
        {
            var mathe = new MatheGenerator(klasse);
            for (var i = 0; i < 300; i++)
            {
                var a = mathe.Naechste();
                mathe.Rueckmeldung(i % 5 != 0);                               // Stufen wandern mit
                Assert.InRange(a.Antwort, 0, 999999);
                var m = Regex.Match(a.Text, @"^(\d+) ([+−·:]) (\d+|\?)(?: = (\d+))?$");
                if (!m.Success) { Assert.EndsWith("?", a.Text); continue; }  // Sachaufgabe
                int x = int.Parse(m.Groups[1].Value), y = m.Groups[3].Value == "?" ? a.Antwort : int.Parse(m.Groups[3].Value);
                var ergebnis = m.Groups[2].Value switch { "+" => x + y, "−" => x - y, "·" => x * y, _ => x / y };
                Assert.Equal(m.Groups[4].Success ? int.Parse(m.Groups[4].Value) : a.Antwort, ergebnis);
            }
        }
    }

    [Fact]
    public void Uhr_DieRichtigeAntwortZeigtDieGezeichneteZeit()
    {
        static string Zeit(string svg)
        {
            double Winkel(string breite)
            {
                var z = Regex.Match(svg, $"x2='([\\d.]+)' y2='([\\d.]+)' stroke='[^']+' stroke-width='{breite}'");
                return (Math.Atan2(double.Parse(z.Groups[1].Value, CultureInfo.InvariantCulture) - 100,
                    100 - double.Parse(z.Groups[2].Value, CultureInfo.InvariantCulture)) * 180 / Math.PI + 360) % 360;
            }
            var minute = (int)Math.Round(Winkel("5") / 6) % 60;
            var stunde = (int)Math.Round((Winkel("9") - minute * 0.5) / 30) % 12;
            return $"{(stunde == 0 ? 12 : stunde)}:{minute:00} Uhr";
        }
        var uhr = new UhrGenerator(4);
        for (var i = 0; i < 200; i++)
        {
            var a = uhr.Naechste();
            uhr.Rueckmeldung(true);
            Assert.Equal(4, a.Optionen.Distinct().Count());
            if (a.OptionenSindBilder) Assert.Equal($"Welche Uhr zeigt {Zeit(a.Optionen[a.Richtig])}?", a.Frage);
            else Assert.Equal(a.Optionen[a.Richtig], Zeit(a.Svg!));
        }
    }
}
