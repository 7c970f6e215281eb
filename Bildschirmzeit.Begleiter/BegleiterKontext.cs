using System.IO.Pipes;
using System.Text.Json;
using Bildschirmzeit.Gemeinsam;
using Microsoft.Toolkit.Uwp.Notifications;

namespace Bildschirmzeit.Begleiter;

// Der Begleiter lebt im Benutzer-Bereich und spricht mit dem Dienst über ein Rohr.
internal sealed class BegleiterKontext : ApplicationContext {
    private readonly NotifyIcon symbol;
    private readonly ToolStripMenuItem restzeitEintrag;
    private readonly ToolStripMenuItem weltEintrag;
    public const string OeffnenSignal = @"Local\Bildschirmzeit.Begleiter.Oeffnen";
    private readonly SynchronizationContext ui = new WindowsFormsSynchronizationContext();
    private readonly EventWaitHandle oeffnenSignal = new(false, EventResetMode.AutoReset, OeffnenSignal);
    private readonly RegisteredWaitHandle oeffnenWarten;
    private readonly object schreibSperre = new();
    private StreamWriter? schreiber;
    private AnfrageFenster? anfrageFenster;
    private LernFenster? lernFenster;
    private LerncenterFenster? lerncenter;
    private LernStand? lernStand;
    private int? restSekunden;
    private string restText = "";
    private readonly SpielzeitUhr uhr = new();
    private readonly List<WarnRahmen> rahmen = new();
    private readonly List<AuswahlFenster> auswahl = new();
    private readonly List<VerdienFenster> verdienen = new();
    private List<AufgabeInfo> aufgaben = new();
    private List<ErinnerungInfo> erinnerungen = new();
    private WeltStand? letzteWelt = WeltLesen();
    private WeltFenster? weltFenster;

    private static readonly string Vorname = Environment.UserName.Length > 0 ? char.ToUpper(Environment.UserName[0]) + Environment.UserName[1..] : "du";

    // Die Versionsnummer für das Menü.
    private static string VersionText
    {
        get
        {
            var v = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version;
            return v is null ? "?" : $"{v.Major}.{v.Minor}.{Math.Max(0, v.Build)}";
        }
    }

    private static string WeltDatei => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Bildschirmzeit", "welt.json");

    // Die zuletzt bekannte Welt aus der gespeicherten Datei.
    private static WeltStand? WeltLesen()
    {
        try { return File.Exists(WeltDatei) ? Leitung.Lesen<WeltStand>(File.ReadAllText(WeltDatei)) : null; }
        catch { return null; }
    }

    public BegleiterKontext() {
        ServerInhalte.AusSpeicher();
        restzeitEintrag = new ToolStripMenuItem("Dalrolix") { Enabled = false };
        weltEintrag = new ToolStripMenuItem("Meine Welt …", null!, (_, _) => WeltOeffnen()) { Visible = false };
        var menue = new ContextMenuStrip();
        menue.Items.Add(new ToolStripMenuItem("Lernbereich öffnen", null!, (_, _) => LerncenterOeffnen()) {
            Font = new Font(menue.Font, FontStyle.Bold),
        });
        menue.Items.Add(restzeitEintrag);
        menue.Items.Add(new ToolStripSeparator());
        menue.Items.Add(weltEintrag);
        menue.Items.Add("Mehr Zeit anfragen …", null!, (_, _) => AnfrageOeffnen());
        menue.Items.Add("Spielzeit-Uhr anzeigen", null!, (_, _) => { SpielzeitUhr.HeuteAus = false; uhr.Aktualisieren(); });
        menue.Items.Add(new ToolStripSeparator());
        menue.Items.Add("Nach Updates suchen", null!, (_, _) => Senden(new Meldung(MeldungsArt.UpdateSuchen)));
        menue.Items.Add(new ToolStripMenuItem("Version " + VersionText) { Enabled = false });

        symbol = new NotifyIcon {
            Icon = SymbolZeichnen(),
            Text = "Dalrolix",
            ContextMenuStrip = menue,
            Visible = true,
        };
        symbol.DoubleClick += (_, _) => LerncenterOeffnen();

        // Der Dienst bittet um die Lernseite (zweimaliger Start).
        oeffnenWarten = ThreadPool.RegisterWaitForSingleObject(oeffnenSignal, (_, _) => ui.Post(_ => LerncenterOeffnen(), null), null, -1, false);
        ToastNotificationManagerCompat.OnActivated += aufruf => {
            if (!ToastArguments.Parse(aufruf.Argument).TryGetValue("aktion", out string? aktion)) return;
            if (aktion == "anfrage") ui.Post(_ => AnfrageOeffnen(), null);
            if (aktion == "lernen") ui.Post(_ => LernenOeffnen(), null);
        };
        _ = Task.Run(VerbindungHalten);
    }

