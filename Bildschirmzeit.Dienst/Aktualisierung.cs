using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using Bildschirmzeit.Gemeinsam;
using Microsoft.Extensions.Logging;

namespace Bildschirmzeit.Dienst;

/// <summary>
/// Hält Tendaroo aktuell.
/// Fragt regelmäßig die Versionsliste (/versionen.json) ab. Gibt es eine neuere Version,
/// lädt der Dienst sie, prüft die Prüfsumme und installiert sie – in einem ruhigen
/// Moment, leise und ohne Neustart.
/// </summary>
internal class Aktualisierung : SicherDienst
{
    /// <summary>Die Update-Seite; appsettings.json kann unter „Aktualisierung:Seite“ eine andere nennen.</summary>
    internal static string Seite { get; set; } = "https://updates.example/";
    private static string VersionenAdresse => Seite + "versionen.json";
    private static readonly TimeSpan Pruefabstand = TimeSpan.FromHours(1);

    /// <summary>Wartezeit beim Start und zwischen zwei Runden (Tests kürzen sie).</summary>
    internal TimeSpan Anlauf = TimeSpan.FromSeconds(30), Takt = TimeSpan.FromMinutes(1);

    /// <summary>So lange Ruhe, gilt ein Moment als ruhig.</summary>
    private const int RuhigNachSekunden = 900;
    private readonly HttpClient web = new() { Timeout = TimeSpan.FromMinutes(10) };
    private readonly Zustand zustand;
    private readonly BegleiterVerbindung begleiter;
    private readonly ILogger<Aktualisierung> log;

    /// <summary>
    /// Weckt die Prüfschleife vorzeitig („Jetzt nach Updates suchen").
    /// </summary>
    private readonly SemaphoreSlim wecker = new(0);
    private volatile bool sofort;

    /// <summary>Nur, wenn Eltern auf ein Signal gewartet haben, kommt ein Hinweis.</summary>
    private volatile bool sofortGemeldet;

