using BI.Dane.Wyszukiwarka;

namespace BIDane.Tests;

public class WyszukiwarkaTests
{
    // Najlepsze trafienia w kolejności i powód pierwszego: symbol, hasło po pominięciu słów
    // bez znaczenia, więcej trafionych słów przed punktami, literówka, synonim, pusty tekst.
    [Theory]
    [InlineData("TOW-04", "symbol raportu", "TOW-04")]
    [InlineData("kto nam nie zapłacił", "zapłacił (słowo kluczowe)", "FIN-01", "FIN-02")]
    [InlineData("martwy towar", "Martwy (nazwa), towar (słowo kluczowe)", "TOW-04", "TOW-01", "TOW-08")]
    [InlineData("matrwy magazyn", "Martwy (nazwa), magazyn (kolumny i filtry)", "TOW-04", "TOW-01", "SPR-03")]
    [InlineData("zyskowność towaru", "zyskowność ≈ Marża (nazwa), towar (nazwa)", "TOW-08")]
    [InlineData("   ", null)]
    [InlineData("kto nam", null)]
    public void Szukaj_NajlepszeNajpierw(string tekst, string? dlaczego, params string[] najlepsze)
    {
        var wyniki = WyszukiwarkaRaportow.Szukaj(tekst);

        Assert.Equal(najlepsze, wyniki.Take(najlepsze.Length).Select(w => w.Raport.Id));
        Assert.Equal(dlaczego, wyniki.FirstOrDefault()?.Dlaczego);
    }
}
