using Bildschirmzeit.Gemeinsam;

namespace Bildschirmzeit.Tests;

public class LeitungTests
{
    [Fact]
    public void BefehlUndMeldungKommenUeberDieZeileUnveraendertAn()
    {
        var befehl = new Befehl(BefehlsArt.Restzeit, "Spielzeit", "Noch 5 Min.", RestSekunden: 300,
            Lernen: new LernStand(true, 2, new[] { "lesen" }, 15, 5, 2, true, Interessen: new[] { "tiere" }));
        var zeile = Leitung.AlsZeile(befehl);
        Assert.DoesNotContain('\n', zeile);
        var zurueck = Leitung.Lesen<Befehl>(zeile)!;
        Assert.Equal(BefehlsArt.Restzeit, zurueck.Art);
        Assert.Equal(300, zurueck.RestSekunden);
        Assert.Equal(new[] { 15, 20, 30 }, zurueck.Lernen!.Dauern);

        var meldung = new Meldung(MeldungsArt.LernModul, Lernen: new LernErgebnis("mathe", 600, 12, 10,
            new Dictionary<string, int> { ["7+8"] = 2 }));
        var gelesen = Leitung.Lesen<Meldung>(Leitung.AlsZeile(meldung))!;
        Assert.Equal(MeldungsArt.LernModul, gelesen.Art);
        Assert.Equal(2, gelesen.Lernen!.Fehler["7+8"]);
    }

    [Fact]
    public void EineKaputteZeileWirft()
    {
        Assert.ThrowsAny<System.Text.Json.JsonException>(() => Leitung.Lesen<Befehl>("{\"Art\":"));
    }
}