    // Eine Verbindung zum Dienst – und neue, falls sie abreißt.
    private async Task VerbindungHalten() {
        while (true) {
            try {
                using var rohr = new NamedPipeClientStream(".", Leitung.Name, PipeDirection.InOut, PipeOptions.Asynchronous);
                await rohr.ConnectAsync(Leitung.VerbindungsTimeoutMs);

                using var leser = new StreamReader(rohr);
                lock (schreibSperre) schreiber = new StreamWriter(rohr) { AutoFlush = true };
                Senden(Status());

                var befehle = Task.Run(() => BefehleEmpfangen(leser));
                while (await Task.WhenAny(befehle, Task.Delay(StatusTaktMs)) != befehle) Senden(Status());
                await befehle;
                lock (schreibSperre) {
                    schreiber?.Dispose();
                    schreiber = null;
                }
            } catch (IOException) {
            } catch (TimeoutException) {
            } catch (ObjectDisposedException) {
            }
            await Task.Delay(3000);
        }
    }

    // Alle paar Sekunden: welches Programm vorne ist und wie lange niemand etwas getan hat.
    internal static int StatusTaktMs = 5000;
    private static Meldung Status() => new(MeldungsArt.Status, WindowsInfo.VordergrundPid(), WindowsInfo.LeerlaufSekunden());

    private void Senden(Meldung meldung) {
        lock (schreibSperre) {
            try { schreiber?.WriteLine(Leitung.AlsZeile(meldung)); }
            catch (Exception e) when (e is IOException or ObjectDisposedException) { }
        }
    }

    private async Task BefehleEmpfangen(StreamReader leser) {
        while (true) {
            string? zeile = await leser.ReadLineAsync();
            if (zeile is null) return;
            var befehl = Leitung.Lesen<Befehl>(zeile);
            if (befehl is not null) ui.Post(_ => Ausfuehren(befehl), null);
        }
    }

