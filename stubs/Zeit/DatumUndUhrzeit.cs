// Ersatz für DateOnly/TimeOnly auf net48: kein Paket liefert sie dort. Nur die Glieder, die das Projekt aufruft.
namespace System;

/// <summary>Ein Tag ohne Uhrzeit.</summary>
public readonly struct DateOnly
{
    private readonly DateTime tag;
    private DateOnly(DateTime tag) => this.tag = tag.Date;

    public static DateOnly FromDateTime(DateTime zeit) => new(zeit);

    /// <summary>Tage seit dem 1.1.0001.</summary>
    public int DayNumber => (int)(tag.Ticks / TimeSpan.TicksPerDay);
}

/// <summary>Eine Uhrzeit ohne Tag.</summary>
public readonly struct TimeOnly
{
    private readonly TimeSpan zeit;
    private TimeOnly(TimeSpan zeit) => this.zeit = zeit;

    /// <summary>Liest „HH:mm“ oder „HH:mm:ss“; wirft bei anderem Text.</summary>
    public static TimeOnly Parse(string text)
    {
        var zeit = DateTime.ParseExact(text.Trim(), new[] { "H:mm", "HH:mm", "H:mm:ss", "HH:mm:ss" },
            Globalization.CultureInfo.InvariantCulture, Globalization.DateTimeStyles.None);
        return new TimeOnly(zeit.TimeOfDay);
    }

    public TimeSpan ToTimeSpan() => zeit;
}
