/*
 * Keeps this PC in step with the parents' backend through Supabase RPC calls, and turns the
 * answers into notices and commands for the child's companion app. Laufen ticks every two seconds.
 * While unpaired it applies the local regeln.json, writing a template first if the file is
 * missing. Once paired it runs MitServerAbgleichen right after pairing, on every 30th tick, or
 * when the signal fires. A sync reports usage and fetches rules by hash, then saves changed rules
 * and compares request and task statuses with the remembered ones so only changes produce notices.
 * Companion events send time requests and learning results outside the loop; every path shares one
 * cached access token guarded by a semaphore.
 */
using System.Text.Json;
using Bildschirmzeit.Gemeinsam;
using Microsoft.Extensions.Logging;

namespace Bildschirmzeit.Dienst;

/// <summary>Hält den PC mit dem Server in Verbindung: Regeln holen, Nutzung melden, Antworten weitergeben.</summary>
internal partial class Synchronisierung : SicherDienst {
    private readonly Zustand zustand;
    private readonly SupabaseEinstellungen supabase;
    private readonly BegleiterVerbindung begleiter;
    private readonly AppKatalog katalog;
    private readonly ILogger<Synchronisierung> log;
    private readonly Sofortsignal signal;
    /// <summary>
    /// Device id that app infos were last reported for; a different id makes AppInfosMelden queue
    /// every app again.
    /// </summary>
    private Guid? gemeldetFuerGeraet;
    /// <summary>
    /// Stays false until the first full pass over task completions, so statuses already present at
    /// start raise no notice.
    /// </summary>
    private bool aufgabenGeladen;
    private bool anfragenGeladen;
    /// <summary>
    /// Counts syncs with Vollversion set; TeamPruefen runs when the count before incrementing is a
    /// multiple of 38.
    /// </summary>
    private int abgleiche;
    /// <summary>
    /// Hash of the rules last taken from the server, sent with regeln_abrufen; null forces a full
    /// answer.
    /// </summary>
    private string? regelnHash;
    /// <summary>
    /// Last write time of regeln.json that was read; starts at the default value, so the first
    /// check always reads the file.
    /// </summary>
    private DateTime lokalerStand;
    private bool warGekoppelt;
    private bool serverErreichtGemeldet;
    /// <summary>
    /// Starts at DateTime.MinValue, so the first sync always reports the version.
    /// </summary>
    private DateTime versionNaechsterVersuch;
    private readonly LernPakete lernPakete = new();
    /// <summary>
    /// Cached token, its expiry minus a safety margin, and the device it belongs to; only
    /// AccessTokenHolen writes them, under anmeldeSperre.
    /// </summary>
    private string? accessToken;
    private DateTime accessTokenGueltigBis;
    private Guid? accessTokenFuerGeraet;
    private readonly SemaphoreSlim anmeldeSperre = new(1, 1);
    /// <summary>
    /// Last status seen per request id or per completion id, so notices fire only when a status
    /// changes.
    /// </summary>
    private readonly Dictionary<Guid, string> bekannteAnfragen = new();
    private readonly Dictionary<Guid, string> bekannteAufgaben = new();
    /// <summary>
    /// Learning results that failed for lack of network; filled from event handlers and drained by
    /// the sync, so every access takes a lock.
    /// </summary>
    private readonly List<(LernErgebnis Ergebnis, DateOnly Datum)> offeneLernmodule = new();
    private HashSet<Guid>? geseheneAufgaben;
    /// <summary>
    /// Written to regeln.json when that file is missing; the example entries stay inactive until
    /// their leading // is removed.
    /// </summary>
    private const string Vorlage = """
        {
          // Diese Regeln gelten, solange der PC nicht mit der Eltern-App gekoppelt ist.
          // Änderungen werden nach dem Speichern sofort übernommen.
          // Zum Aktivieren eines Beispiels die zwei Schrägstriche // davor entfernen.

          // Gesamte Bildschirmzeit pro Tag in Minuten (null = kein Limit)
          "tageslimit_minuten": null,

          // Limit pro Programm in Minuten. Name = Prozessname ohne ".exe" (Task-Manager → Details)
          "app_limits_minuten": {
            // "notepad": 3
          },

          // Diese Programme werden sofort geschlossen
          "gesperrte_apps": [
            // "mspaint"
          ],

          // Sperrzeiten. Tage: 1 = Montag … 7 = Sonntag
          "sperrzeiten": [
            // { "tage": [1, 2, 3, 4, 5], "von": "20:00", "bis": "07:00" }
          ]
        }
        """;

