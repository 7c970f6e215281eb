using System.IO.Pipes;

namespace Bildschirmzeit.Begleiter;

internal static class Program
{
    /// <summary>Ein Begleiter je Sitzung: ein zweiter Start bittet den ersten, den Lernbereich zu öffnen, und endet.</summary>
    [STAThread]
    private static void Main()
    {
        using var signal = new EventWaitHandle(false, EventResetMode.AutoReset, BegleiterKontext.OeffnenSignal, out var erster);
        if (!erster || !MonoErster(signal))
        {
            signal.Set();
            return;
        }
        ApplicationConfiguration.Initialize();
        Application.Run(new BegleiterKontext());
    }

    // Mono kennt benannte Ereignisse nur im eigenen Prozess: dort trägt ein Rohr das Signal des zweiten Starts herüber.
    private static bool MonoErster(EventWaitHandle signal)
    {
        if (Type.GetType("Mono.Runtime") is null) return true;
        var name = BegleiterKontext.OeffnenSignal.Replace('\\', '.') + "." + Environment.UserName;
        try
        {
            using var zweiter = new NamedPipeClientStream(".", name, PipeDirection.Out);
            zweiter.Connect(300);
            return false;
        }
        catch (Exception e) when (e is TimeoutException or IOException) { }
        _ = Task.Run(async () =>
        {
            while (true)
            {
                using var rohr = new NamedPipeServerStream(name, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                await rohr.WaitForConnectionAsync();
                signal.Set();
            }
        });
        return true;
    }
}