    private void Ausfuehren(Befehl befehl) {
        switch (befehl.Art) {
            case BefehlsArt.Hinweis:
                var hinweis = new ToastContentBuilder().AddText(befehl.Titel ?? "Dalrolix").AddText(befehl.Text ?? "");
                if (befehl.AnfrageKnopf) {
                    if (lernStand is { Aktiv: true, BonusModuleUebrig: > 0 }) {
                        hinweis.AddButton(new ToastButton().SetContent("Zeit verdienen").AddArgument("aktion", "lernen"));
                    }
                    hinweis.AddButton(new ToastButton().SetContent("Mehr Zeit anfragen").AddArgument("aktion", "anfrage"));
                }
                hinweis.Show();
                break;
            case BefehlsArt.LernStand:
                lernStand = befehl.Lernen;
                weltEintrag.Visible = lernStand?.Vollversion ?? false;
                Klang.An = lernStand?.Toene ?? true;
                LerncenterAktualisieren();
                break;
            case BefehlsArt.LernenOeffnen:
                LernenOeffnen();
                break;
            case BefehlsArt.AufgabenStand:
                aufgaben = befehl.Aufgaben ?? new List<AufgabeInfo>();
                foreach (var f in verdienen) f.AufgabenAktualisieren(aufgaben);
                LerncenterAktualisieren();
                break;
            case BefehlsArt.Effekt:
                Effekte.Feier(befehl.Titel, befehl.Text);
                Klang.Feier();
                break;
            case BefehlsArt.Erinnerung:
                Effekte.Brief(befehl.Titel ?? "Erinnerung", befehl.Text, () => LerncenterOeffnen(), "ERINNERUNG");
                Klang.Post();
                break;
            case BefehlsArt.ErinnerungenStand:
                erinnerungen = befehl.Erinnerungen ?? new List<ErinnerungInfo>();
                if (lerncenter is { IsDisposed: false })
                    lerncenter.ErinnerungenAktualisieren(erinnerungen);
                break;
            case BefehlsArt.LernPakete:
                if (befehl.Text != null) ServerInhalte.Empfangen(befehl.Text);
                break;
            case BefehlsArt.NeueAufgabe:
                Effekte.Brief(befehl.Titel ?? "Neue Aufgabe", befehl.Text, AufgabenOeffnen, "NEUE AUFGABE FÜR DICH");
                Klang.Post();
                break;
            case BefehlsArt.VerdienenZeigen:
                if (befehl.Lernen is not null) lernStand = befehl.Lernen;
                VerdienenZeigen();
                break;
            case BefehlsArt.VerdienenSchliessen:
                VerdienenSchliessen();
                break;
            case BefehlsArt.TeamStand:
                if (weltFenster is { IsDisposed: false }) {
                    if (befehl.Titel == "fehler") weltFenster.TeamAktualisieren(null, befehl.Text);
                    else weltFenster.TeamAktualisieren(befehl.Text, null);
                }
                break;
            case BefehlsArt.WeltStand:
                if (befehl.Welt is not null) {
                    if (befehl.Welt.Profil is null) befehl.Welt.Profil = letzteWelt?.Profil;
                    letzteWelt = befehl.Welt;
                    try { Directory.CreateDirectory(Path.GetDirectoryName(WeltDatei)!); SichereDatei.Schreiben(WeltDatei, Leitung.AlsZeile(letzteWelt)); } catch (IOException) { }
                    foreach (var f in auswahl) f.WeltAktualisieren(letzteWelt);
                    foreach (var f in verdienen) f.WeltAktualisieren(letzteWelt);
                }
                if (weltFenster is { IsDisposed: false })
                    weltFenster.Aktualisieren(befehl.Welt, befehl.Text);
                if (lerncenter is { IsDisposed: false })
                    lerncenter.WeltAktualisieren(befehl.Welt, befehl.Text);
                break;
            case BefehlsArt.AuswahlZeigen:
                if (befehl.Lernen is not null) lernStand = befehl.Lernen;
                AuswahlZeigen();
                break;
            case BefehlsArt.StartfensterZeigen:
                LerncenterOeffnen();
                break;
            case BefehlsArt.Sperren:
                WindowsInfo.Sperren();
                break;
            case BefehlsArt.Rahmen:
                if (int.TryParse(befehl.Text, out int sek)) RahmenZeigen(befehl.Titel ?? "", sek);
                else RahmenAusblenden();
                break;
            case BefehlsArt.Restzeit:
                string text = befehl.Text ?? "";
                restText = text;
                restSekunden = befehl.RestSekunden;
                uhr.Setzen(restSekunden, text.StartsWith("Erst lernen"));
                restzeitEintrag.Text = text;
                LerncenterAktualisieren();
                string tipp = "Dalrolix – " + text;
                symbol.Text = tipp.Length > 63 ? tipp[..63] : tipp; // Windows-Grenze für den Tipp
                break;
        }
    }

    private void RahmenZeigen(string titel, int sekunden) {
        if (rahmen.Count == 0) {
            foreach (var feld in Screen.AllScreens) {
                var r = new WarnRahmen(feld);
                r.Show();
                rahmen.Add(r);
            }
        }
        foreach (var r in rahmen) r.Setzen(titel, sekunden);
    }

    private void RahmenAusblenden() {
        foreach (var r in rahmen) r.Dispose();
        rahmen.Clear();
    }

    private void AnfrageOeffnen() {
        if (lerncenter is not { OhneWebView: true }) {
            LerncenterOeffnen("anfrage");
            if (lerncenter is not { OhneWebView: true }) return;  // lädt die Seite nicht, gleich das Anfrage-Fenster
        }
        if (anfrageFenster is { IsDisposed: false }) {
            anfrageFenster.Activate();
            return;
        }
        anfrageFenster = new AnfrageFenster(
            (minuten, nachricht) => Senden(new Meldung(MeldungsArt.Anfrage, Minuten: minuten, Nachricht: nachricht)));
        anfrageFenster.Show();
        anfrageFenster.Activate();
    }

    private void AuswahlZeigen() {
        if (auswahl.Count > 0 || lernStand is not { Aktiv: true }) return;
        var sichtbarAuf = Screen.PrimaryScreen ?? Screen.AllScreens[0];
        foreach (var feld in Screen.AllScreens) {
            var fenster = new AuswahlFenster(feld, feld.Equals(sichtbarAuf), Vorname, lernStand, restSekunden, aufgaben, letzteWelt,
                (lernen) => {
                    Senden(new Meldung(MeldungsArt.Auswahl, Nachricht: lernen ? "lernen" : "spielen"));
                    AuswahlSchliessen();
                    if (lernen) LernenOeffnen();
                });
            fenster.Show();
            auswahl.Add(fenster);
        }
        auswahl.FirstOrDefault(f => f.ShowInTaskbar)?.Activate();
        if (lernStand.Vollversion) Senden(new Meldung(MeldungsArt.WeltLaden));
    }