    /// <summary>
    /// Wires companion events to fire-and-forget sends; the tasks are discarded, so each handler
    /// catches its own expected errors.
    /// </summary>
    public Synchronisierung(Zustand zustand, SupabaseEinstellungen supabase, BegleiterVerbindung begleiter, AppKatalog katalog, ILogger<Synchronisierung> log) {
        this.zustand = zustand;
        this.supabase = supabase;
        this.begleiter = begleiter;
        this.katalog = katalog;
        this.log = log;
        signal = new Sofortsignal(supabase, log);
        begleiter.AnfrageErhalten += (minuten, nachricht) => _ = AnfrageSenden(minuten, nachricht);
        // The date is fixed when the event arrives, so a result queued for later still carries its
        // original day.
        begleiter.LernModulErhalten += ergebnis => _ = LernmodulSenden(ergebnis, DateOnly.FromDateTime(DateTime.Now));
        begleiter.AufgabeOderWelt += meldung => _ = AufgabeOderWeltBehandeln(meldung);
        // Nach jedem (Wieder-)Verbinden frischen Lernstand schicken.
        begleiter.NeuVerbunden += () => begleiter.Senden(lernPakete.Befehl());
        // Reports the logout to the server whenever Lebenszeit raises Abmelden.
        Lebenszeit.Abmelden += AbmeldungSenden;
    }

    /// <summary>Server informieren, dass dieser PC nicht mehr genutzt wird.</summary>
    private void AbmeldungSenden(string grund) {
        // Without stored pairing credentials there is nothing to log out, so nothing is sent.
        var zugang = Geraetezugang.Laden();
        if (zugang is null)
            return;
        try {
            // Runs synchronously and blocks the caller for at most about four seconds; the same
            // deadline also cancels the token refresh and the RPC.
            using var frist = new CancellationTokenSource(TimeSpan.FromSeconds(4));
            // Errors inside the task come back from Wait as an AggregateException and are caught
            // below as a warning.
            Task.Run(async () => {
                var backend = new Backend(supabase);
                string token = await AccessTokenHolen(backend, zugang, frist.Token);
                await backend.Rpc("geraet_abmelden", new { p_grund = grund }, token, frist.Token);
            }).Wait(TimeSpan.FromSeconds(4));
            log.LogInformation("Abmeldung gesendet: {Grund}", grund);
        } catch (Exception e) {
            log.LogWarning("Abmeldung ({Grund}) nicht gesendet: {Fehler}", grund, e.Message);
        }
    }

    /// <summary>
    /// The two-second timer drives everything: tick % 15 saves state about every 30 seconds, and
    /// tick % 30 syncs about every 60 seconds; both are true at tick 0.
    /// </summary>
    protected override async Task Laufen(CancellationToken stop) {
        RegelnBeimStartLaden();
        using var takt = new PeriodicTimer(TimeSpan.FromSeconds(2));
        var tick = 0;
        do {
            // A failed tick is logged and the loop goes on; only an exception raised after stop
            // was requested leaves the loop.
            try {
                if (tick % 15 == 0)
                    zustand.Speichern();
                // Pairing data is reread on every tick, so pairing or unpairing takes effect
                // within about two seconds.
                var zugang = Geraetezugang.Laden();
                if (zugang is null) {
                    warGekoppelt = false;
                    regelnHash = null; // nach dem nächsten Koppeln die Regeln ganz neu holen
                    // Clears the child for the signal while unpaired.
                    signal.KindSetzen(null, stop);
                    // Noch ohne Kopplung die lokale Vorlage benutzen; danach hält sie der Server-Abgleich.
                    LokaleRegelnNeuLaden();
                }
                // Nach dem Koppeln sofort ein Mal voll abgleichen, sonst erst alle ~60 Sek.
                else if (!warGekoppelt || tick % 30 == 0 || signal.Abholen()) {
                    warGekoppelt = true;
                    await MitServerAbgleichen(zugang, stop);
                }
            } catch (Exception e) when (!stop.IsCancellationRequested) {
                log.LogWarning("Abgleich fehlgeschlagen: {Fehler}", e.Message);
            }

            // Counts up even after a failed tick, so the save and sync cadence stays fixed.
            tick++;
        } while (await takt.WaitForNextTickAsync(stop));
    }

