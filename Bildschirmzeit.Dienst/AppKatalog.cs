namespace Bildschirmzeit.Dienst;

using System.Diagnostics;
using System.Text.Json;

/// <summary>
/// Die Programme, die auf diesem PC gesehen wurden, mit Anzeigename und Symbol (apps.json);
/// merkt sich, welche schon an den Server gemeldet sind.
/// </summary>
internal sealed class AppKatalog
{
    private readonly Dictionary<string, AppInfo> apps;

    public AppKatalog()
    {
        apps = SichereDatei.Lesen(Datei, text => JsonSerializer.Deserialize<Dictionary<string, AppInfo>>(text)) ?? new();
    }

    private static string Datei => Datenordner.Datei("apps.json");

    /// <summary>Ein gesehenes Programm aufnehmen (nur beim ersten Mal).</summary>
    public void Sehen(string app, string? pfad)
    {
        lock (apps)
        {
            if (apps.ContainsKey(app))
                return;
        }
        var info = new AppInfo(Anzeigename(app, pfad), Symbol(pfad));
        lock (apps)
        {
            apps[app] = info;
            Speichern();
        }
    }

    public void AlleNeuMelden()
    {
        lock (apps)
        {
            foreach (var app in apps.Keys.ToList())
                apps[app] = apps[app] with { Gemeldet = false };
            Speichern();
        }
    }

    public IEnumerable<(string App, AppInfo Info)> NochNichtGemeldet(int hoechstens)
    {
        lock (apps)
            return apps.Where(a => !a.Value.Gemeldet).Take(hoechstens).Select(a => (a.Key, a.Value)).ToList();
    }

    public void AlsGemeldetMarkieren(string app)
    {
        lock (apps)
        {
            if (apps.TryGetValue(app, out var info))
                apps[app] = info with { Gemeldet = true };
            Speichern();
        }
    }

    private void Speichern()
    {
        try { SichereDatei.Schreiben(Datei, JsonSerializer.Serialize(apps)); }
        catch (IOException) { }
    }

    /// <summary>Name aus den Versionsangaben der Datei, sonst der Prozessname.</summary>
    private static string Anzeigename(string app, string? pfad)
    {
        try
        {
            if (pfad is not null && FileVersionInfo.GetVersionInfo(pfad) is var version)
                return new[] { version.FileDescription, version.ProductName }.FirstOrDefault(n => !string.IsNullOrWhiteSpace(n))?.Trim() ?? app;
        }
        catch (Exception e) when (e is IOException or ArgumentException) { }
        return app;
    }

    /// <summary>Das Programmsymbol als PNG (Base64); nur unter Windows.</summary>
    private static string? Symbol(string? pfad)
    {
        if (pfad is null || !OperatingSystem.IsWindows())
            return null;
        try
        {
            using var symbol = System.Drawing.Icon.ExtractAssociatedIcon(pfad);
            if (symbol is null)
                return null;
            using var bild = symbol.ToBitmap();
            using var speicher = new MemoryStream();
            bild.Save(speicher, System.Drawing.Imaging.ImageFormat.Png);
            return Convert.ToBase64String(speicher.ToArray());
        }
        catch (Exception e) when (e is IOException or ArgumentException or UnauthorizedAccessException) { return null; }
    }
}

/// <summary>Anzeigename und Symbol eines Programms; Gemeldet = schon beim Server.</summary>
internal sealed record AppInfo(string Anzeigename, string? IconPng, bool Gemeldet = false);
