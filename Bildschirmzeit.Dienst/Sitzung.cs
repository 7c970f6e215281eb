namespace Bildschirmzeit.Dienst;

using System.Runtime.InteropServices;

/// <summary>Die aktive Windows-Sitzung an der Konsole und ihr angemeldeter Benutzer.</summary>
internal static class Sitzung
{
    /// <summary>Nummer der aktiven Sitzung; kleiner 0 = keine.</summary>
    public static int Aktive()
    {
        var sitzung = WTSGetActiveConsoleSessionId();
        return sitzung == 0xFFFFFFFF ? -1 : (int)sitzung;
    }

    public static string? Benutzername(int sitzung)
    {
        if (!WTSQuerySessionInformationW(IntPtr.Zero, sitzung, 5, out var puffer, out _))
            return null;
        try { return Marshal.PtrToStringUni(puffer); }
        finally { WTSFreeMemory(puffer); }
    }

    [DllImport("kernel32.dll")]
    private static extern uint WTSGetActiveConsoleSessionId();

    [DllImport("wtsapi32.dll", CharSet = CharSet.Unicode)]
    private static extern bool WTSQuerySessionInformationW(IntPtr server, int sitzung, int klasse, out IntPtr puffer, out int bytes);

    [DllImport("wtsapi32.dll")]
    private static extern void WTSFreeMemory(IntPtr puffer);
}