    /// <summary>
    /// Saves the usage state once more before the base class stops the loop.
    /// </summary>
    public override async Task StopAsync(CancellationToken stop) {
        zustand.Speichern();
        await base.StopAsync(stop);
    }

    private static string LokaleRegeln => Datenordner.Datei("regeln.json");

    /// <summary>Zuletzt bestätigte Eltern-Regeln; sie greifen, falls der Server gerade nicht erreichbar ist.</summary>
    private static string ServerRegeln => Datenordner.Datei("regeln-vom-server.json");

    /// <summary>Beim Start: zuerst die vom Server bestätigten Regeln, sonst die lokalen.</summary>
    private void RegelnBeimStartLaden() {
        // Confirmed server rules are used only while the device is paired; otherwise, or if that
        // file yields nothing, the local file applies.
        if (Geraetezugang.Laden() is not null && SichereDatei.Lesen(ServerRegeln, Regeln.AusJson, true) is { } bestaetigt)
            zustand.Regeln = bestaetigt;
        else
            LokaleRegelnNeuLaden();
    }

    /// <summary>Die lokale Datei nur neu lesen, wenn sie sich geändert hat.</summary>
    private void LokaleRegelnNeuLaden() {
        // Recreates the template if the file was deleted, so the child's PC always has an editable
        // rules file.
        if (!File.Exists(LokaleRegeln))
            File.WriteAllText(LokaleRegeln, Vorlage);
        var stand = File.GetLastWriteTimeUtc(LokaleRegeln);
        // Matching write times mean the file is unchanged, so nothing is parsed again.
        if (stand == lokalerStand)
            return;
        // Set before parsing, so a broken file is not parsed again until it is saved anew; the
        // previous rules stay active until then.
        lokalerStand = stand;
        try {
            // Only IO and JSON errors are caught here; any other error reaches the loop's handler
            // in Laufen.
            zustand.Regeln = Regeln.AusJson(File.ReadAllText(LokaleRegeln));
            zustand.Regeln.Vollversion = false; // die Vollversion meldet allein der Server
            log.LogInformation("Lokale Regeln geladen: {Pfad}", LokaleRegeln);
        } catch (Exception e) when (e is IOException or JsonException)
        { log.LogError("regeln.json ist fehlerhaft, die alten Regeln bleiben aktiv: {Fehler}", e.Message); }
    }

    /// <summary>
    /// Refreshes the token only when none is cached, it has expired, or it belongs to another
    /// device id; otherwise it returns the cached one.
    /// </summary>
    private async Task<string> AccessTokenHolen(Backend backend, Geraetezugang zugang, CancellationToken stop) {
        // The loop and the event handlers can call this at the same time; the semaphore lets only
        // one refresh and store the new refresh token at a time.
        await anmeldeSperre.WaitAsync(stop);
        try {
            // Neu gekoppelt → der Token des alten Geräts gilt nicht mehr.
            if (accessToken is null || DateTime.UtcNow >= accessTokenGueltigBis || accessTokenFuerGeraet != zugang.GeraetId) {
                var backendAnmeldung = await backend.Erneuern(zugang.RefreshToken, stop);
                zugang.RefreshToken = backendAnmeldung.RefreshToken;
                // The refresh token from the answer replaces the stored one right away, so the
                // next refresh uses it.
                zugang.Speichern();
                accessToken = backendAnmeldung.AccessToken;
                // Treats the token as expired 120 seconds early; a lifetime of 3600 seconds counts
                // as valid for 3480.
                accessTokenGueltigBis = DateTime.UtcNow.AddSeconds(backendAnmeldung.GueltigSekunden - 120);
                accessTokenFuerGeraet = zugang.GeraetId;
            }
            return accessToken;
        } finally {
            anmeldeSperre.Release();
        }
    }

