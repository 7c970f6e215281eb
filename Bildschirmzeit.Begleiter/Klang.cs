using System.Media;

namespace Bildschirmzeit.Begleiter;

/// <summary>
/// Kurze Töne für Richtig, Feier, Kauf und Post. Still, wenn die Eltern die Töne
/// ausgeschaltet haben (<see cref="An"/>) oder kein Tongerät da ist.
/// </summary>
internal static class Klang
{
    public static bool An { get; set; } = true;

    public static void Richtig() => Spielen(880, 1320);
    public static void Feier() => Spielen(523, 659, 784, 1047);
    public static void Kauf() => Spielen(988, 1319);
    public static void Post() => Spielen(784, 587);

    // Mono spielt ohne Soundkarte endlos ins Leere und hält dabei einen Faden des Pools fest: dann gar nicht erst.
    private static readonly bool Tongeraet = Environment.OSVersion.Platform == PlatformID.Win32NT
        || File.Exists("/proc/asound/cards") && !File.ReadAllText("/proc/asound/cards").Contains("no soundcards");

    // Die Töne nacheinander, je 90 ms, als WAV im Speicher; gespielt wird nebenher.
    private static void Spielen(params int[] toene)
    {
        if (!An || !Tongeraet) return;
        _ = Task.Run(() =>
        {
            try
            {
                using var wav = Wav(toene);
                using var spieler = new SoundPlayer(wav);
                spieler.PlaySync();
            }
            catch (Exception) { }  // kein Tongerät: dann eben still
        });
    }

    private static MemoryStream Wav(int[] toene)
    {
        const int Rate = 22050, Laenge = Rate * 90 / 1000;
        var daten = toene.Length * Laenge * 2;
        var strom = new MemoryStream();
        var w = new BinaryWriter(strom);
        w.Write("RIFF".ToCharArray()); w.Write(36 + daten); w.Write("WAVEfmt ".ToCharArray());
        w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(Rate); w.Write(Rate * 2); w.Write((short)2); w.Write((short)16);
        w.Write("data".ToCharArray()); w.Write(daten);
        foreach (var ton in toene)
            for (var i = 0; i < Laenge; i++)
            {
                var huelle = Math.Min(1.0, (Laenge - i) / 400.0);  // sanft ausklingen, kein Knacken
                w.Write((short)(Math.Sin(2 * Math.PI * ton * i / Rate) * 9000 * huelle));
            }
        w.Flush();
        strom.Position = 0;
        return strom;
    }
}
