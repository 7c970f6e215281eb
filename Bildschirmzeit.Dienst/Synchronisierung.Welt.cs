using System.Text.Json;
using Bildschirmzeit.Gemeinsam;
using Microsoft.Extensions.Logging;

namespace Bildschirmzeit.Dienst;

internal partial class Synchronisierung
{
    /// <summary>Aufgaben, Wünsche, Geschichten und die Welt des Kindes: an den Server weitergeben, die Antwort zurück.</summary>
    private async Task AufgabeOderWeltBehandeln(Meldung meldung)
    {
        var zugang = Geraetezugang.Laden();
        if (zugang is null || !supabase.Vorhanden) {
            begleiter.Hinweis("Noch nicht verbunden", "Dieser PC ist noch nicht mit der Eltern-App verbunden.");
            return;
        }
        (string Name, object Args) aufruf = meldung.Art switch {
            MeldungsArt.AufgabeErledigt => ("aufgabe_erledigt", new { p_aufgabe_id = meldung.Nachricht, p_foto = meldung.Foto }),
            MeldungsArt.ChallengeMelden => ("challenge_melden", new { p_titel = meldung.Nachricht }),
            MeldungsArt.WunschEinloesen => ("wunsch_einloesen", new { p_wunsch_id = meldung.Nachricht }),
            MeldungsArt.GeschichteFreischalten => ("geschichte_freischalten", new { p_reihe = meldung.Nachricht, p_alle = meldung.Thema == "alle" }),
            MeldungsArt.HeldWaehlen => ("held_waehlen", new { p_avatar = meldung.Nachricht, p_farbe = meldung.Thema }),
            MeldungsArt.WeltAendern => ("welt_aendern", new { p_thema = meldung.Thema, p_bauteil = meldung.Bauteil, p_preis = meldung.Preis }),
            MeldungsArt.TeamLaden => ("team_abrufen", new { p_datum = DateOnly.FromDateTime(DateTime.Now) }),
            _ => ("welt_abrufen", new { }),
        };
        var team = meldung.Art == MeldungsArt.TeamLaden;
        try {
            var backend = new Backend(supabase);
            var token = await AccessTokenHolen(backend, zugang, CancellationToken.None);
            var antwort = await backend.Rpc(aufruf.Name, aufruf.Args, token);
            if (team)
                begleiter.Senden(new Befehl(BefehlsArt.TeamStand, Text: antwort.GetRawText()));
            else
                WeltSenden(antwort);
            // Die erledigte Aufgabe ist jetzt „offen“ (die Eltern schauen): beim nächsten Takt voll abgleichen, damit der Begleiter es sieht.
            if (meldung.Art == MeldungsArt.AufgabeErledigt)
                warGekoppelt = false;
        } catch (Exception e) when (e is BackendFehler or HttpRequestException or TaskCanceledException or JsonException) {
            log.LogWarning("{Aufruf} fehlgeschlagen: {Fehler}", aufruf.Name, e.Message);
            var text = e is BackendFehler ? e.Message : "Keine Internetverbindung.";
            begleiter.Senden(team ? new Befehl(BefehlsArt.TeamStand, "fehler", text) : new Befehl(BefehlsArt.WeltStand, Text: text));
        }
    }
}
