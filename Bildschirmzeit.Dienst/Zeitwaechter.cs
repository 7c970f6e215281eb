namespace Bildschirmzeit.Dienst;

using System.Diagnostics;
using Bildschirmzeit.Gemeinsam;
using Microsoft.Extensions.Logging;

/// <summary>
/// Zählt die Nutzung aus den Statusmeldungen des Begleiters, wendet die Regeln der Eltern an
/// und schickt dem Begleiter Restzeit, Warnrahmen, Verdienen-Fenster, Sperre, Lernstand,
/// Aufgaben und Erinnerungen.
/// </summary>
internal sealed class Zeitwaechter : SicherDienst
{
    private const int HoechstensProMeldung = 15;  // Sekunden, die eine Statusmeldung höchstens zählt
    private const int LeerlaufAb = 60;           // so lange ohne Eingabe zählt nichts
    private const int WarnungAb = 60;            // Sekunden vor dem Ende erscheint der Warnrahmen
    private const int ChallengesProTag = 3;      // so viele zeigt der Begleiter am Tag (ChallengeKatalog.Heute)

    private readonly Zustand zustand;
    private readonly BegleiterVerbindung begleiter;
    private readonly AppKatalog katalog;
    private readonly ILogger<Zeitwaechter> log;
    private readonly object sperre = new();
    private readonly HashSet<string> gesehen = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<(Guid, DateOnly)> erinnert = new();
    private long? letzteMeldung;
    private string? gesendetRest, gesendetLernen, gesendetAufgaben, gesendetErinnerungen;
    private bool rahmenAn, amEnde;
    private DateOnly? auswahlGezeigt;
    private DateTime? letzteSperre;

    public Zeitwaechter(Zustand zustand, BegleiterVerbindung begleiter, AppKatalog katalog, ILogger<Zeitwaechter> log)
    {
        this.zustand = zustand;
        this.begleiter = begleiter;
        this.katalog = katalog;
        this.log = log;
        begleiter.StatusErhalten += Zaehlen;
        begleiter.AuswahlErhalten += wahl => File.WriteAllText(AuswahlDatei, $"{DateTime.Now:yyyy-MM-dd} {wahl}");
        // Ein neuer Begleiter weiß noch nichts: alles neu schicken.
        begleiter.NeuVerbunden += () =>
        {
            lock (sperre)
            {
                letzteMeldung = null;
                gesendetRest = gesendetLernen = gesendetAufgaben = gesendetErinnerungen = null;
                rahmenAn = amEnde = false;
                auswahlGezeigt = null;
                letzteSperre = null;
            }
        };
    }

    /// <summary>Die erste Wahl des Tages (lernen/spielen): „yyyy-MM-dd wahl“.</summary>
    private static string AuswahlDatei => Datenordner.Datei("auswahl.txt");

    protected override async Task Laufen(CancellationToken stop)
    {
        using var takt = new PeriodicTimer(TimeSpan.FromSeconds(1));
        do
        {
            try
            {
                lock (sperre)
                {
                    Runde(DateTime.Now);
                }
            }
            catch (Exception e) when (!stop.IsCancellationRequested)
            {
                log.LogWarning("Zeitwächter-Runde fehlgeschlagen: {Fehler}", e.Message);
            }
        } while (await takt.WaitForNextTickAsync(stop));
    }

    /// <summary>Die Zeit seit der letzten Statusmeldung dem Vordergrundprogramm und dem Tag anrechnen.</summary>
    private void Zaehlen(Meldung status)
    {
        int sekunden;
        lock (sperre)
        {
            var jetzt = Environment.TickCount64;
            var vergangen = letzteMeldung is { } vorher ? (jetzt - vorher) / 1000 : 0;
            sekunden = (int)Math.Min(vergangen, HoechstensProMeldung);
            // Den Rest unter einer Sekunde für die nächste Meldung aufheben.
            letzteMeldung = letzteMeldung is null || vergangen > HoechstensProMeldung ? jetzt : letzteMeldung + vergangen * 1000;
        }
        if (sekunden <= 0 || status.LeerlaufSekunden >= LeerlaufAb)
            return;

        string? app = null;
        try
        {
            // Ohne Vordergrundprogramm (Pid 0, unter Windows der Leerlaufprozess) zählt nur die Gesamtzeit.
            if (status.VordergrundPid > 0)
            {
                using var prozess = Process.GetProcessById(status.VordergrundPid);
                app = prozess.ProcessName;
                if (gesehen.Add(app))
                    katalog.Sehen(app, Pfad(prozess));
            }
        }
        catch (ArgumentException) { }      // schon beendet
        catch (InvalidOperationException) { }
        zustand.Zaehlen(app, sekunden);
    }