    /// <summary>
    /// Order matters: usage is reported first, then rules are fetched; version, app infos, learning
    /// packs and queued results follow with the same token.
    /// </summary>
    private async Task MitServerAbgleichen(Geraetezugang zugang, CancellationToken stop) {
        if (!supabase.Vorhanden) {
            log.LogWarning("Gerät ist gekoppelt, aber in appsettings.json fehlen Supabase-Url/PublishableKey.");
            return;
        }

        var backend = new Backend(supabase);
        var token = await AccessTokenHolen(backend, zugang, stop);
        var nutzung = zustand.Momentaufnahme();
        await backend.Rpc("nutzung_melden", new { p_datum = nutzung.Datum, p_apps = nutzung.SekundenProApp }, token, stop);

        var antwort = await backend.Rpc("regeln_abrufen", new { p_datum = nutzung.Datum, p_hash = regelnHash }, token, stop);
        var regeln = zustand.Regeln;
        // A missing "unveraendert" counts as changed; only an explicit true skips parsing and
        // notices.
        if (!antwort.TryGetProperty("unveraendert", out var unveraendert) || !unveraendert.GetBoolean()) {
            regeln = Regeln.AusJson(antwort.GetRawText());
            if (antwort.TryGetProperty("kind_id", out var kind) && Guid.TryParse(kind.GetString(), out var kindId))
                signal.KindSetzen(kindId, stop);
            // GetProperty throws if the field is missing, which fails the whole sync and leaves
            // the old hash in place.
            zustand.AndereGeraeteSekunden = antwort.GetProperty("andere_geraete_sekunden").GetInt32();
            // Comparing serialized JSON avoids rewriting the file when nothing changed; a missing
            // file is written even if the rules match.
            if (regeln.AlsJson() != zustand.Regeln.AlsJson() || !File.Exists(ServerRegeln)) {
                zustand.Regeln = regeln;
                SichereDatei.Schreiben(ServerRegeln, regeln.AlsJson());
                log.LogInformation("Regeln vom Server übernommen.");
            }
            if (antwort.TryGetProperty("anfragen", out var anfragen))
                AntwortenMelden(anfragen);
            // Completion statuses are compared before new tasks are detected; both use the freshly
            // parsed task list.
            AufgabenAntwortenMelden(regeln.Aufgaben);
            NeueAufgabenMelden(regeln.Aufgaben);
            // Stored last, so if an earlier step throws, the old hash stays and the next sync asks
            // for the full rules again.
            regelnHash = antwort.TryGetProperty("hash", out var hash) ? hash.GetString() : null;
        }

        if (DateTime.UtcNow >= versionNaechsterVersuch) {
            var version = Aktualisierung.EigeneVersion;
            // Version.Build is -1 when not set, so Math.Max makes version 1.4 with no build report
            // as "1.4.0".
            var parameter = new { p_version = $"{version.Major}.{version.Minor}.{Math.Max(0, version.Build)}" };
            try {
                var kanal = await backend.Rpc("geraet_melden", parameter, token, stop);
                // Only the exact string "test" selects the test channel; any other answer means
                // "stabil".
                zustand.UpdateKanal = kanal.ValueKind == JsonValueKind.String && kanal.GetString() == "test" ? "test" : "stabil";
                versionNaechsterVersuch = DateTime.UtcNow.AddHours(6);
            }
            catch (BackendFehler) {
                // Deployment mit dem älteren Funktionsvertrag.
                try { await backend.Rpc("geraet_version_melden", parameter, token, stop); } catch (BackendFehler) { }
                versionNaechsterVersuch = DateTime.UtcNow.AddHours(1);
            }
        }
        await AppInfosMelden(backend, zugang, token, stop);
        // Learning packs are refreshed on every sync; the companion gets a new command only when
        // something actually changed.
        var lernpaketeNeu = await lernPakete.Aktualisieren(backend, token, regeln.LernenFaecher, stop);
        if (lernpaketeNeu) {
            begleiter.Senden(lernPakete.Befehl());
            log.LogInformation("Neue Lernpakete übernommen.");
        }
        // abgleiche++ is evaluated only when Vollversion is true, so it counts only those syncs:
        // the first is checked, then every 38th, roughly 38 minutes at the 60-second cadence.
        if (regeln.Vollversion && abgleiche++ % 38 == 0)
            await TeamPruefen(backend, token, stop);

        List<(LernErgebnis Ergebnis, DateOnly Datum)> ausstehend;
        // Copies and empties the queue under the lock, then sends outside it; a result that fails
        // again for lack of network is queued again by LernmodulSenden.
        lock (offeneLernmodule) {
            ausstehend = [.. offeneLernmodule];
            offeneLernmodule.Clear();
        }
        foreach (var (ergebnis, datum) in ausstehend)
            await LernmodulSenden(ergebnis, datum);
        // Logs the first successful contact only once per run.
        if (!serverErreichtGemeldet) {
            serverErreichtGemeldet = true;
            log.LogInformation("Mit dem Server verbunden – Nutzung wird jede Minute gemeldet, Änderungen der Eltern kommen sofort.");
        }
    }

