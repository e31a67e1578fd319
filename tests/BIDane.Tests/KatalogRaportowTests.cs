/*
 * Checks how the report catalogue orders reports for each module's menu: main places first, then
 * "also in" entries, with no report listed twice.
 */
using BI.Dane;

namespace BIDane.Tests;

public class KatalogRaportowTests
{
    [Fact]
    public void MenuModulu_NajpierwMiejscaGlowne_PotemTakzeW()
    {
        var towary = KatalogRaportow.MiejscaModulu(EModul.Towary).ToList();
        // TakeWhile only works here if every main place comes before any "also in" entry. A main
        // place listed later would make the list shorter than expected.
        var glowne = towary.TakeWhile(m => m.Glowne).Select(m => m.Raport.Id).ToList();
        Assert.Equal(new[] { "TOW-01", "TOW-03", "TOW-04", "TOW-05", "TOW-06", "TOW-07", "TOW-08", "TOW-11", "TOW-19", "TOW-20" }, glowne);
        var takze = towary.Skip(glowne.Count).ToList();
        Assert.All(takze, m => Assert.False(m.Glowne));
        // Both sides are sorted because only the membership of the "also in" entries is fixed, not
        // their order.
        Assert.Equal(new[] { "MAG-07", "DST-04", "ZAK-02", "ZWR-02" }.OrderBy(x => x), takze.Select(m => m.Raport.Id).OrderBy(x => x));
        Assert.Equal("Ceny zakupu", takze.Single(m => m.Raport.Id == "ZAK-02").Sekcja);

        // Raport w dwóch miejscach tego samego modułu trafia na listę raz, miejsca główne najpierw.
        var dokumenty = KatalogRaportow.DlaModulu(EModul.Dokumenty).Select(r => r.Id).ToList();
        // The list equals its own Distinct, which shows no id occurs twice.
        Assert.Equal(dokumenty.Distinct(), dokumenty);
        Assert.Equal("SPR-01", dokumenty[0]);
        Assert.True(dokumenty.IndexOf("TOW-11") > dokumenty.IndexOf("MAG-07"));
        Assert.Equal(new[] { "PUL-01" }, KatalogRaportow.DlaModulu(EModul.Pulpit).Select(r => r.Id));
        Assert.Contains("FIN-01", KatalogRaportow.DlaModulu(EModul.Finanse).Select(r => r.Id));
    }
}