    /// <summary>Version des laufenden Dienstes.</summary>
    public static Version EigeneVersion { get; } =
        System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0, 0);

    /// <summary>
    /// Merkt sich den zuletzt bearbeiteten Update-Wunsch der Eltern
    /// (Zeitpunkt in Sekunden), damit jeder Wunsch nur einmal zählt.
    /// </summary>
    private static string AnforderungDatei =>
        Datenordner.Datei("update-anforderung.txt");

    public Aktualisierung(Zustand zustand, BegleiterVerbindung begleiter, ILogger<Aktualisierung> log)
    {
        this.zustand = zustand;
        this.begleiter = begleiter;
        this.log = log;
        begleiter.UpdateGewuenscht += () => JetztSuchen(meldenAnKind: true);
    }

    /// <summary>Sucht sofort nach einem Update; auf Wunsch wird das Ergebnis angezeigt.</summary>
    public void JetztSuchen(bool meldenAnKind)
    {
        sofort = true;
        sofortGemeldet = meldenAnKind;
        wecker.Release();
    }

    protected override async Task Laufen(CancellationToken stop)
    {
        await Task.Delay(Anlauf, stop); // Internet braucht einen Moment
        string? setup = null;
        var naechstePruefung = DateTime.MinValue;
        string? geprueftImKanal = null;
        while (!stop.IsCancellationRequested)
        {
            try
            {
                ElternAnforderungPruefen();
                var brauchtGerade = sofort;
                // Prüfung nur stündlich – außer auf ausdrücklichen Wunsch der Eltern
                // oder nach dem Wechsel des Update-Kanals (dann zählt er sofort).
                if (brauchtGerade || DateTime.UtcNow >= naechstePruefung || geprueftImKanal != zustand.UpdateKanal)
                {
                    naechstePruefung = DateTime.UtcNow + Pruefabstand;
                    geprueftImKanal = zustand.UpdateKanal;
                    setup = await NeueVersionHolen(stop);
                    if (brauchtGerade && setup == null)
                    {
                        sofort = false; // nichts Neues
                        if (sofortGemeldet)
                            begleiter.Hinweis("Tendaroo ist aktuell",
                                $"Du hast schon die neueste Version ({Kurz(EigeneVersion)}).", false);
                    }
                }
                if (setup != null && (sofort || RuhigerMoment()))
                {
                    Installieren(setup, mitHinweis: sofort);
                    setup = null;
                    sofort = false;
                    await Task.Delay(TimeSpan.FromHours(1), stop); // Dienst will danach neu starten
                }
            }
            // OperationCanceled ist eine Exception – beim Dienststopp darf sie
            // keinen Krach im Ereignisprotokoll erzeugen.
            catch (Exception ex) when (!stop.IsCancellationRequested)
            {
                log.LogWarning(ex, "Update-Prüfung fehlgeschlagen");
                if (sofort && sofortGemeldet)
                    begleiter.Hinweis("Update gerade nicht möglich",
                        "Bitte später noch einmal versuchen – ist das Internet an?", false);
                sofort = false;
            }
            await wecker.WaitAsync(Takt, stop);
        }
    }

    /// <summary>
    /// Übernimmt einen Update-Wunsch, den die Eltern in den Regeln gesetzt haben.
    /// </summary>
    private void ElternAnforderungPruefen()
    {
        if (zustand.Regeln.UpdateAngefordert is not { } angefordert) return;
        var kennung = angefordert.ToUnixTimeSeconds().ToString();
        var letzte = File.Exists(AnforderungDatei) ? File.ReadAllText(AnforderungDatei).Trim() : "";
        if (letzte == kennung) return;
        // Der Wunsch wird immer bestätigt – auch einer von gestern:
        // was in der Datei steht, kommt nicht zweimal.
        File.WriteAllText(AnforderungDatei, kennung);
        // Nur ein Wunsch der letzten zwölf Stunden löst eine Suche aus.
        if (DateTimeOffset.UtcNow - angefordert > TimeSpan.FromHours(12)) return;
        log.LogInformation("Eltern haben ein Update angefordert.");
        JetztSuchen(meldenAnKind: false);
    }

    /// <summary>Mitten in der Nacht ist immer Zeit, sonst entscheidet es Ruhe am Gerät.</summary>
    private bool RuhigerMoment()
    {
        var stunde = DateTime.Now.Hour;
        if (stunde >= 1 && stunde < 5) return true;
        var session = Sitzung.Aktive();
        if (session < 0 || string.IsNullOrEmpty(Sitzung.Benutzername(session))) return true; // am Anmeldebildschirm
        var status = begleiter.LetzterStatus;
        if (status == null) return false;
        if (status.LeerlaufSekunden >= RuhigNachSekunden) return true;
        try
        {
            var name = Process.GetProcessById(status.VordergrundPid).ProcessName;
            return name.Equals("LockApp", StringComparison.OrdinalIgnoreCase);
        }
        catch (ArgumentException) { return false; }
    }

    /// <summary>Prüfen, laden, verifizieren. Liefert den Pfad des Setups oder null, wenn es nichts Neues gibt; ein abgelehntes Setup wirft.</summary>
    private async Task<string?> NeueVersionHolen(CancellationToken stop)
    {
        // Verbindungsfehler fängt der Aufrufer ab
        var manifestText = await web.GetStringAsync(
            $"{VersionenAdresse}?t={DateTime.UtcNow:yyyyMMddHHmm}", stop);
        using var manifest = JsonDocument.Parse(manifestText);
        if (!manifest.RootElement.TryGetProperty("windows", out var tendaroo)) return null;
        if (zustand.UpdateKanal == "test" &&
            manifest.RootElement.TryGetProperty("windows_test", out var test) &&
            Version.Parse(test.GetProperty("version").GetString()!) >
                Version.Parse(tendaroo.GetProperty("version").GetString()!))
            tendaroo = test;
        var neu = Version.Parse(tendaroo.GetProperty("version").GetString()!);
        if (neu <= Kurz(EigeneVersion)) return null;
        var adresse = tendaroo.GetProperty("url").GetString()!;
        var pruefsumme = tendaroo.GetProperty("sha256").GetString()!.ToLowerInvariant();
        // Nur Downloads von der eigenen Seite
        if (!adresse.StartsWith(Seite, StringComparison.OrdinalIgnoreCase) ||
            pruefsumme.Length != 64) throw new InvalidDataException($"Update {neu}: Adresse oder Prüfsumme abgelehnt");

        var ordner = Directory.CreateDirectory(Datenordner.Datei("update")).FullName;
        var datei = Path.Combine(ordner, $"Tendaroo-Setup-{neu}.exe");
        var vorhanden = File.Exists(datei) && ((await Pruefsumme(datei)) == pruefsumme);
        if (!vorhanden)
        {
            log.LogInformation("Lade Update {Neu} (installiert: {Alt})", neu, Kurz(EigeneVersion));
            // Nur, wenn Eltern auf ein Signal gewartet haben – ein nächtlicher
            // Stundensuchlauf darf keinen Meldungskasten auftauchen lassen.
            if (sofort && sofortGemeldet)
                begleiter.Hinweis("Update wird geladen",
                    $"Version {neu} kommt gleich – das dauert ein paar Minuten.", false);
            var teil = datei + ".teil";
            // Erst in eine Teildatei laden, dann prüfen.
            await using (var ziel = File.Create(teil))
            await using (var quelle = await web.GetStreamAsync(adresse, stop))
                await quelle.CopyToAsync(ziel, stop);
            if (await Pruefsumme(teil) != pruefsumme)
            {
                File.Delete(teil);
                throw new InvalidDataException($"Update {neu}: Prüfsumme stimmt nicht – verworfen"); // der Aufrufer protokolliert
            }
            File.Move(teil, datei, overwrite: true);
        }
        // alte Setups weg
        foreach (var f in Directory.GetFiles(ordner).Where(f => f != datei)) File.Delete(f);
        return datei;
    }

    private void Installieren(string setup, bool mitHinweis)
    {
        log.LogInformation("Installiere Update still: {Setup}", setup);
        if (mitHinweis || begleiter.Verbunden)
            begleiter.Hinweis("Tendaroo wird aktualisiert",
                "Das dauert etwa eine Minute – danach geht alles normal weiter.", false);
        // /NORESTART: kein Neustart des Rechners.
        var protokoll = Datenordner.Datei("update-protokoll.txt");
        Process.Start(new ProcessStartInfo("cmd.exe",
            $"/c start \"\" \"{setup}\" /VERYSILENT /SUPPRESSMSGBOXES /NORESTART /LOG=\"{protokoll}\"")
        { UseShellExecute = false, CreateNoWindow = true });
    }

    private static Version Kurz(Version v) => new(v.Major, v.Minor, Math.Max(0, v.Build));

    private static async Task<string> Pruefsumme(string datei)
    {
        await using var strom = File.OpenRead(datei);
        var hash = await SHA256.HashDataAsync(strom);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }
}