    private static string TeamGefeiertDatei => System.IO.Path.Combine(Datenordner.Pfad, "team-gefeiert.txt");

    /// <summary>
    /// Prüft, ob das Teamziel der Woche erreicht ist, und freut sich mit den Kindern (einmal pro Woche).
    /// Fehler hier sind nie so schlimm, dass der Abgleich scheitert – deshalb bewusst geschluckt.
    /// </summary>
    private async Task TeamPruefen(Backend backend, string token, CancellationToken stop) {
        // Any of the listed failures ends the check quietly, and the next scheduled check tries
        // again.
        try {
            var team = await backend.Rpc("team_abrufen", new { p_datum = DateOnly.FromDateTime(DateTime.Now) }, token, stop);
            if (!team.TryGetProperty("verbunden", out var verbunden) || !verbunden.GetBoolean())
                return;
            var ziel = team.GetProperty("ziel").GetInt32();
            var sterne = team.GetProperty("sterne").GetInt32();
            var woche = team.GetProperty("woche_start").GetString() ?? "";
            // A goal of 0 is treated as no goal, so there is nothing to celebrate.
            if (ziel == 0 || sterne < ziel)
                return;
            // The file holds the week_start of the last celebration, so each week is celebrated
            // once; it is written before the effect is sent.
            if (System.IO.File.Exists(TeamGefeiertDatei) && System.IO.File.ReadAllText(TeamGefeiertDatei).Trim() == woche)
                return;
            System.IO.File.WriteAllText(TeamGefeiertDatei, woche);
            var bonus = team.GetProperty("bonus").GetInt32();
            begleiter.Senden(new Befehl(BefehlsArt.Effekt, "Teamziel geschafft!",
                $"Ihr habt zusammen {sterne} Sterne gesammelt – du bekommst {bonus} Bonussterne!"));
            log.LogInformation("Teamziel der Woche erreicht.");
        }
        catch (Exception e) when (e is BackendFehler or HttpRequestException or TaskCanceledException or JsonException or KeyNotFoundException or InvalidOperationException) {
            // Still: der nächste Abgleich versucht es erneut.
        }
    }

    /// <summary>
    /// On the first call the device id is only recorded; a later change of device marks every app
    /// as unreported, so all of them go to the new device.
    /// </summary>
    private async Task AppInfosMelden(Backend backend, Geraetezugang zugang, string token, CancellationToken stop) {
        if (gemeldetFuerGeraet != zugang.GeraetId) {
            if (gemeldetFuerGeraet != null)
                katalog.AlleNeuMelden(); // anderer PC → die gleichen Apps neu ablegen
            gemeldetFuerGeraet = zugang.GeraetId;
        }
        // At most ten apps per sync; each is marked only after its RPC succeeds, so a failure
        // leaves the rest for the next sync.
        foreach (var (app, info) in katalog.NochNichtGemeldet(10)) {
            await backend.Rpc("app_info_melden", new { p_app = app, p_anzeigename = info.Anzeigename, p_icon_png = info.IconPng ?? "" }, token, stop);
            katalog.AlsGemeldetMarkieren(app);
        }
    }

