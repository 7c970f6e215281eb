namespace Bildschirmzeit.Dienst;

/// <summary>
/// Der Datenordner des Dienstes: unter Windows %ProgramData%\Bildschirmzeit, sonst im Nutzer-Datenordner
/// (XDG_DATA_HOME). Die Umgebungsvariable BILDSCHIRMZEIT_DATEN ersetzt ihn.
/// </summary>
internal static class Datenordner
{
    public static string Pfad
    {
        get
        {
            var pfad = Environment.GetEnvironmentVariable("BILDSCHIRMZEIT_DATEN") is { Length: > 0 } eigener
                ? eigener
                : Path.Combine(Environment.GetFolderPath(OperatingSystem.IsWindows()
                    ? Environment.SpecialFolder.CommonApplicationData
                    : Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), "Bildschirmzeit");
            Directory.CreateDirectory(pfad);
            return pfad;
        }
    }

    public static string Datei(string name) => Path.Combine(Pfad, name);
}
