using System.Data;
using BI.Dane;
using BI.Dane.Raporty;
using BIDane.Tests.Baza;
using Microsoft.Data.SqlClient;

namespace BIDane.Tests;

/// <summary>Zadania biblioteki przez prawdziwy SqlClient i stand-in SerwerSql na firmie testowej.</summary>
[Collection("Baza")]
public class SerwerSqlTests(BazaTestowa baza)
{
    [Fact]
    public void Slowniki_z_danych_firmy()
    {
        var s = SlownikiPodmiotu.Wczytaj(baza.Polaczenie, 30, default, wymus: true);
        string Lista(ESlownik e) => string.Join("; ", s.Pobierz(e).Select(p => p.Klucz + "=" + p.Nazwa));

        Assert.Empty(s.Bledy);
        Assert.All(s.Dane.Values, l => Assert.True(l.Count >= 2));
        Assert.Equal("1=Magazyn główny; 2=Magazyn Kraków", Lista(ESlownik.Magazyny));
        Assert.Equal("FS=FS — Faktura sprzedaży; KFS=KFS — korekta / zwrot: Korekta faktury sprzedaży; PA=PA — Paragon",
            Lista(ESlownik.TypyDokSprzedazy));
        Assert.Equal("PZ=PZ — Przyjęcie zewnętrzne; RW=RW — Rozchód wewnętrzny; WZ=WZ — Wydanie zewnętrzne", Lista(ESlownik.TypyDokMagazynowych));
        Assert.Equal("1=CENTRALA — Warszawa; 2=KRK — Oddział Kraków; 3=WRO", Lista(ESlownik.Oddzialy));
        Assert.Equal("1=Anna Nowak; 2=Piotr Wiśniewski", Lista(ESlownik.Wystawiajacy));
        Assert.Equal("1=Gotówka; 3=Karta; 4=Kompensata; 2=Przelew 14 dni", Lista(ESlownik.FormyPlatnosci));
        Assert.Equal("a0000000-0000-0000-0000-000000000002=EUR; a0000000-0000-0000-0000-000000000001=PLN", Lista(ESlownik.Waluty));
    }

    [Fact]
    public void Pozycje_faktury_ilosci_netto_po_rabacie_i_marza()
    {
        var t = Drazenie.PozycjeDokumentu(5, new KontekstRaportu(baza.Polaczenie), default).Tabela;

        Assert.Equal(
            [("LAP-01", 2m, 10m, 5400m, 3600m, 1800m), ("MYS-01", 5m, 0m, 400m, 200m, 200m), ("USL-01", 1m, 20m, 200m, 0m, 200m)],
            t.Rows.Cast<DataRow>().Select(r => ((string)r["symbol"], (decimal)r["ilosc"], (decimal)r["rabat"], (decimal)r["netto"],
                (decimal)r["koszt"], (decimal)r["marza"])));
    }

    [Fact]
    public void Zle_haslo_to_SqlException_18456()
    {
        var zle = new DanePolaczenia { Serwer = baza.Polaczenie.Serwer, Uzytkownik = "bi", Haslo = "zle", Baza = baza.Polaczenie.Baza };

        Assert.Equal(18456, Assert.Throws<SqlException>(() => BazaSubiekta.WykonajTabele(zle, "SELECT 1", null)).Number);
    }
}