    /// <summary>
    /// The first call only records statuses (anfragenGeladen is false), so answers given before the
    /// service started raise no notice.
    /// </summary>
    private void AntwortenMelden(JsonElement anfragen) {
        foreach (var anfrage in anfragen.EnumerateArray()) {
            var id = anfrage.GetProperty("id").GetGuid();
            var status = anfrage.GetProperty("status").GetString() ?? "offen";
            // Unknown ids give alt = null, so a request that is new and already answered counts as
            // a change once loading is done.
            bekannteAnfragen.TryGetValue(id, out var alt);
            bekannteAnfragen[id] = status;
            // "offen" never raises a notice, and a repeated status is skipped.
            if (!anfragenGeladen || alt == status || status == "offen")
                continue;
            if (status == "erlaubt") {
                var minuten = anfrage.GetProperty("erlaubte_minuten").GetInt32();
                // Negative minutes mean a deduction: -15 reads "15 Minuten abgezogen".
                if (minuten < 0)
                    begleiter.Hinweis("Weniger Zeit", $"Deine Eltern haben dir heute {-minuten} Minuten abgezogen.");
                else
                    begleiter.Hinweis("Mehr Zeit!", $"Du hast {minuten} Minuten zusätzlich bekommen.");
                log.LogInformation("Anfrage erlaubt: +{Minuten} Minuten", minuten);
            }
            else if (status == "abgelehnt") {
                begleiter.Hinweis("Anfrage abgelehnt", "Deine Eltern haben heute keine zusätzliche Zeit erlaubt.");
                log.LogInformation("Anfrage abgelehnt");
            }
        }
        // Set only after a full pass, so the first answer as a whole serves as the baseline.
        anfragenGeladen = true;
    }

    private static string GeseheneAufgabenDatei => Datenordner.Datei("aufgaben-gesehen.txt");

    /// <summary>Beim ersten Mal nichts melden – die Aufgaben stehen schon ruhig im Täfelchen.</summary>
    private void NeueAufgabenMelden(List<AufgabeInfo> aufgaben) {
        // The seen set is loaded lazily; lines that don't parse as a Guid become Guid.Empty.
        if (geseheneAufgaben is null) {
            if (File.Exists(GeseheneAufgabenDatei))
                geseheneAufgaben = [.. File.ReadAllLines(GeseheneAufgabenDatei).Select(z => Guid.TryParse(z, out var id) ? id : Guid.Empty)];
            else {
                // Without a file, every current task counts as seen and no notice is sent, so a
                // first start does not announce old tasks.
                geseheneAufgaben = [.. aufgaben.Select(a => a.Id)];
                File.WriteAllLines(GeseheneAufgabenDatei, geseheneAufgaben.Select(id => id.ToString()));
                return;
            }
        }
        var neue = aufgaben.Where(a => !geseheneAufgaben.Contains(a.Id)).ToList();
        if (neue.Count == 0)
            return;
        geseheneAufgaben.UnionWith(neue.Select(a => a.Id));
        // Stores only the last 500 ids; the set in memory keeps all of them until the process
        // restarts.
        File.WriteAllLines(GeseheneAufgabenDatei, geseheneAufgaben.TakeLast(500).Select(id => id.ToString()));
        // Only tasks that are not challenges and have no status or the status "abgelehnt" are
        // announced, but all new ids are marked as seen.
        var melden = neue.Where(a => !a.Challenge && a.Status is null or "abgelehnt").ToList();
        if (melden.Count == 0)
            return;
        string ueberschrift, text;
        // One task with 10 bonus minutes and 2 stars gives "Belohnung: +10 Min. Spielzeit · ★ 2
        // Sterne". With five tasks the heading is "5 neue Aufgaben", followed by three titles and
        // " …".
        if (melden.Count == 1) {
            var aufgabe = melden[0];
            var belohnung = new List<string>();
            if (aufgabe.BonusMinuten > 0)
                belohnung.Add($"+{aufgabe.BonusMinuten} Min. Spielzeit");
            if (aufgabe.Sterne > 0)
                belohnung.Add($"★ {aufgabe.Sterne} Sterne");
            ueberschrift = aufgabe.Titel;
            text = belohnung.Count > 0 ? "Belohnung: " + string.Join(" · ", belohnung) : "Deine Familie zählt auf dich!";
        }
        else {
            ueberschrift = $"{melden.Count} neue Aufgaben";
            text = string.Join(" · ", melden.Take(3).Select(a => a.Titel)) + (melden.Count > 3 ? " …" : "");
        }
        begleiter.Senden(new Befehl(BefehlsArt.NeueAufgabe, ueberschrift, text));
    }

