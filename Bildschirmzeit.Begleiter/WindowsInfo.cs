using System.Runtime.InteropServices;

namespace Bildschirmzeit.Begleiter;

/// <summary>Was der Begleiter von Windows wissen oder tun muss: sperren, Vordergrund, Leerlauf.</summary>
internal static class WindowsInfo
{
    [StructLayout(LayoutKind.Sequential)]
    private struct LetzteEingabe
    {
        public uint Groesse;
        public uint Zeit;
    }

    [DllImport("user32.dll")]
    private static extern bool LockWorkStation();

    [DllImport("user32.dll")]
    private static extern IntPtr GetForegroundWindow();

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr fenster, out uint pid);

    [DllImport("user32.dll")]
    private static extern bool GetLastInputInfo(ref LetzteEingabe eingabe);

    /// <summary>Sperrt den Bildschirm (Anmeldebildschirm von Windows).</summary>
    public static void Sperren() => LockWorkStation();

    /// <summary>Prozess des Fensters im Vordergrund, 0 = keins.</summary>
    public static int VordergrundPid()
    {
        var fenster = GetForegroundWindow();
        if (fenster == IntPtr.Zero) return 0;
        GetWindowThreadProcessId(fenster, out var pid);
        return (int)pid;
    }

    /// <summary>Sekunden seit der letzten Eingabe (Maus, Tastatur).</summary>
    public static int LeerlaufSekunden()
    {
        var eingabe = new LetzteEingabe { Groesse = (uint)Marshal.SizeOf<LetzteEingabe>() };
        return GetLastInputInfo(ref eingabe) ? (int)(unchecked((uint)Environment.TickCount - eingabe.Zeit) / 1000) : 0;
    }
}
