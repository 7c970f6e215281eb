using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Bildschirmzeit.Gemeinsam;

namespace Bildschirmzeit.Begleiter.Tests;

/// <summary>
/// Ein Begleiter, wie das Programm ihn startet (BegleiterKontext auf eigenem Oberflächen-Faden), und ein
/// falscher Dienst am Rohr Leitung.Name, der Befehle schickt und die Meldungen sammelt. Daten im Temp-Ordner.
/// Einer für den ganzen Lauf: ein zweiter Begleiter griffe sich sonst die Verbindung des falschen Dienstes.
/// </summary>
public sealed class Begleitung : IDisposable
{
    private static readonly object Sperre = new();
    private static bool gestartet;
    private static readonly string daten = Path.Combine(Path.GetTempPath(), "begleiter-tests-" + Guid.NewGuid().ToString("N"));
    public string Daten => daten;
    private static BlockingCollection<Meldung> meldungen = new();
    private static readonly StringWriter ausgabe = new();
    private static NamedPipeServerStream? rohr;
    private static StreamWriter? schreiber;
    private static Control bote = null!;
    internal static BegleiterKontext Kontext = null!;

    /// <summary>Ausnahmen, die auf dem Oberflächen-Faden unbehandelt blieben.</summary>
    public static readonly ConcurrentBag<Exception> Fehler = new();

    // Mono schickt alle Posts jedes WindowsFormsSynchronizationContext an den Faden, der ihn als erster anlegt:
    // das muss der des Begleiters sein, vor jedem Test, der selbst Fenster anlegt.
    [ModuleInitializer]
    internal static void Vorab() => _ = new Begleitung();

    public Begleitung()
    {
        lock (Sperre)
        {
            if (gestartet) return;
            gestartet = true;
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", daten);   // LocalApplicationData unter Mono
            AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(daten, true); } catch (IOException) { } };
            Console.SetOut(TextWriter.Synchronized(ausgabe));
            BegleiterKontext.StatusTaktMs = 300;
            DienstStarten();
            var bereit = new ManualResetEventSlim();
            var ui = new Thread(() =>
            {
                Application.ThreadException += (_, e) => Fehler.Add(e.Exception);
                bote = new Control();
                bote.CreateControl();
                Kontext = new BegleiterKontext();
                bereit.Set();
                Application.Run(Kontext);
            }) { IsBackground = true };
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            bereit.Wait();
        }
    }

    /// <summary>Ein neuer Dienst am Rohr (die Meldungen zählen von vorn); der alte schließt seine Verbindung.</summary>
    public void DienstStarten()
    {
        rohr?.Dispose();
        schreiber = null;
        var ziel = meldungen = new BlockingCollection<Meldung>();
        var neu = rohr = new NamedPipeServerStream(Leitung.Name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        Task.Run(async () =>
        {
            await neu.WaitForConnectionAsync();
            schreiber = new StreamWriter(neu) { AutoFlush = true };
            using var leser = new StreamReader(neu);
            try { while (await leser.ReadLineAsync() is { } zeile) ziel.Add(Leitung.Lesen<Meldung>(zeile)!); }
            catch (Exception e) when (e is IOException or ObjectDisposedException) { }
        });
    }

    public string Ausgabe => ausgabe.ToString();

    public void Senden(Befehl befehl)
    {
        if (!SpinWait.SpinUntil(() => schreiber is not null, 10000)) throw new TimeoutException("der Begleiter ist nicht verbunden");
        schreiber!.WriteLine(Leitung.AlsZeile(befehl));
    }

    /// <summary>Die nächste Meldung dieser Art; die anderen (Status alle 300 ms) werden übergangen.</summary>
    public Meldung Erwarten(MeldungsArt art, int ms = 10000)
    {
        var bis = DateTime.UtcNow.AddMilliseconds(ms);
        while (meldungen.TryTake(out var m, Math.Max(0, (int)(bis - DateTime.UtcNow).TotalMilliseconds)))
            if (m.Art == art) return m;
        throw new TimeoutException("keine Meldung " + art);
    }

    public Meldung Naechste() => meldungen.TryTake(out var m, 10000) ? m : throw new TimeoutException("keine Meldung");

    public void Leeren() { while (meldungen.TryTake(out _)) { } }

    public T Auf<T>(Func<T> f) => (T)bote.Invoke(f);
    public void Auf(Action a) => bote.Invoke(a);

    /// <summary>Wartet, bis die Bedingung (auf dem Oberflächen-Faden geprüft) gilt.</summary>
    public void Warten(Func<bool> bedingung, string was, int ms = 10000)
    {
        var bis = DateTime.UtcNow.AddMilliseconds(ms);
        while (!Auf(bedingung))
        {
            if (DateTime.UtcNow > bis) throw new TimeoutException(was + string.Concat(Fehler.Select(f => "\n" + f)));
            Thread.Sleep(30);
        }
    }

    /// <summary>Ein privates Feld des Begleiters (oder von <paramref name="von"/>).</summary>
    public T Feld<T>(string name, object? von = null) => Auf(() => (T)(von ?? Kontext).GetType()
        .GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(von ?? Kontext)!);

    public List<T> Fenster<T>() where T : Form => Auf(() => Application.OpenForms.OfType<T>().ToList());

    public ToolStripMenuItem Eintrag(string text) => Auf(() => Feld<NotifyIcon>("symbol").ContextMenuStrip!.Items
        .OfType<ToolStripMenuItem>().First(e => e.Text!.StartsWith(text)));

    /// <summary>Schließt alle offenen Fenster außer den Vollbildfenstern, die nur freigegeben schließen.</summary>
    public void Aufraeumen() => Auf(() =>
    {
        foreach (var f in Application.OpenForms.OfType<Form>().ToList())
            if (f is not (AuswahlFenster or VerdienFenster or SpielzeitUhr)) f.Dispose();
    });

    /// <summary>Ein Klick, wie ihn die Maus auslöst (OnClick bzw. OnDoubleClick ist geschützt).</summary>
    public void Anklicken(object ziel, string art = "OnClick") => Auf(() => ziel.GetType()
        .GetMethod(art, BindingFlags.NonPublic | BindingFlags.Instance, null, [typeof(EventArgs)], null)!.Invoke(ziel, [EventArgs.Empty]));

    [DllImport("libc")] private static extern int dup(int fd);
    [DllImport("libc")] private static extern int dup2(int alt, int neu);
    private static readonly string NativDatei = Path.Combine(daten, "nativ.txt");

    /// <summary>Fängt währenddessen ab, was native Teile (der Windows-Ersatz) auf die Standardausgabe schreiben.</summary>
    public void NativAuffangen(Action a)
    {
        Directory.CreateDirectory(daten);
        using var datei = new FileStream(NativDatei, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
        var alt = dup(1);
        dup2((int)datei.SafeFileHandle.DangerousGetHandle(), 1);
        try { a(); } finally { dup2(alt, 1); }
    }

    public string Nativ
    {
        get
        {
            using var leser = new StreamReader(new FileStream(NativDatei, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
            return leser.ReadToEnd();
        }
    }

    public static T? Finden<T>(Control c, Func<T, bool> passt) where T : Control =>
        c is T t && passt(t) ? t : c.Controls.Cast<Control>().Select(k => Finden(k, passt)).FirstOrDefault(k => k is not null);

    /// <summary>Der Begleiter läuft bis zum Ende des Laufs weiter (Hintergrund-Faden); nur die Fenster gehen zu.</summary>
    public void Dispose() => Aufraeumen();
}