    private static string? Pfad(Process prozess)
    {
        try { return prozess.MainModule?.FileName; }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException) { return null; }
    }

    private void Runde(DateTime jetzt)
    {
        var regeln = zustand.Regeln;
        var nutzung = zustand.Momentaufnahme();
        Kaufschutz.Anwenden(regeln.Kaufschutz, log);

        // Gesperrte Programme und Programme über ihrem eigenen Limit schließen.
        foreach (var app in regeln.GesperrteApps)
            Schliessen(app, "gesperrt");
        foreach (var (app, minuten) in regeln.AppLimitsMinuten)
        {
            if (nutzung.SekundenProApp.Where(p => p.Key.Equals(app, StringComparison.OrdinalIgnoreCase)).Sum(p => p.Value) >= minuten * 60)
                Schliessen(app, "über seinem Limit");
        }

        // Restzeit: Tageslimit (mit Bonus und erlaubten Anfragen) abzüglich dieses und der anderen Geräte.
        var rest = zustand.RestSekunden();
        var lernen = LernStandBauen(regeln, jetzt);
        var text = lernen is { Aktiv: true, Pflicht: true, ModuleHeute: 0 } ? "Erst lernen, dann spielen!"
            : rest is null ? "Heute ohne Zeitlimit"
            : rest > 0 ? $"Noch {(rest + 59) / 60} Min. Bildschirmzeit"
            : "Bildschirmzeit für heute aufgebraucht";
        if (Geaendert(ref gesendetLernen, lernen))
            begleiter.Senden(new Befehl(BefehlsArt.LernStand, Lernen: lernen));
        if (Geaendert(ref gesendetRest, $"{rest} {text}"))
        {
            begleiter.Senden(new Befehl(BefehlsArt.Restzeit, Text: text, RestSekunden: rest));
            if (rest is > 0 and <= WarnungAb)
            {
                begleiter.Senden(new Befehl(BefehlsArt.Rahmen, "Gleich ist die Bildschirmzeit um", rest.ToString()));
                // Mit dem Rahmen einmal der Hinweis, mit dem das Kind Zeit verdienen oder anfragen kann.
                if (!rahmenAn)
                    begleiter.Hinweis("Gleich ist die Bildschirmzeit um", $"Noch {rest} Sekunden für heute.", anfrageKnopf: true);
                rahmenAn = true;
            }
        }
        if (rahmenAn && rest is not (> 0 and <= WarnungAb))
        {
            begleiter.Senden(new Befehl(BefehlsArt.Rahmen, Text: "aus"));
            rahmenAn = false;
        }

        if (rest == 0 && !amEnde)
        {
            begleiter.Senden(new Befehl(BefehlsArt.VerdienenZeigen, Lernen: lernen));
            amEnde = true;
            log.LogInformation("Bildschirmzeit für heute aufgebraucht.");
        }
        else if (rest != 0 && amEnde)
        {
            begleiter.Senden(new Befehl(BefehlsArt.VerdienenSchliessen));
            amEnde = false;
        }

        // Die erste Wahl des Tages (lernen oder spielen), solange heute noch nicht gewählt wurde.
        var heute = DateOnly.FromDateTime(jetzt);
        if (lernen.Aktiv && !amEnde && auswahlGezeigt != heute && begleiter.Verbunden
            && !(File.Exists(AuswahlDatei) && File.ReadAllText(AuswahlDatei).StartsWith($"{jetzt:yyyy-MM-dd}")))
        {
            begleiter.Senden(new Befehl(BefehlsArt.AuswahlZeigen, Lernen: lernen));
            auswahlGezeigt = heute;
        }

        // In einer Sperrzeit sperren – erneut frühestens nach einer Minute und nur, wenn jemand den PC benutzt.
        if (!regeln.InSperrzeit(jetzt))
            letzteSperre = null;
        else if ((letzteSperre is null || jetzt - letzteSperre >= TimeSpan.FromMinutes(1))
            && begleiter.Verbunden && (begleiter.LetzterStatus?.LeerlaufSekunden ?? 0) < LeerlaufAb)
        {
            begleiter.Senden(new Befehl(BefehlsArt.Sperren));
            letzteSperre = jetzt;
            log.LogInformation("Sperrzeit: Arbeitsstation gesperrt.");
        }

        if (Geaendert(ref gesendetAufgaben, regeln.Aufgaben))
            begleiter.Senden(new Befehl(BefehlsArt.AufgabenStand, Aufgaben: regeln.Aufgaben));
        if (Geaendert(ref gesendetErinnerungen, regeln.Erinnerungen))
            begleiter.Senden(new Befehl(BefehlsArt.ErinnerungenStand, Erinnerungen: regeln.Erinnerungen));

        // Erinnerungen: ab ihrer Uhrzeit abzüglich Vorlauf, einmal am Tag, bis sie 30 Minuten vorbei sind.
        foreach (var erinnerung in regeln.Erinnerungen)
        {
            var beginn = erinnerung.Beginn(jetzt);
            if (jetzt < beginn.AddMinutes(-erinnerung.Vorlauf) || jetzt >= beginn.AddMinutes(30)
                || !begleiter.Verbunden || !erinnert.Add((erinnerung.Id, heute)))
                continue;
            begleiter.Senden(new Befehl(BefehlsArt.Erinnerung, erinnerung.Titel,
                jetzt < beginn ? $"In {(int)Math.Ceiling((beginn - jetzt).TotalMinutes)} Minuten, um {erinnerung.Uhrzeit} Uhr." : $"Jetzt, um {erinnerung.Uhrzeit} Uhr."));
        }
    }

    /// <summary>Merkt sich den zuletzt geschickten Stand als JSON; true, wenn er sich geändert hat.</summary>
    private static bool Geaendert<T>(ref string? gesendet, T stand)
    {
        var neu = Leitung.AlsZeile(stand);
        if (neu == gesendet)
            return false;
        gesendet = neu;
        return true;
    }

    private void Schliessen(string app, string grund)
    {
        foreach (var prozess in Process.GetProcessesByName(app))
        {
            using (prozess)
            {
                try
                {
                    prozess.Kill();
                    log.LogInformation("{App} geschlossen ({Grund}).", app, grund);
                }
                catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException)
                {
                    log.LogWarning("{App} ließ sich nicht schließen: {Fehler}", app, e.Message);
                }
            }
        }
    }

    /// <summary>Der Lernstand für den Begleiter aus den Lern-Einstellungen und den Zählern des Tages.</summary>
    private static LernStand LernStandBauen(Regeln regeln, DateTime jetzt)
    {
        var l = regeln.Lernen;
        if (l is null)
            return new LernStand(false, 0, [], 0, 0, 0, false, Vollversion: regeln.Vollversion, ModuleHeute: regeln.ModuleHeute,
                Interessen: [], SchlussAb: regeln.SchlussHeuteAb(jetzt));
        return new LernStand(l.Aktiv, l.Klassenstufe, [.. regeln.LernenFaecher], l.Minuten, l.BonusMinuten,
            Math.Max(0, l.BonusModule - regeln.BonusModuleHeute), l.Pflicht, l.Toene, regeln.Vollversion, regeln.ModuleHeute,
            l.Challenges, l.Challenges ? Math.Max(0, ChallengesProTag - regeln.Aufgaben.Count(a => a.Challenge)) : 0,
            l.ChallengeMinuten, l.ChallengeSterne, l.Faktor, l.BonusBasis, l.BonusRest,
            Interessen: [.. l.Interessen ?? []], SchlussAb: regeln.SchlussHeuteAb(jetzt), Hilfssprache: l.Hilfssprache);
    }
}
