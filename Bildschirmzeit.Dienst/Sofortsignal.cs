/*
 * Keeps a Supabase Realtime websocket open for the current child and turns broadcasts on that
 * child's topic into a one-shot flag. KindSetzen cancels any previous connection and starts Halten
 * in the background. Halten reconnects through Verbinden with a growing pause. Verbinden joins the
 * topic, sends heartbeats from a side task and sets the flag on each broadcast. The caller polls
 * Abholen, which reads and clears the flag.
 */
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace Bildschirmzeit.Dienst;

/// <summary>
/// Hält eine Leitung zu Supabase Realtime offen und meldet „die Eltern haben etwas geändert“.
/// Der Dienst hört auf dem Thema „kind-&lt;id&gt;“ nur auf Broadcasts. Das Signal bedeutet nie
/// erlauben; es stößt höchstens eine zusätzliche Abfrage an.
/// </summary>
internal sealed class Sofortsignal
{
  private static readonly TimeSpan Herzschlag = TimeSpan.FromSeconds(25);
  private readonly SupabaseEinstellungen einstellungen;
  private readonly Microsoft.Extensions.Logging.ILogger protokoll;
  private volatile bool angestossen;
  private Guid? kind;
  private CancellationTokenSource? verbindung;

  public Sofortsignal(SupabaseEinstellungen supabase, Microsoft.Extensions.Logging.ILogger log)
  {
    einstellungen = supabase;
    protokoll = log;
  }

  /// <summary>
  /// Several broadcasts before one call collapse into a single true, and the next call returns
  /// false.
  /// </summary>
  public bool Abholen()
  {
    if (!angestossen) return false;
    angestossen = false;
    return true;
  }

  public void KindSetzen(Guid? neu, CancellationToken stop)
  {
    // Passing the same child again keeps the running connection untouched.
    if (neu == kind) return;
    kind = neu;
    verbindung?.Cancel();
    verbindung?.Dispose();
    verbindung = null;
    // A null child or missing settings leave no connection running after the old one is cancelled.
    if (neu is not { } id || !einstellungen.Vorhanden) return;
    // Linking to stop lets service shutdown end the reconnect loop as well as a child change.
    verbindung = CancellationTokenSource.CreateLinkedTokenSource(stop);
    _ = Halten(id, verbindung.Token);
  }

  private async Task Halten(Guid id, CancellationToken stop)
  {
    var pause = TimeSpan.FromSeconds(5);
    while (!stop.IsCancellationRequested)
    {
      try
      {
        await Verbinden(id, stop);
        // A connection that ended without an exception, such as through a server Close frame,
        // resets the backoff.
        pause = TimeSpan.FromSeconds(5);
      }
      catch (Exception ex) when (!stop.IsCancellationRequested)
      {
        protokoll.LogDebug("Sofortsignal getrennt: {Fehler}", ex.Message);
      }

      try
      {
        await Task.Delay(pause, stop);
      }
      catch (OperationCanceledException)
      {
        break;
      }

      // The pause doubles per failed round and is capped: 5, 10, 20, 40, 80, 160, then 300
      // seconds.
      pause = TimeSpan.FromSeconds(Math.Min(300, pause.TotalSeconds * 2));
    }
  }

  private async Task Verbinden(Guid id, CancellationToken stop)
  {
    using var ws = new ClientWebSocket();
    // A trailing slash on the URL is trimmed and the scheme is forced to wss, whatever the
    // configured one.
    var adresse = new UriBuilder($"{einstellungen.Url.TrimEnd('/')}/realtime/v1/websocket")
    {
      Scheme = "wss",
      Query = "apikey=" + Uri.EscapeDataString(einstellungen.PublishableKey) + "&vsn=1.0.0"
    };
    await ws.ConnectAsync(adresse.Uri, stop);

    var thema = $"realtime:kind-{id}";
    var nummer = 0;
    // self=false keeps the service's own broadcasts from being echoed back. The ref counter is
    // shared with the heartbeat task.
    await Senden(ws,
      new { topic = thema, @event = "phx_join", @ref = (++nummer).ToString(), payload = new { config = new { broadcast = new { self = false }, @private = false } } },
      stop);
    // Ein Signal, das beim Verbindungsaufbau verloren ginge, verzögerte eine Eltern-Änderung
    // bis zur nächsten turnusmäßigen Abfrage; deshalb wird einmal angestoßen.
    angestossen = true;

    // Der Server wirft eine stille Leitung nach 60 Sekunden weg.
    using var herz = CancellationTokenSource.CreateLinkedTokenSource(stop);
    _ = Task.Run(async () =>
    {
      while (!herz.IsCancellationRequested && ws.State == WebSocketState.Open)
      {
        await Task.Delay(Herzschlag, herz.Token);
        await Senden(ws, new { topic = "phoenix", @event = "heartbeat", payload = new { }, @ref = (++nummer).ToString() }, herz.Token);
      }
    }, herz.Token);

    var puffer = new byte[16384];
    try
    {
      while (ws.State == WebSocketState.Open)
      {
        using var nachricht = new MemoryStream();
        WebSocketReceiveResult ergebnis;
        do
        {
          ergebnis = await ws.ReceiveAsync(new ArraySegment<byte>(puffer), stop);
          // A Close frame ends Verbinden normally, so Halten waits only the reset pause.
          if (ergebnis.MessageType == WebSocketMessageType.Close) return;
          // Fragments are appended until EndOfMessage, so messages larger than the 16384-byte
          // buffer are joined before parsing.
          nachricht.Write(puffer, 0, ergebnis.Count);
        } while (!ergebnis.EndOfMessage);

        using var doc = JsonDocument.Parse(nachricht.ToArray());
        var kopf = doc.RootElement;
        // Join and heartbeat replies fail this test and are ignored. Only broadcast events on the
        // child's own topic count.
        if (kopf.TryGetProperty("topic", out var t) && t.GetString() == thema &&
            kopf.TryGetProperty("event", out var art) && art.GetString() == "broadcast")
        {
          angestossen = true;
          protokoll.LogDebug("Sofortsignal: Eltern haben etwas geändert");
        }
      }
    }
    finally
    {
      // Stops the heartbeat task whenever the receive loop ends, including on return or exception.
      herz.Cancel();
    }
  }

  private static Task Senden(ClientWebSocket ws, object nachricht, CancellationToken stop)
    => ws.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(nachricht))), WebSocketMessageType.Text, true, stop);
}