    private void VerdienenZeigen() {
        if (verdienen.Count > 0 || lernStand is null) return;
        AuswahlSchliessen();
        var sichtbarAuf = Screen.PrimaryScreen ?? Screen.AllScreens[0];
        foreach (var feld in Screen.AllScreens) {
            var fenster = new VerdienFenster(feld, feld.Equals(sichtbarAuf), Vorname, lernStand, aufgaben, letzteWelt,
                () => LernenOeffnen(), () => AufgabenOeffnen(), () => AnfrageOeffnen());
            fenster.Show();
            verdienen.Add(fenster);
        }
        verdienen.FirstOrDefault(f => f.ShowInTaskbar)?.Activate();
        if (lernStand.Vollversion) Senden(new Meldung(MeldungsArt.WeltLaden));
    }

    private void VerdienenSchliessen() {
        foreach (var fenster in verdienen) fenster.Freigeben();
        verdienen.Clear();
    }

    private void AuswahlSchliessen() {
        foreach (var fenster in auswahl) fenster.Freigeben();
        auswahl.Clear();
    }

    private void AufgabenOeffnen() => LerncenterOeffnen("aufgaben");

    private void WeltOeffnen() {
        if (weltFenster is null || weltFenster.IsDisposed) {
            weltFenster = new WeltFenster(Vorname, Senden);
            weltFenster.Show();
        }
        if (weltFenster.WindowState == FormWindowState.Minimized)
            weltFenster.WindowState = FormWindowState.Normal;
        weltFenster.Activate();
    }

    private void LernenOeffnen() {
        if (lernFenster is not null && !lernFenster.IsDisposed) {
            lernFenster.Activate();
            return;
        }
        LerncenterOeffnen("lernen");
    }

    private void LerncenterOeffnen(string? ansicht = null) {
        if (lerncenter is not null && !lerncenter.IsDisposed) {
            lerncenter.Zeigen(ansicht);
            return;
        }
        lerncenter = new LerncenterFenster(Vorname, Senden, LernenStarten, WeltOeffnen, ansicht);
        lerncenter.ErinnerungenAktualisieren(erinnerungen);
        if (letzteWelt is not null) lerncenter.WeltAktualisieren(letzteWelt, null);
        lerncenter.Aktualisieren(lernStand, aufgaben, restText, restSekunden);
        lerncenter.Show();
        lerncenter.Activate();
    }

    private void LerncenterAktualisieren() {
        if (lerncenter is not null && !lerncenter.IsDisposed) {
            lerncenter.Aktualisieren(lernStand, aufgaben, restText, restSekunden);
        }
    }

    // Fach und Dauer starten das Lernen; nur zugelassene Dauern gelten.
    private void LernenStarten(string fachUndDauer) {
        if (lernStand is not { Aktiv: true } || (lernFenster is not null && !lernFenster.IsDisposed)) return;
        if (lernStand.GenugFuerHeute) {
            using var v = new Vorleser();
            v.Sprechen("Für heute ist genug Bildschirm. Morgen kannst du wieder lernen!");
            MessageBox.Show($"Für heute ist genug Bildschirm. Morgen kannst du wieder lernen!",
                "Genug für heute", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        var teile = fachUndDauer.Split(':');
        int minuten = teile.Length > 1 && int.TryParse(teile[1], out var gewaehlt) && lernStand.Dauern.Contains(gewaehlt)
            ? gewaehlt : lernStand.Minuten;

        if (lernStand.LohnFuer(minuten) > 0 && lernStand.FuerMorgen(DateTime.Now.AddMinutes(minuten))
            && lernStand.SchlussAb is { } schlussAb) {
            using var hinweis = new SchlussHinweis(schlussAb);
            if (hinweis.ShowDialog() != DialogResult.OK) return;
        }

        lernFenster = new LernFenster(lernStand, teile[0], minuten, Vorname,
            ergebnis => Senden(new Meldung(MeldungsArt.LernModul, Lernen: ergebnis)));
        lernFenster.Show();
        lernFenster.Activate();
    }

    private void Beenden() {
        RahmenAusblenden();
        AuswahlSchliessen();
        VerdienenSchliessen();
        lerncenter?.Dispose();
        symbol.Visible = false;
        symbol.Dispose();
        ExitThread();
    }

    private static Icon SymbolZeichnen() {
        using var bild = new Bitmap(32, 32);
        using (var g = Graphics.FromImage(bild)) LogoMaler.Zeichnen(g, new RectangleF(0, 0, 32, 32));
        return Icon.FromHandle(bild.GetHicon());
    }
}