    /// <summary>
    /// Tracked by ErledigtId, the id of a submission, not by task id; like request answers, the
    /// first pass only records statuses.
    /// </summary>
    private void AufgabenAntwortenMelden(List<AufgabeInfo> aufgaben) {
        foreach (var aufgabe in aufgaben.Where(a => a.ErledigtId.HasValue)) {
            var id = aufgabe.ErledigtId!.Value;
            bekannteAufgaben.TryGetValue(id, out var alt);
            bekannteAufgaben[id] = aufgabe.Status;
            if (!aufgabenGeladen || alt == aufgabe.Status)
                continue;
            // A confirmation shows a notice and also sends an effect; for example 5 minutes and 1
            // star becomes "„Titel“ ✓ · +5 Min. · ★ 1".
            if (aufgabe.Status == "bestaetigt") {
                var belohnung = new List<string>();
                if (aufgabe.BonusMinuten > 0)
                    belohnung.Add($"{aufgabe.BonusMinuten} Minuten Spielzeit");
                if (aufgabe.Sterne > 0)
                    belohnung.Add($"{aufgabe.Sterne} Sterne");
                begleiter.Hinweis("Super gemacht!", $"„{aufgabe.Titel}“ wurde bestätigt." +
                    (belohnung.Count > 0 ? " Du bekommst " + string.Join(" und ", belohnung) + "." : ""));
                var freudenTexte = new List<string> { $"„{aufgabe.Titel}“ ✓" };
                if (aufgabe.BonusMinuten > 0) freudenTexte.Add($"+{aufgabe.BonusMinuten} Min.");
                if (aufgabe.Sterne > 0) freudenTexte.Add($"★ {aufgabe.Sterne}");
                begleiter.Senden(new Befehl(BefehlsArt.Effekt, "Super gemacht!", string.Join(" · ", freudenTexte)));
            }
            else if (aufgabe.Status == "abgelehnt")
                begleiter.Hinweis("Noch nicht ganz", $"„{aufgabe.Titel}“ wurde nicht bestätigt. Versuch es noch einmal!");
        }
        aufgabenGeladen = true;
    }

    /// <summary>Die Welt-Antwort des Servers an den Begleiter durchreichen.</summary>
    private void WeltSenden(JsonElement antwort) => begleiter.Senden(new Befehl(BefehlsArt.WeltStand, null, null, false, null, null, null,
        JsonSerializer.Deserialize<WeltStand>(antwort.GetRawText(), new JsonSerializerOptions { PropertyNameCaseInsensitive = true })));

    /// <summary>Übrige Spielzeit heute (Eltern-Limit abzüglich dieser und der übrigen Geräte), sonst null.</summary>
    private int? RestMinuten() => zustand.RestSekunden() / 60;

