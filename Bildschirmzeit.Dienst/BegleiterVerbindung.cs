namespace Bildschirmzeit.Dienst;

using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using Bildschirmzeit.Gemeinsam;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

/// <summary>
/// Die Leitung zum Begleiter (Named Pipe <see cref="Leitung.Name"/>): ein Begleiter zur Zeit, eine JSON-Zeile
/// je Nachricht. Reißt sie ab, wartet der Dienst auf die nächste Verbindung.
/// </summary>
internal sealed class BegleiterVerbindung(ILogger<BegleiterVerbindung> log) : BackgroundService
{
    private readonly object sperre = new();
    private StreamWriter? schreiber;

    public event Action<int, string>? AnfrageErhalten;
    public event Action<LernErgebnis>? LernModulErhalten;
    public event Action<Meldung>? AufgabeOderWelt;
    public event Action? NeuVerbunden;
    public event Action? UpdateGewuenscht;
    public event Action<Meldung>? StatusErhalten;
    public event Action<string>? AuswahlErhalten;

    /// <summary>Der letzte Status des verbundenen Begleiters (null ohne Begleiter).</summary>
    public Meldung? LetzterStatus { get; private set; }

    public bool Verbunden => schreiber is not null;

    /// <summary>Schickt einen Befehl; ohne Begleiter geht er still verloren.</summary>
    public void Senden(Befehl befehl)
    {
        lock (sperre)
        {
            try { schreiber?.WriteLine(Leitung.AlsZeile(befehl)); }
            catch (Exception e) when (e is IOException or ObjectDisposedException) { }
        }
    }

    public void Hinweis(string titel, string text, bool anfrageKnopf = false) =>
        Senden(new Befehl(BefehlsArt.Hinweis, titel, text, anfrageKnopf));

    protected override async Task ExecuteAsync(CancellationToken stop)
    {
        while (!stop.IsCancellationRequested)
        {
            try
            {
                await using var rohr = Oeffnen();
                await rohr.WaitForConnectionAsync(stop);
                using var leser = new StreamReader(rohr, new UTF8Encoding(false));
                lock (sperre)
                    schreiber = new StreamWriter(rohr, new UTF8Encoding(false)) { AutoFlush = true };
                log.LogInformation("Begleiter verbunden.");
                NeuVerbunden?.Invoke();
                while (await leser.ReadLineAsync(stop) is { } zeile)
                {
                    if (Leitung.Lesen<Meldung>(zeile) is { } meldung)
                        Verteilen(meldung);
                }
            }
            catch (Exception e) when (!stop.IsCancellationRequested)
            {
                log.LogWarning("Leitung zum Begleiter: {Fehler}", e.Message);
                await Task.Delay(TimeSpan.FromSeconds(1), stop);
            }
            finally
            {
                lock (sperre)
                    schreiber = null;
                LetzterStatus = null;
            }
        }
    }

    private void Verteilen(Meldung meldung)
    {
        switch (meldung.Art)
        {
            case MeldungsArt.Status:
                LetzterStatus = meldung;
                StatusErhalten?.Invoke(meldung);
                break;
            case MeldungsArt.Anfrage:
                AnfrageErhalten?.Invoke(meldung.Minuten, meldung.Nachricht ?? "");
                break;
            case MeldungsArt.LernModul:
                if (meldung.Lernen is { } ergebnis)
                    LernModulErhalten?.Invoke(ergebnis);
                break;
            case MeldungsArt.Auswahl:
                AuswahlErhalten?.Invoke(meldung.Nachricht ?? "");
                break;
            case MeldungsArt.UpdateSuchen:
                UpdateGewuenscht?.Invoke();
                break;
            default:
                AufgabeOderWelt?.Invoke(meldung);
                break;
        }
    }

    /// <summary>Unter Windows läuft der Dienst als System: die Benutzer des PCs dürfen lesen und schreiben.</summary>
    private static NamedPipeServerStream Oeffnen()
    {
        if (!OperatingSystem.IsWindows())
            return new NamedPipeServerStream(Leitung.Name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        var rechte = new PipeSecurity();
        rechte.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
            PipeAccessRights.ReadWrite, AccessControlType.Allow));
        rechte.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            PipeAccessRights.FullControl, AccessControlType.Allow));
        return NamedPipeServerStreamAcl.Create(Leitung.Name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous, 0, 0, rechte);
    }
}
