using Bildschirmzeit.Gemeinsam;

namespace Bildschirmzeit.Tests;

public class LernStandTests
{
    private static LernStand Stand(int minuten = 20, int bonusMinuten = 10, int bonusModuleUebrig = 1, bool pflicht = false,
        double faktor = 1, int bonusBasis = 0, int bonusRest = -1, DateTime? schlussAb = null) =>
        new(true, 3, new[] { "mathe" }, minuten, bonusMinuten, bonusModuleUebrig, pflicht,
            Faktor: faktor, BonusBasis: bonusBasis, BonusRest: bonusRest, SchlussAb: schlussAb);

    [Fact]
    public void LohnAusBasisWirdVomTagesTopfGedeckeltUndMitFaktorAufgerundet()
    {
        Assert.Equal(15, Stand(bonusBasis: 20, faktor: 1.5).LohnFuer(10));   // 20·10/20 = 10, ×1,5
        Assert.Equal(6, Stand(bonusBasis: 20, bonusRest: 4, faktor: 1.5).LohnFuer(10)); // Topf 4, ×1,5
        Assert.Equal(1, Stand(bonusBasis: 20, bonusRest: 1, faktor: 0.2).LohnFuer(10)); // mindestens eine Minute
        Assert.Equal(0, Stand(bonusBasis: 20, bonusRest: 0).LohnFuer(10));   // Topf leer
    }

    [Fact]
    public void LohnOhneBasisKommtAusDenBonusMinutenSolangeModuleUebrigSind()
    {
        Assert.Equal(5, Stand(bonusMinuten: 10).LohnFuer(10));
        Assert.Equal(0, Stand(bonusMinuten: 10, bonusModuleUebrig: 0).LohnFuer(10));
    }

    [Fact]
    public void DauernSindAufsteigendUndBeiPflichtErstAbDenEigenenMinuten()
    {
        Assert.Equal(new[] { 5, 10, 15, 20, 25, 30 }, Stand(minuten: 25).Dauern);
        Assert.Equal(new[] { 20, 30 }, Stand(minuten: 20, pflicht: true).Dauern);
    }

    [Fact]
    public void FuerMorgenGiltBisZumPufferVorDemSchluss()
    {
        var schluss = new DateTime(2026, 12, 10, 19, 0, 0);
        Assert.True(Stand(schlussAb: schluss).FuerMorgen(schluss.AddMinutes(-LernStand.SchlussPufferMinuten)));
        Assert.False(Stand(schlussAb: schluss).FuerMorgen(schluss.AddMinutes(-LernStand.SchlussPufferMinuten - 1)));
        Assert.False(Stand().FuerMorgen(schluss));
    }

    [Fact]
    public void ErinnerungBeginntAmGegebenenTagZurUhrzeit()
    {
        var erinnerung = new ErinnerungInfo { Uhrzeit = "07:45" };
        Assert.Equal(new DateTime(2026, 12, 10, 7, 45, 0), erinnerung.Beginn(new DateTime(2026, 12, 10, 22, 3, 0)));
    }
}