    /// <summary>
    /// Lernmodul beendet: an den Server melden und die Bonuszeit gleich ins Tagesbudget übernehmen.
    /// </summary>
    private async Task LernmodulSenden(LernErgebnis ergebnis, DateOnly datum) {
        // Uses CancellationToken.None, so a service stop does not cancel a result already on its
        // way.
        var zugang = Geraetezugang.Laden();
        if (zugang is null || !supabase.Vorhanden) {
            begleiter.Hinweis("Gut gemacht!", "Dieser PC ist noch nicht mit der Eltern-App verbunden – Bonuszeit gibt es erst danach.");
            return;
        }
        try {
            var backend = new Backend(supabase);
            var token = await AccessTokenHolen(backend, zugang, CancellationToken.None);
            // Höchstens 15 Minuten vor Schluss gelernt: die Bonuszeit gilt erst für morgen.
            var schluss = datum == DateOnly.FromDateTime(DateTime.Now) ? zustand.Regeln.SchlussHeuteAb(DateTime.Now) : null;
            // True if the end time is at most SchlussPufferMinuten away, or has already passed,
            // since the difference is then negative.
            bool morgen = schluss is { } s && s - DateTime.Now <= TimeSpan.FromMinutes(LernStand.SchlussPufferMinuten);
            var args = new Dictionary<string, object?> {
                ["p_datum"] = datum, ["p_fach"] = ergebnis.Fach, ["p_sekunden_aktiv"] = ergebnis.SekundenAktiv,
                ["p_aufgaben"] = ergebnis.Aufgaben, ["p_richtig"] = ergebnis.Richtig, ["p_fehler"] = ergebnis.Fehler,
                ["p_dauer"] = ergebnis.Dauer > 0 ? ergebnis.Dauer : null, ["p_geraten"] = ergebnis.Geraten
            };
            if (morgen) args["p_morgen"] = true;
            var antwort = await backend.Rpc("lernmodul_melden", args, token);
            // The request for tomorrow only applies if the server confirms it with morgen: true.
            morgen = morgen && antwort.TryGetProperty("morgen", out var am) && am.ValueKind == JsonValueKind.True;
            var bestanden = antwort.GetProperty("bestanden").GetBoolean();
            var bonus = antwort.GetProperty("bonus_minuten").GetInt32();
            log.LogInformation("Lernmodul gemeldet: bestanden={Bestanden}, Bonus={Bonus} Min.", bestanden, bonus);

            // Modulzähler nachführen, damit Modulziele am selben Tag sofort mitgezählt werden.
            var regeln = zustand.Regeln;
            // Reading the remaining time before and after the change lets the notice show both
            // values.
            var vorher = RestMinuten();
            if (bestanden && datum == DateOnly.FromDateTime(DateTime.Now)) {
                regeln.ModuleHeute++;
                if (bonus > 0 && !morgen) {
                    regeln.BonusModuleHeute++;
                    regeln.BonusMinuten += bonus;
                }
            }
            var nachher = RestMinuten();
            log.LogInformation("Restzeit vorher {Vorher} Min., nachher {Nachher} Min.", vorher, nachher);
            var restText = vorher is { } vorherMin && nachher is { } nachherMin
                ? $" Deine Spielzeit: vorher {vorherMin} Min. → jetzt noch {nachherMin} Min." : "";
            bool tagesgrenze = antwort.TryGetProperty("tagesgrenze", out var tg) && tg.ValueKind == JsonValueKind.True;
            if (morgen)
                begleiter.Hinweis("Zeit für morgen!", $"Super gelernt! Heute ist ab {schluss:HH:mm} Uhr Schluss – deine {bonus} Minuten Spielzeit bekommst du morgen.");
            else if (bonus > 0)
                begleiter.Hinweis("Zeit verdient!", $"Super gelernt – du hast {bonus} Minuten Spielzeit dazubekommen.{restText}"
                    + (tagesgrenze ? " Mehr Spielzeit gibt es fürs Lernen heute nicht – morgen wieder!" : ""));
            else if (bestanden)
                begleiter.Hinweis("Gut gemacht!", "Super geübt! Deine Spielzeit fürs Lernen hast du heute schon bekommen – morgen gibt's wieder welche.");
        } catch (Exception e) when (e is HttpRequestException or TaskCanceledException) {
            lock (offeneLernmodule)
                offeneLernmodule.Add((ergebnis, datum));
            begleiter.Hinweis("Gut gemacht!", "Gerade ist kein Internet da. Dein Ergebnis wird übertragen, sobald die Verbindung wieder steht.");
        }
        catch (BackendFehler e) {
            log.LogWarning("Lernmodul konnte nicht gemeldet werden: {Fehler}", e.Message);
            begleiter.Hinweis("Ergebnis nicht übertragen", e.Message);
        }
    }

    /// <summary>Bildschirmzeit-Anfrage des Kindes an den Server senden (Eltern sehen sie in der App).</summary>
    private async Task AnfrageSenden(int minuten, string nachricht) {
        var zugang = Geraetezugang.Laden();
        if (zugang is null || !supabase.Vorhanden) {
            begleiter.Hinweis("Anfrage nicht möglich", "Dieser PC ist noch nicht mit der Eltern-App verbunden.");
            return;
        }

        try {
            var backend = new Backend(supabase);
            var token = await AccessTokenHolen(backend, zugang, CancellationToken.None);
            // A null message is sent as an empty string.
            await backend.Rpc("zeit_anfragen", new { p_datum = DateOnly.FromDateTime(DateTime.Now), p_minuten = minuten, p_nachricht = nachricht ?? "" }, token);
            begleiter.Hinweis("Anfrage gesendet", $"Du hast um {minuten} Minuten gebeten. Du bekommst Bescheid, sobald deine Eltern antworten.");
            log.LogInformation("Anfrage gesendet: {Minuten} Minuten", minuten);
        } catch (Exception e) when (e is BackendFehler or HttpRequestException or TaskCanceledException) {
            // Backend errors show the server's message to the child; network errors show a generic
            // notice.
            begleiter.Hinweis("Anfrage nicht gesendet", e is BackendFehler ? e.Message : "Keine Internetverbindung.");
            log.LogWarning("Anfrage fehlgeschlagen: {Fehler}", e.Message);
        }
    }
}
