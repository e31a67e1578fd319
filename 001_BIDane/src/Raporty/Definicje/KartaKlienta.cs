/*
 * Builds a one-customer card as a flat table whose rows each carry a section name, an item, a text
 * value, two optional amounts and an optional date. Wykonaj first turns the typed search text into
 * one counterparty id through ZnajdzKontrahenta, and stops early with hint or candidate rows when
 * it cannot. It then fills the shared SQL parameter dictionary and calls the section builders one
 * after another; each runs its query through Karta.Sql and appends rows with Karta.Dodaj. The
 * sales-based sections reuse the SprzedazKW fragment, so net value, cost and discount are computed
 * the same way everywhere. Totals returned by the turnover and receivables sections feed the KPI
 * tiles.
 */
namespace BI.Dane.Raporty.Definicje;

/// <summary>
/// Karta klienta - pelen obraz kontrahenta w jednym miejscu.
/// Sekcje: dane i warunki, obrot i marza 24 miesiace, naleznosci i terminowosc, ostatnie dokumenty, top asortyment,
/// kupowal a przestal, dokumenty w toku, rabaty i korekty, zwroty.
/// Wybor kontrahenta: parametr tekstowy (nazwa, symbol, NIP lub #Id). Sekcja 0 pokazuje dopasowania, gdy wpisany tekst jest niejednoznaczny.
/// </summary>
internal static class KartaKlienta
{
	/// <summary>Pozycje sprzedazy w walucie bazowej, dla korekt roznice: ilosc, netto, brutto, vat, przed rabatem, koszt.</summary>
	private const string SprzedazKW = @"
FROM ModelDanychContainer.Dokumenty d
JOIN ModelDanychContainer.StatusyDokumentow st ON st.Id = d.StatusDokumentuId
JOIN ModelDanychContainer.PozycjeDokumentu p ON p.Dokument_Id = d.Id
LEFT JOIN ModelDanychContainer.PozycjeDokumentu_PozycjaKorekty pk ON pk.Id = p.Id
LEFT JOIN ModelDanychContainer.KursyWalutyDokumentu kw ON kw.Id = d.Dokument_KursWalutyDokumentu_Id
LEFT JOIN ModelDanychContainer.RodzajeAsortymentu ra ON ra.Id = p.RodzajAsortymentuId
LEFT JOIN ModelDanychContainer.Asortymenty t ON t.Id = p.AsortymentAktualnyId
CROSS APPLY (SELECT ISNULL(kw.Kurs / NULLIF(kw.LiczbaJednostek, 0), 1) AS kurs, CASE WHEN d.SposobKorygowania IS NULL THEN 0 ELSE 1 END AS korekta) x
CROSS APPLY (SELECT
    CASE WHEN x.korekta = 0 THEN p.IloscWJednostceBazowej ELSE ISNULL(pk.IloscRoznicaWJednostceBazowej, 0) END AS ilosc,
    ROUND(CASE WHEN x.korekta = 0 THEN p.Wartosc_NettoPoRabacie ELSE ISNULL(pk.WartoscRoznica_NettoPoRabacie, 0) END * x.kurs, 2) AS netto,
    ROUND(CASE WHEN x.korekta = 0 THEN p.Wartosc_BruttoPoRabacie ELSE ISNULL(pk.WartoscRoznica_BruttoPoRabacie, 0) END * x.kurs, 2) AS brutto,
    ROUND(CASE WHEN x.korekta = 0 THEN p.Wartosc_VatPoRabacie ELSE ISNULL(pk.WartoscRoznica_VatPoRabacie, 0) END * x.kurs, 2) AS vat,
    ROUND(CASE WHEN x.korekta = 0 THEN p.Wartosc_NettoPrzedRabatem ELSE ISNULL(pk.WartoscRoznica_NettoPrzedRabatem, 0) END * x.kurs, 2) AS przed_rabatem,
    CASE WHEN x.korekta = 1 THEN ISNULL(pk.KosztDlaMarzyRoznica, 0)
         WHEN d.SkutekMagazynowy = 3 OR p.KosztDlaMarzy <> 0 OR ISNULL(ra.StanyMagazynowe, 0) = 0 THEN p.KosztDlaMarzy
         ELSE ISNULL(p.KosztEwidencyjny, 0) END AS koszt,
    CASE WHEN x.korekta = 0 AND d.SkutekMagazynowy <> 3 AND p.KosztDlaMarzy = 0 AND ra.StanyMagazynowe = 1 THEN 1 ELSE 0 END AS szac,
    ISNULL(p.Cena_RabatProcent, 0) * 100 AS rabat_proc) w";

	/// <summary>
	/// Entry point: each stage writes into the same DataTable held by Karta. The sections need the
	/// parameter dictionary, so they run only after a counterparty has been resolved.
	/// </summary>
	public static WynikRaportu Wykonaj(KontekstRaportu ctx, ParametryRaportu par, CancellationToken ct)
	{
		// Karta carries the context, parameters, cancellation token and result table; Prm stays
		// unset here, which is why ZnajdzKontrahenta calls Ctx.Wykonaj with its own dictionary
		// instead of karta.Sql.
		var karta = new Karta { Ctx = ctx, Par = par, Ct = ct, T = new System.Data.DataTable() };
		// Columns are defined before any Dodaj call, and the result object shares the same table
		// instance, so every row added later shows up in the returned result.
		var wynik = PustyWynik(karta.T, par);

		// A null filter text becomes empty and is trimmed before the length check, so input such
		// as " a " counts as one character and only produces the hint row.
		var szukaj = (par.Filtr("kontrahent_txt").Tekst ?? "").Trim();
		if (szukaj.Length < 2)
		{
			karta.Dodaj("0. Wybór klienta", "Wpisz w parametrach nazwę, symbol lub NIP kontrahenta (co najmniej 2 znaki) i naciśnij Enter.", "");
			return wynik;
		}

		// A null id means ZnajdzKontrahenta has already written its own section 0 rows (not found,
		// or the list of candidates), so the result is returned without any data sections.
		var khId = ZnajdzKontrahenta(karta, szukaj);
		if (khId is null)
			return wynik;
		// Named parameters shared by every section query. od2 is the start of a previous period of
		// the same length: a 31-day period starting on day D gives od2 = D minus 31 days. od24 is
		// counted back from the period end, not from its start.
		karta.Prm = new Dictionary<string, object>
		{
			["kh"] = khId.Value,
			["dzis"] = ctx.Dzis,
			["od"] = par.Okres.Od,
			["do"] = par.Okres.Do,
			["od2"] = par.Okres.Od.AddDays(-par.Okres.LiczbaDni),
			["od24"] = par.Okres.Do.AddMonths(-24),
		};

		// Rows are appended in call order, so section 8 rows end up in the table before sections
		// 4–7. Dane must run before Naleznosci, which reads the credit limit from the row it
		// returns, and before the header is built.
		var dane = Dane(karta, khId.Value);
		var (obrot, marza) = Obrot(karta);
		var (saldo, poTerminie) = Naleznosci(karta, dane);
		RabatyIKorekty(karta);
		OstatnieDokumenty(karta);
		TopAsortyment(karta);
		PrzestalKupowac(karta);
		WToku(karta);
		// The returns section always gets a fixed 24-month window ending at the period end,
		// whatever the chosen period. Dodaj is passed as the callback, so its rows land in this
		// same table.
		DefinicjeZwrotow.SekcjaKarty(ctx, khId.Value, new Okres(par.Okres.Do.AddMonths(-24), par.Okres.Do), ct, karta.Dodaj);

		wynik.Kpi.Add(new Kpi { Id = "obr", Nazwa = "Obrót netto 24 mies.", Wartosc = obrot, Format = EFormat.Kwota });
		wynik.Kpi.Add(new Kpi { Id = "mar", Nazwa = "Marża 24 mies.", Wartosc = marza, Format = EFormat.Kwota });
		// WzrostDobry = false marks a rise as unfavourable, which is used for both receivables
		// tiles.
		wynik.Kpi.Add(new Kpi { Id = "nal", Nazwa = "Należności otwarte", Wartosc = saldo, Format = EFormat.Kwota, WzrostDobry = false });
		wynik.Kpi.Add(new Kpi { Id = "po", Nazwa = "Po terminie", Wartosc = poTerminie, Format = EFormat.Kwota, WzrostDobry = false });
		// Tx supplies the fallbacks here, so a missing NIP reads "brak" and other missing parts
		// become empty text.
		wynik.Naglowek = $"Klient: {Tx(dane["nazwa_pelna"])} · NIP {Tx(dane["NIP"], "brak")} · {Tx(dane["Miejscowosc"])} · symbol {Tx(dane["symbol"])}"
			+ (Convert.ToBoolean(dane["Aktywny"]) ? "" : " · NIEAKTYWNY");
		wynik.Ostrzezenia.Add($"Sekcje 5–7 liczone dla okresu {par.Okres}, obrót i płatności 24 miesiące wstecz.");
		return wynik;
	}

	/// <summary>
	/// Every column uses ESumowanie.Brak because kwota holds values of different kinds depending on
	/// the row: money, the average delay in days, or the limit-use percentage. A column total would
	/// mix these units.
	/// </summary>
	private static WynikRaportu PustyWynik(System.Data.DataTable t, ParametryRaportu par)
	{
		t.Columns.Add("sekcja", typeof(string));
		t.Columns.Add("pozycja", typeof(string));
		t.Columns.Add("wartosc", typeof(string));
		t.Columns.Add("kwota", typeof(decimal));
		t.Columns.Add("kwota2", typeof(decimal));
		t.Columns.Add("data", typeof(DateTime));
		var w = new WynikRaportu { Tabela = t, Okres = par.Okres };
		// sekcja is both a dimension and the key column; pozycja is the second dimension, and both
		// are listed in KolumnyWymiarow.
		w.Kolumny.Add(new KolumnaWyniku { Nazwa = "sekcja", Naglowek = "Sekcja", Format = EFormat.Tekst, Wymiar = true, Sumowanie = ESumowanie.Brak,
			WymiarId = "sekcja", KolumnaKlucza = "sekcja" });
		w.Kolumny.Add(new KolumnaWyniku { Nazwa = "pozycja", Naglowek = "Pozycja", Format = EFormat.Tekst, Wymiar = true, Sumowanie = ESumowanie.Brak });
		w.Kolumny.Add(new KolumnaWyniku { Nazwa = "wartosc", Naglowek = "Wartość / opis", Format = EFormat.Tekst, Sumowanie = ESumowanie.Brak });
		w.Kolumny.Add(new KolumnaWyniku { Nazwa = "kwota", Naglowek = "Kwota", Format = EFormat.Kwota, Sumowanie = ESumowanie.Brak });
		w.Kolumny.Add(new KolumnaWyniku { Nazwa = "kwota2", Naglowek = "Kwota 2", Format = EFormat.Kwota, Sumowanie = ESumowanie.Brak });
		w.Kolumny.Add(new KolumnaWyniku { Nazwa = "data", Naglowek = "Data", Format = EFormat.Data, Sumowanie = ESumowanie.Brak });
		w.KolumnyWymiarow = new List<KolumnaWyniku> { w.Kolumny[0], w.Kolumny[1] };
		return w;
	}

	/// <summary>
	/// Input of the form "#123" looks the counterparty up by Id with no other filter. Otherwise
	/// only Podtyp 3 or 7 rows that are not one-off are kept. For Podtyp 3 there must also be no
	/// Przedstawiciele row for a person of the counterparty, or else at least one document must
	/// exist. The text is matched with LIKE against the short name, symbol, NIP or company name.
	/// Exact matches sort first, then by name, with at most 30 rows.
	/// </summary>
	private static int? ZnajdzKontrahenta(Karta karta, string szukaj)
	{
		// poId is true only when the text after "#" parses as an integer; "#abc" falls back to the
		// text search, with the "#" kept in the pattern.
		var poId = szukaj.StartsWith("#", StringComparison.Ordinal)
			&& int.TryParse(szukaj[1..], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var id);
		// Only the WHERE clause is interpolated, and it is one of two fixed literals; the search
		// text itself reaches SQL only through @s, @dokl and @id.
		var tabela = karta.Ctx.Wykonaj($@"SELECT TOP 30 k.Id, k.Sygnatura_PelnaSygnatura AS symbol, k.NazwaSkrocona AS nazwa, k.NIP, s.Miejscowosc
FROM ModelDanychContainer.Podmioty k
LEFT JOIN ModelDanychContainer.Firmy kf ON kf.Firma_Podmiot_Id = k.Id
LEFT JOIN ModelDanychContainer.Adresy_AdresPodmiotu ap ON ap.PodmiotAdresuPodstawowego_Id = k.Id
LEFT JOIN ModelDanychContainer.AdresySzczegoly s ON s.Adres_Id = ap.Id
WHERE {(poId ? "k.Id = @id" : @"k.Podtyp IN (3, 7) AND ISNULL(k.Jednorazowy, 0) = 0
  AND (k.Podtyp = 7 OR NOT EXISTS (SELECT 1 FROM ModelDanychContainer.Przedstawiciele prz JOIN ModelDanychContainer.Osoby po ON po.Id = prz.Osoba_Id WHERE po.Podmiot_Id = k.Id)
       OR EXISTS (SELECT 1 FROM ModelDanychContainer.Dokumenty dx WHERE dx.PodmiotId = k.Id)) AND (k.NazwaSkrocona LIKE @s OR k.Sygnatura_PelnaSygnatura LIKE @s OR k.NIP LIKE @s OR kf.Nazwa LIKE @s)")}
ORDER BY CASE WHEN k.NazwaSkrocona = @dokl OR k.Sygnatura_PelnaSygnatura = @dokl OR k.NIP = @dokl THEN 0 ELSE 1 END, k.NazwaSkrocona", new Dictionary<string, object>
		{
			["s"] = BazaSubiekta.TekstParametr($"%{BudowniczyZapytania.Like(szukaj)}%", 260),
			["dokl"] = BazaSubiekta.TekstParametr(szukaj, 255),
			["id"] = poId ? int.Parse(szukaj[1..], System.Globalization.CultureInfo.InvariantCulture) : (object)DBNull.Value,
		}, karta.Ct);
		// No match writes an explanatory section 0 row and returns null, so Wykonaj stops.
		if (tabela.Rows.Count == 0)
		{
			karta.Dodaj("0. Wybór klienta", $"Nie znaleziono kontrahenta pasującego do „{szukaj}”.", "");
			return null;
		}
		// Row 0 is taken when it is the only match, or when its name or symbol equals the text
		// (case-insensitive, current culture) or its NIP does (ordinal). Because ORDER BY puts
		// exact matches first, typing "ABC" when both "ABC" and "ABC Sp." match resolves to "ABC".
		var pierwszy = tabela.Rows[0];
		if (tabela.Rows.Count == 1
			|| string.Equals(Convert.ToString(pierwszy["nazwa"]), szukaj, StringComparison.CurrentCultureIgnoreCase)
			|| string.Equals(Convert.ToString(pierwszy["symbol"]), szukaj, StringComparison.CurrentCultureIgnoreCase)
			|| string.Equals(Convert.ToString(pierwszy["NIP"]), szukaj, StringComparison.OrdinalIgnoreCase))
			return Convert.ToInt32(pierwszy["Id"], System.Globalization.CultureInfo.InvariantCulture);
		// Several matches and no exact hit: each candidate becomes a row with its symbol, NIP and
		// town, so the user can refine the search, and nothing is resolved.
		foreach (System.Data.DataRow r in tabela.Rows)
			karta.Dodaj("0. Wybór klienta — doprecyzuj (wpisz symbol lub NIP)", Convert.ToString(r["nazwa"])!, $"symbol {r["symbol"]} · NIP {r["NIP"]} · {r["Miejscowosc"]}");
		return null;
	}

	/// <summary>
	/// Reads the customer master row. Rows[0] relies on the id coming from ZnajdzKontrahenta.
	/// nazwa_pelna takes the company name, then, for Typ 1, the name of the person with the lowest
	/// Osoby.Id, and finally the short name. The email column is the Kontakty row with Rodzaj_Id 3,
	/// with Podstawowy rows first.
	/// </summary>
	private static System.Data.DataRow Dane(Karta karta, int khId)
	{
		var dane = karta.Sql($@"SELECT k.Sygnatura_PelnaSygnatura AS symbol, k.NazwaSkrocona, COALESCE(NULLIF(kf.Nazwa, ''), NULLIF(LTRIM(RTRIM(ISNULL(ko.Imie, '') + ' ' + ISNULL(ko.Nazwisko, ''))), ''), k.NazwaSkrocona) AS nazwa_pelna, k.NIP, k.Typ, k.Aktywny,
       s.Ulica, s.NrDomu, s.NrLokalu, s.KodPocztowy, s.Miejscowosc, woj.Nazwa AS wojewodztwo, k.Telefon, em.Wartosc AS email, op.Nazwa AS opiekun,
       k.LimitKredytuKupieckiego, k.TerminPlatnosciSprzedaz, pc.Nazwa AS poziom, rab.Nazwa AS rabat, CASE WHEN rab.Procentowy = 1 THEN rab.Procent * 100 END AS rabat_proc,
       k.DataPozyskania, reg.Nazwa AS region, zpo.Nazwa AS zrodlo, ist.Nazwa AS istotnosc,
       {Lista("PodmiotGrupa", "Grupy_Id", "Grupy")} AS grupy, {Lista("BranzaPodmiot", "Branze_Id", "Branze")} AS branze, {Lista("CechaPodmiot", "Cechy_Id", "Cechy")} AS cechy
FROM ModelDanychContainer.Podmioty k
LEFT JOIN ModelDanychContainer.Firmy kf ON kf.Firma_Podmiot_Id = k.Id
LEFT JOIN ModelDanychContainer.Osoby ko ON ko.Podmiot_Id = k.Id AND k.Typ = 1 AND ko.Id = (SELECT MIN(o2.Id) FROM ModelDanychContainer.Osoby o2 WHERE o2.Podmiot_Id = k.Id)
LEFT JOIN ModelDanychContainer.Adresy_AdresPodmiotu ap ON ap.PodmiotAdresuPodstawowego_Id = k.Id
LEFT JOIN ModelDanychContainer.AdresySzczegoly s ON s.Adres_Id = ap.Id
LEFT JOIN ModelDanychContainer.Wojewodztwa woj ON woj.Id = s.Wojewodztwo_Id
LEFT JOIN ModelDanychContainer.OpiekunowiePodmiotu opp ON opp.PodmiotOpiekunaPodstawowego_Id = k.Id
LEFT JOIN ModelDanychContainer.Uzytkownicy op ON op.Id = opp.UzytkownikId
LEFT JOIN ModelDanychContainer.PoziomyCen pc ON pc.Id = k.Podmiot_PoziomCen_Id
LEFT JOIN ModelDanychContainer.Rabaty rab ON rab.Id = k.Podmiot_Rabat_Id
LEFT JOIN ModelDanychContainer.Regiony reg ON reg.Id = k.Podmiot_Region_Id
LEFT JOIN ModelDanychContainer.ZrodlaPozyskania zpo ON zpo.Id = k.Podmiot_ZrodloPozyskania_Id
LEFT JOIN ModelDanychContainer.IstotnosciKlienta ist ON ist.Id = k.Podmiot_IstotnoscKlienta_Id
OUTER APPLY (SELECT TOP 1 kt.Wartosc FROM ModelDanychContainer.Kontakty kt WHERE kt.Podmiot_Id = k.Id AND kt.Rodzaj_Id = 3 ORDER BY kt.Podstawowy DESC, kt.Id) em
WHERE k.Id = @kh").Rows[0];
		// Section 1 rows are text only; just the terms row below carries an amount (the limit) and
		// a date (DataPozyskania).
		karta.Dodaj("1. Dane i warunki", "Nazwa", Tx(dane["nazwa_pelna"]));
		karta.Dodaj("1. Dane i warunki", "Symbol / NIP", $"{Tx(dane["symbol"])} / {Tx(dane["NIP"], "brak")}{(Convert.ToInt32(dane["Typ"]) == 1 ? " (osoba)" : "")}");
		// The flat number is added after "/" only when present, and the voivodeship is added in
		// parentheses only when present; Trim removes spaces left at either end by empty parts.
		karta.Dodaj("1. Dane i warunki", "Adres", $"{Tx(dane["Ulica"])} {Tx(dane["NrDomu"])}{(Tx(dane["NrLokalu"]) != "" ? "/" + Tx(dane["NrLokalu"]) : "")}, {Tx(dane["KodPocztowy"])} {Tx(dane["Miejscowosc"])}{(Tx(dane["wojewodztwo"]) != "" ? $" ({Tx(dane["wojewodztwo"])})" : "")}".Trim());
		karta.Dodaj("1. Dane i warunki", "Telefon / e-mail", $"{Tx(dane["Telefon"], "-")} / {Tx(dane["email"], "-")}");
		karta.Dodaj("1. Dane i warunki", "Grupy / cechy / opiekun", $"{Tx(dane["grupy"], "(brak grupy)")} · cechy: {Tx(dane["cechy"], "(brak)")} · opiekun: {Tx(dane["opiekun"], "(brak)")}");
		karta.Dodaj("1. Dane i warunki", "Branża / region / źródło / istotność", $"{Tx(dane["branze"], "-")} / {Tx(dane["region"], "-")} / {Tx(dane["zrodlo"], "-")} / {Tx(dane["istotnosc"], "-")}");
		// EtykietyKlienta runs two whole report definitions and picks out this customer, so it is
		// the most expensive row of this section.
		karta.Dodaj("1. Dane i warunki", "Etykieta (segment)", EtykietyKlienta(karta, khId));
		// A database NULL limit stays null; in the text a limit of zero or below is shown as
		// "brak", because only limit is > 0 is formatted.
		var limit = dane["LimitKredytuKupieckiego"] is DBNull ? (decimal?)null : Convert.ToDecimal(dane["LimitKredytuKupieckiego"], System.Globalization.CultureInfo.InvariantCulture);
		// rabat_proc is filled only for percentage discounts and printed with up to two decimals,
		// e.g. 5.5 gives "5,5 %" in Polish culture. A missing payment term reads "z dokumentu".
		karta.Dodaj("1. Dane i warunki", "Warunki handlowe", $"poziom cen {Tx(dane["poziom"], "domyślny")}, rabat {Tx(dane["rabat"], "brak")}"
			+ (dane["rabat_proc"] is DBNull ? "" : $" {Convert.ToDecimal(dane["rabat_proc"], System.Globalization.CultureInfo.InvariantCulture).ToString("0.##", System.Globalization.CultureInfo.CurrentCulture)} %")
			+ $", termin płatności {Tx(dane["TerminPlatnosciSprzedaz"], "z dokumentu")} dni, limit kredytu {(limit is > 0 ? limit.Value.ToString("N2", System.Globalization.CultureInfo.CurrentCulture) : "brak")}"
			+ (Convert.ToBoolean(dane["Aktywny"]) ? "" : " · NIEAKTYWNY"), limit, data: dane["DataPozyskania"] is DateTime ? (DateTime)dane["DataPozyskania"] : null);
		return dane;
	}

	/// <summary>Grupy / branze / cechy - skalarnie (STUFF...FOR XML), nazwy rozdzielone przecinkami.</summary>
	private static string Lista(string tabelaLaczaca, string kolumnaSlownika, string tabelaSlownika)
		=> $"STUFF((SELECT ', ' + sl.Nazwa FROM ModelDanychContainer.{tabelaLaczaca} l JOIN ModelDanychContainer.{tabelaSlownika} sl ON sl.Id = l.{kolumnaSlownika} WHERE l.Podmioty_Id = k.Id ORDER BY sl.Nazwa FOR XML PATH(''), TYPE).value('.', 'nvarchar(max)'), 1, 2, '')";

	/// <summary>
	/// Groups the sales of the last 24 months by month; DATEADD(month, DATEDIFF(month, 0, date), 0)
	/// truncates each date to the first of its month. Voided and transitional documents, documents
	/// that replace another, and those with SprzedazZaliczkowa 2 are left out; a NULL flag counts
	/// as 1 and is kept. Corrections come in as signed differences, so returns lower the turnover.
	/// </summary>
	private static (decimal obrot, decimal marza) Obrot(Karta karta)
	{
		var dt = karta.Sql($@"SELECT DATEADD(month, DATEDIFF(month, 0, d.DataWprowadzenia), 0) AS m, SUM(w.netto) AS netto, SUM(w.netto - w.koszt) AS marza, COUNT(DISTINCT d.Id) AS n
{SprzedazKW}
WHERE d.PodmiotId = @kh AND d.KlasaDokumentu IN ('DokumentDS', 'DokumentKDS') AND st.Uniewazniony = 0 AND st.Przejsciowy = 0 AND ISNULL(d.DokumentHandlowy_ZastepujeInnyDokumentHandlowy, 0) = 0 AND ISNULL(d.DokumentHandlowy_SprzedazZaliczkowa, 1) <> 2 AND d.DataWprowadzenia >= @od24 AND d.DataWprowadzenia < @do
GROUP BY DATEADD(month, DATEDIFF(month, 0, d.DataWprowadzenia), 0) ORDER BY 1");
		// Months without documents produce no row, so the totals are sums over the months that
		// appear.
		decimal obrot = 0, marza = 0;
		foreach (System.Data.DataRow r in dt.Rows)
		{
			var netto = Convert.ToDecimal(r["netto"]); var m = Convert.ToDecimal(r["marza"]);
			obrot += netto; marza += m;
			// Monthly margin percent = marza / netto * 100; netto 1000 and marza 250 give "25,0
			// %". A month with zero net shows "-" to avoid dividing by zero.
			karta.Dodaj("2. Obrót i marża po miesiącach (24 mies.)", ((DateTime)r["m"]).ToString("yyyy-MM", System.Globalization.CultureInfo.InvariantCulture),
				$"{r["n"]} dok., marża {(netto != 0 ? (m / netto * 100).ToString("0.0", System.Globalization.CultureInfo.CurrentCulture) + " %" : "-")}", netto, m, (DateTime)r["m"]);
		}
		// The total row has no date and shows the overall margin percentage only when turnover is
		// non-zero.
		karta.Dodaj("2. Obrót i marża po miesiącach (24 mies.)", "RAZEM 24 mies.", $"netto / marża" + (obrot != 0 ? $" ({(marza / obrot * 100).ToString("0.0", System.Globalization.CultureInfo.CurrentCulture)} %)" : ""), obrot, marza);
		return (obrot, marza);
	}

	/// <summary>
	/// The first query totals unsettled schedule items: r.Typ 1 items make up the balance, r.Typ 2
	/// items the overpayments, kept apart. An item counts as overdue when its due date is before
	/// ctx.Dzis, and najst is the largest such delay in days. Amounts use rate 1 when the currency
	/// has KartotekaWalut_Id. Otherwise they use the document rate, then the rate-table rate, and
	/// finally 1.
	/// </summary>
	private static (decimal saldo, decimal poTerminie) Naleznosci(Karta karta, System.Data.DataRow dane)
	{
		// Thresholds for the grade from the weighted average delay: at most 0 days gives A, up to
		// 7 gives B, up to 30 gives C, and above that D; an average of 12 days gives C.
		const int ProgSredniegoOpoznieniaDni = 7;
		const int ProgChronicznegoOpoznieniaDni = 30;
		var rata = karta.Sql($@"SELECT ISNULL(SUM(CASE WHEN r.Typ = 1 THEN x.pozostalo END), 0) AS saldo,
       ISNULL(SUM(CASE WHEN r.Typ = 1 AND h.TerminPlatnosci < @dzis THEN x.pozostalo END), 0) AS po,
       MAX(CASE WHEN r.Typ = 1 AND h.TerminPlatnosci < @dzis THEN DATEDIFF(day, h.TerminPlatnosci, @dzis) END) AS najst,
       COUNT(DISTINCT CASE WHEN r.Typ = 1 THEN r.Id END) AS n, ISNULL(SUM(CASE WHEN r.Typ = 2 THEN x.pozostalo END), 0) AS nadplaty

FROM ModelDanychContainer.PozycjeHarmonogramowRozrachunkow h
JOIN ModelDanychContainer.Rozrachunki r ON r.Id = h.Rozrachunek_Id
JOIN ModelDanychContainer.PodtypyRozrachunkow pt ON pt.Id = r.Podtyp_Id
JOIN ModelDanychContainer.Waluty rw ON rw.Id = r.Waluta_Id
LEFT JOIN ModelDanychContainer.Dokumenty rd ON rd.Id = r.Dokument_Id
LEFT JOIN ModelDanychContainer.KursyWalutyDokumentu rkd ON rkd.Id = rd.Dokument_KursWalutyDokumentu_Id
LEFT JOIN ModelDanychContainer.TabelaKursowWalutPozycje rtk ON rtk.Id = r.TabelaKursowWalutPozycjaId
CROSS APPLY (SELECT CASE WHEN rw.KartotekaWalut_Id IS NOT NULL THEN 1.0
                         ELSE COALESCE(rkd.Kurs / NULLIF(rkd.LiczbaJednostek, 0), rtk.Kurs / NULLIF(rtk.LiczbaJednostek, 0), 1.0) END AS kurs) rk
CROSS APPLY (SELECT ROUND(h.KwotaNierozliczona * rk.kurs, 2) AS pozostalo) x
WHERE r.Podmiot_Id = @kh AND pt.Rodzaj = 1 AND pt.MagazynWalut = 0 AND pt.RodzajRK = 0 AND h.KwotaNierozliczona <> 0").Rows[0];
		// Payment punctuality for each settled item: delay = settlement date minus due date, in
		// days. The average is weighted by amount, so 1000 paid 10 days late and 3000 paid 2 days
		// early give (10000 − 6000) / 4000 = 1 day, grade B. An item is dropped when another item
		// of the same settlement belongs to an older source document. Only positive amounts
		// settled from od24 onward are counted.
		var sp = karta.Sql($@"SELECT COUNT(*) AS n, SUM(CASE WHEN sp.opoznienie > 0 THEN 1 ELSE 0 END) AS po,
       SUM(sp.opoznienie * sp.kwota) / NULLIF(SUM(sp.kwota), 0) AS sr, MAX(sp.opoznienie) AS mx
FROM (SELECT r.Podmiot_Id AS podmiot, h.Id AS rata, h.TerminPlatnosci AS termin, l.DataRozliczenia AS data_splaty,
              ROUND(pr.Kwota * rk.kurs, 2) AS kwota, DATEDIFF(day, h.TerminPlatnosci, l.DataRozliczenia) AS opoznienie, r.Id AS rozrachunek, pr.Rozliczenie_Id AS rozliczenie
         FROM ModelDanychContainer.PozycjeRozliczen pr
         JOIN ModelDanychContainer.Rozliczenia l ON l.Id = pr.Rozliczenie_Id
         JOIN ModelDanychContainer.SesjeRozliczeniowe se ON se.Id = l.Sesja_Id
         JOIN ModelDanychContainer.PozycjeHarmonogramowRozrachunkow h ON h.Id = pr.PozycjaHarmonogramuRozrachunku_Id
JOIN ModelDanychContainer.Rozrachunki r ON r.Id = h.Rozrachunek_Id
JOIN ModelDanychContainer.PodtypyRozrachunkow pt ON pt.Id = r.Podtyp_Id
JOIN ModelDanychContainer.Waluty rw ON rw.Id = r.Waluta_Id
LEFT JOIN ModelDanychContainer.Dokumenty rd ON rd.Id = r.Dokument_Id
LEFT JOIN ModelDanychContainer.KursyWalutyDokumentu rkd ON rkd.Id = rd.Dokument_KursWalutyDokumentu_Id
LEFT JOIN ModelDanychContainer.TabelaKursowWalutPozycje rtk ON rtk.Id = r.TabelaKursowWalutPozycjaId
CROSS APPLY (SELECT CASE WHEN rw.KartotekaWalut_Id IS NOT NULL THEN 1.0
                         ELSE COALESCE(rkd.Kurs / NULLIF(rkd.LiczbaJednostek, 0), rtk.Kurs / NULLIF(rtk.LiczbaJednostek, 0), 1.0) END AS kurs) rk
         WHERE r.Typ = 1 AND pt.Rodzaj = 1 AND pt.MagazynWalut = 0 AND pt.RodzajRK = 0 AND r.Zrodlo <> 7
           AND se.Status = 0 AND se.Typ = 0 AND ISNULL(l.RodzajRozliczenia, 0) <> 2 AND h.TerminPlatnosci IS NOT NULL
           AND (EXISTS (SELECT 1 FROM ModelDanychContainer.PlatnosciDokumentow pd WHERE pd.PozycjaHarmonogramuRozrachunku_Id = h.Id AND pd.RodzajPlatnosci = 3)
                OR CONVERT(date, h.TerminPlatnosci) > CONVERT(date, r.DataDokumentuZrodlowego))
           AND NOT EXISTS (SELECT 1 FROM ModelDanychContainer.PozycjeRozliczen p2
                           JOIN ModelDanychContainer.PozycjeHarmonogramowRozrachunkow h2 ON h2.Id = p2.PozycjaHarmonogramuRozrachunku_Id
                           JOIN ModelDanychContainer.Rozrachunki r2 ON r2.Id = h2.Rozrachunek_Id
                           WHERE p2.Rozliczenie_Id = pr.Rozliczenie_Id AND p2.Id <> pr.Id
                             AND CONVERT(date, r2.DataDokumentuZrodlowego) < CONVERT(date, r.DataDokumentuZrodlowego))) sp WHERE sp.podmiot = @kh AND sp.data_splaty >= @od24 AND sp.kwota > 0").Rows[0];
		// The SUMs in the first query are wrapped in ISNULL, so these conversions never meet
		// DBNull even when nothing is open.
		var saldo = Convert.ToDecimal(rata["saldo"]); var po = Convert.ToDecimal(rata["po"]);
		var nadplaty = Convert.ToDecimal(rata["nadplaty"]);
		karta.Dodaj("3. Należności i płatności", "Należności otwarte", $"{rata["n"]} rozrachunków, po terminie {po.ToString("N2", System.Globalization.CultureInfo.CurrentCulture)}{(rata["najst"] is DBNull ? "" : $", najstarsza {rata["najst"]} dni po terminie")}", saldo, po);
		// The overpayments row appears only when there is a non-zero amount.
		if (nadplaty != 0)
			karta.Dodaj("3. Należności i płatności", "Nadpłaty / przedpłaty / do zwrotu", "wpłaty i korekty jeszcze nierozliczone z fakturami", nadplaty);
		// sr is null when no payment qualifies, or when the amounts sum to zero, since NULLIF then
		// turns the division into NULL.
		decimal? sr = sp["sr"] is DBNull ? null : Convert.ToDecimal(sp["sr"]);
		var ocena = sr is null ? "brak spłat w 24 mies." : sr <= 0 ? "A — płaci w terminie" : sr <= ProgSredniegoOpoznieniaDni ? "B — drobne opóźnienia" : sr <= ProgChronicznegoOpoznieniaDni ? "C — spóźnia się" : "D — chronicznie po terminie";
		// sp["po"] is a SUM, which is NULL when no rows qualify, so Tx shows "0"; the average
		// delay in days goes into kwota.
		karta.Dodaj("3. Należności i płatności", "Terminowość (24 mies.)", $"{sp["n"]} spłat, {Tx(sp["po"], "0")} po terminie; średnie opóźnienie {(sr is null ? "-" : sr.Value.ToString("0", System.Globalization.CultureInfo.CurrentCulture) + " dni")}{(sp["mx"] is DBNull ? "" : $", maks. {sp["mx"]} dni")} → {ocena}", sr);
		var limit = dane["LimitKredytuKupieckiego"] is DBNull ? (decimal?)null : Convert.ToDecimal(dane["LimitKredytuKupieckiego"], System.Globalization.CultureInfo.InvariantCulture);
		// Use of the limit is the balance divided by the limit: balance 15000 and limit 10000 give
		// "150 %" plus PRZEKROCZONY, with 150.0 in kwota. Without a positive limit only a text row
		// is written.
		karta.Dodaj("3. Należności i płatności", "Wykorzystanie limitu kredytu", limit is > 0
			? $"{saldo / limit.Value * 100:0} % (należności {saldo.ToString("N2", System.Globalization.CultureInfo.CurrentCulture)} / limit {limit.Value.ToString("N2", System.Globalization.CultureInfo.CurrentCulture)}){(saldo > limit ? " — PRZEKROCZONY" : "")}"
			: "brak limitu w kartotece", limit is > 0 ? Math.Round(saldo / limit.Value * 100, 1) : null);
		return (saldo, po);
	}

	/// <summary>
	/// Uses the same document filter and 24-month window as Obrot. The discount is the value before
	/// discount minus net: 10000 before and 9200 net give 800, shown as "8,0 %". Corrections are
	/// counted as distinct documents and summed as signed net.
	/// </summary>
	private static void RabatyIKorekty(Karta karta)
	{
		var dt = karta.Sql($@"SELECT ISNULL(SUM(w.przed_rabatem - w.netto), 0) AS rabat, ISNULL(SUM(w.przed_rabatem), 0) AS przed_rabatem,
       COUNT(DISTINCT CASE WHEN x.korekta = 1 THEN d.Id END) AS korekty_n,
       ISNULL(SUM(CASE WHEN x.korekta = 1 THEN w.netto ELSE 0 END), 0) AS korekty
{SprzedazKW}
WHERE d.PodmiotId = @kh AND d.KlasaDokumentu IN ('DokumentDS', 'DokumentKDS') AND st.Uniewazniony = 0 AND st.Przejsciowy = 0 AND ISNULL(d.DokumentHandlowy_ZastepujeInnyDokumentHandlowy, 0) = 0 AND ISNULL(d.DokumentHandlowy_SprzedazZaliczkowa, 1) <> 2 AND d.DataWprowadzenia >= @od24 AND d.DataWprowadzenia < @do").Rows[0];
		var rabat = Convert.ToDecimal(dt["rabat"]); var przed = Convert.ToDecimal(dt["przed_rabatem"]);
		var korekty = Convert.ToDecimal(dt["korekty"]);
		// With no value before discount (przed ≤ 0) the percentage is replaced by "brak
		// sprzedaży".
		karta.Dodaj("8. Rabaty i korekty (24 mies.)", "Rabaty udzielone", przed > 0 ? $"{(rabat / przed * 100).ToString("0.0", System.Globalization.CultureInfo.CurrentCulture)} % wartości przed rabatem" : "brak sprzedaży", rabat, przed);
		karta.Dodaj("8. Rabaty i korekty (24 mies.)", "Korekty i zwroty", $"{Convert.ToInt32(dt["korekty_n"])} dok. (korekty faktur, zwroty), wartość ze znakiem", korekty);
	}

	/// <summary>Ostatnie dokumenty sprzedazy (faktury i korekty) z wystawca i kwota pozostala do zaplaty.</summary>
	private static void OstatnieDokumenty(Karta karta)
	{
		// No date filter, so these are the ten newest matching documents of all time. The issuer
		// is the user linked to the issuing person, or else the receiving person; users with
		// IsInRecycleBin set sort after the rest. The person's own name is used when there is no
		// user. The joined fragment supplies roz.pozostalo, and a NULL there counts as 0.
		var dt = karta.Sql($@"SELECT TOP 10 d.NumerWewnetrzny_PelnaSygnatura AS numer, d.Symbol, d.DataWprowadzenia,
       ROUND(d.Wartosc_NettoPoRabacie * ISNULL(kw.Kurs / NULLIF(kw.LiczbaJednostek, 0), 1), 2) AS netto, ROUND(d.Wartosc_BruttoPoRabacie * ISNULL(kw.Kurs / NULLIF(kw.LiczbaJednostek, 0), 1), 2) AS brutto,
       ROUND(ISNULL(roz.pozostalo, 0) * ISNULL(kw.Kurs / NULLIF(kw.LiczbaJednostek, 0), 1), 2) AS do_zaplaty, COALESCE(u.Nazwa, NULLIF(LTRIM(RTRIM(ISNULL(uo.Imie, '') + ' ' + ISNULL(uo.Nazwisko, ''))), '')) AS wystawil
FROM ModelDanychContainer.Dokumenty d
JOIN ModelDanychContainer.StatusyDokumentow st ON st.Id = d.StatusDokumentuId
LEFT JOIN ModelDanychContainer.KursyWalutyDokumentu kw ON kw.Id = d.Dokument_KursWalutyDokumentu_Id
LEFT JOIN ModelDanychContainer.Osoby uo ON uo.Id = COALESCE(d.WystawilaOsobaId, d.OdebralaOsobaId)
OUTER APPLY (SELECT TOP 1 u1.Nazwa FROM ModelDanychContainer.Uzytkownicy u1 WHERE u1.Osoba_Id = uo.Id ORDER BY u1.IsInRecycleBin, u1.Id) u
{SqlWspolne.RozrachunekDokumentu(1)}
WHERE d.PodmiotId = @kh AND d.KlasaDokumentu IN ('DokumentDS', 'DokumentKDS') AND st.Uniewazniony = 0 AND st.Przejsciowy = 0 AND ISNULL(d.DokumentHandlowy_ZastepujeInnyDokumentHandlowy, 0) = 0 AND ISNULL(d.DokumentHandlowy_SprzedazZaliczkowa, 1) <> 2 ORDER BY d.DataWprowadzenia DESC, d.Id DESC");
		// A document with nothing left to pay is marked "rozliczony"; otherwise the remaining
		// amount is shown.
		foreach (System.Data.DataRow r in dt.Rows)
			karta.Dodaj("4. Ostatnie dokumenty", $"{r["Symbol"]} {r["numer"]}", $"wystawił {Tx(r["wystawil"], "-")}{(Convert.ToDecimal(r["do_zaplaty"]) != 0 ? $", do zapłaty {Convert.ToDecimal(r["do_zaplaty"]).ToString("N2", System.Globalization.CultureInfo.CurrentCulture)}" : ", rozliczony")}",
				Convert.ToDecimal(r["netto"]), Convert.ToDecimal(r["brutto"]), (DateTime)r["DataWprowadzenia"]);
	}

	/// <summary>
	/// Limited to the chosen period [od, do). Items are grouped by the current product's symbol and
	/// name, or by the history record of the selected product when the current product is missing.
	/// Corrections are included, so returns lower both quantity and net.
	/// </summary>
	private static void TopAsortyment(Karta karta)
	{
		var dt = karta.Sql($@"SELECT TOP 10 COALESCE(t.Symbol, ah.Symbol) AS symbol, COALESCE(t.Nazwa, ah.Nazwa) AS nazwa, SUM(w.ilosc) AS il, SUM(w.netto) AS netto, MAX(d.DataWprowadzenia) AS ost
{SprzedazKW}
LEFT JOIN ModelDanychContainer.AsortymentyHistoria ah ON ah.Id = p.AsortymentWybranyId
WHERE d.PodmiotId = @kh AND d.KlasaDokumentu IN ('DokumentDS', 'DokumentKDS') AND st.Uniewazniony = 0 AND st.Przejsciowy = 0 AND ISNULL(d.DokumentHandlowy_ZastepujeInnyDokumentHandlowy, 0) = 0 AND ISNULL(d.DokumentHandlowy_SprzedazZaliczkowa, 1) <> 2 AND d.DataWprowadzenia >= @od AND d.DataWprowadzenia < @do
GROUP BY COALESCE(t.Symbol, ah.Symbol), COALESCE(t.Nazwa, ah.Nazwa) ORDER BY SUM(w.netto) DESC");
		// ost is MAX over the group's rows, so the DateTime cast has a value for every returned
		// row.
		foreach (System.Data.DataRow r in dt.Rows)
			karta.Dodaj("5. Top asortyment (okres)", $"{r["symbol"]} · {r["nazwa"]}", $"ilość {Convert.ToDecimal(r["il"]).ToString("#,##0.###", System.Globalization.CultureInfo.CurrentCulture)}",
				Convert.ToDecimal(r["netto"]), null, (DateTime)r["ost"]);
	}

	/// <summary>
	/// Products with non-correction sales in the previous period [od2, od) that have no line in a
	/// non-voided, non-transitional DokumentDS of this customer in [od, do). The check looks only
	/// at DokumentDS, so an item that appears only on a correction in the current period still
	/// counts as stopped. Returns the top 15 by previous-period net.
	/// </summary>
	private static void PrzestalKupowac(Karta karta)
	{
		var dt = karta.Sql($@"SELECT TOP 15 t.Symbol, t.Nazwa, SUM(w.netto) AS netto, MAX(d.DataWprowadzenia) AS ost
{SprzedazKW}
WHERE d.PodmiotId = @kh AND d.KlasaDokumentu IN ('DokumentDS', 'DokumentKDS') AND st.Uniewazniony = 0 AND st.Przejsciowy = 0 AND ISNULL(d.DokumentHandlowy_ZastepujeInnyDokumentHandlowy, 0) = 0 AND ISNULL(d.DokumentHandlowy_SprzedazZaliczkowa, 1) <> 2 AND x.korekta = 0 AND t.Id IS NOT NULL AND d.DataWprowadzenia >= @od2 AND d.DataWprowadzenia < @od
  AND NOT EXISTS (SELECT 1 FROM ModelDanychContainer.Dokumenty d2
                  JOIN ModelDanychContainer.StatusyDokumentow s2 ON s2.Id = d2.StatusDokumentuId
                  JOIN ModelDanychContainer.PozycjeDokumentu p2 ON p2.Dokument_Id = d2.Id
                  WHERE d2.PodmiotId = @kh AND d2.KlasaDokumentu = 'DokumentDS' AND s2.Uniewazniony = 0 AND s2.Przejsciowy = 0
                    AND p2.AsortymentAktualnyId = t.Id AND d2.DataWprowadzenia >= @od AND d2.DataWprowadzenia < @do)
GROUP BY t.Symbol, t.Nazwa ORDER BY SUM(w.netto) DESC");
		foreach (System.Data.DataRow r in dt.Rows)
			karta.Dodaj("6. Przestał kupować (kupował w poprzednim okresie)", $"{r["Symbol"]} · {r["Nazwa"]}", $"ostatnio {((DateTime)r["ost"]).ToString("d", System.Globalization.CultureInfo.CurrentCulture)}", Convert.ToDecimal(r["netto"]), null, (DateTime)r["ost"]);
	}

	/// <summary>
	/// Two lists joined by UNION ALL. The first is open, non-voided orders, excluding one
	/// configuration id; an order is labelled partial when any DokumentDokument row names it as
	/// realised. The second is WZ documents with SkutekMagazynowy 3, not created from a trading
	/// document, with no non-voided DokumentDS realising them. ORDER BY 3 sorts by the date column,
	/// newest first.
	/// </summary>
	private static void WToku(Karta karta)
	{
		var dt = karta.Sql(@"SELECT CASE WHEN zr.n > 0 THEN 'ZK (częściowo)' ELSE 'ZK' END AS co, d.NumerWewnetrzny_PelnaSygnatura AS numer, d.DataWprowadzenia AS data,
       ROUND(d.Wartosc_NettoPoRabacie * ISNULL(kw.Kurs / NULLIF(kw.LiczbaJednostek, 0), 1), 2) AS netto, d.TerminRealizacji AS termin
FROM ModelDanychContainer.Dokumenty d
JOIN ModelDanychContainer.StatusyDokumentow st ON st.Id = d.StatusDokumentuId
LEFT JOIN ModelDanychContainer.KursyWalutyDokumentu kw ON kw.Id = d.Dokument_KursWalutyDokumentu_Id
OUTER APPLY (SELECT COUNT(*) AS n FROM ModelDanychContainer.DokumentDokument dr WHERE dr.DokumentyRealizowane_Id = d.Id) zr
WHERE d.PodmiotId = @kh AND d.KlasaDokumentu = 'DokumentZK' AND d.KonfiguracjaId <> '7DFEDB6A-8A2E-49C6-B28F-507159208C6A' AND st.Zamkniety = 0 AND st.Uniewazniony = 0
UNION ALL
SELECT 'WZ bez faktury', d.NumerWewnetrzny_PelnaSygnatura, d.DataWprowadzenia, ROUND(d.Wartosc_NettoPoRabacie * ISNULL(kw.Kurs / NULLIF(kw.LiczbaJednostek, 0), 1), 2), NULL
FROM ModelDanychContainer.Dokumenty d
JOIN ModelDanychContainer.StatusyDokumentow st ON st.Id = d.StatusDokumentuId
LEFT JOIN ModelDanychContainer.KursyWalutyDokumentu kw ON kw.Id = d.Dokument_KursWalutyDokumentu_Id
WHERE d.PodmiotId = @kh AND d.KlasaDokumentu = 'DokumentWZ' AND ISNULL(d.DokumentMagazynowy_PowstalZHandlowego, 0) = 0 AND d.SkutekMagazynowy = 3 AND st.Uniewazniony = 0
  AND NOT EXISTS (SELECT 1 FROM ModelDanychContainer.DokumentDokument dr JOIN ModelDanychContainer.Dokumenty h ON h.Id = dr.DokumentyRealizujace_Id
                  JOIN ModelDanychContainer.StatusyDokumentow hs ON hs.Id = h.StatusDokumentuId
                  WHERE dr.DokumentyRealizowane_Id = d.Id AND h.KlasaDokumentu = 'DokumentDS' AND hs.Uniewazniony = 0)
ORDER BY 3 DESC");
		// Only orders have a completion date; one earlier than ctx.Dzis is flagged PO TERMINIE,
		// while WZ rows (NULL date) read "do zafakturowania".
		foreach (System.Data.DataRow r in dt.Rows)
			karta.Dodaj("7. W toku (zamówienia, wydania bez faktury)", $"{r["co"]} {r["numer"]}", r["termin"] is DateTime ? $"termin realizacji {((DateTime)r["termin"]).ToString("d", System.Globalization.CultureInfo.CurrentCulture)}" + ((DateTime)r["termin"] < karta.Ctx.Dzis ? " — PO TERMINIE" : "") : "do zafakturowania",
				Convert.ToDecimal(r["netto"]), data: (DateTime)r["data"]);
		// A placeholder row keeps the section visible when nothing is pending.
		if (dt.Rows.Count == 0)
			karta.Dodaj("7. W toku (zamówienia, wydania bez faktury)", "brak", "");
	}

	/// <summary>Etykieta RFM i rytmu zakupow zadanego klienta, liczona dla okresu karty.</summary>
	private static string EtykietyKlienta(Karta karta, int khId)
	{
		var par = karta.Par;
		// A fresh parameter set copies only the period settings and turns comparison off, so the
		// customer's own filters are not passed to the segment reports.
		var segmenty = new ParametryRaportu { Preset = par.Preset, OkresOd = par.OkresOd, OkresDo = par.OkresDo, TypDaty = par.TypDaty, Porownanie = EPorownanie.Brak };
		var id = khId.ToString(System.Globalization.CultureInfo.InvariantCulture);
		// The whole RFM report is run and this customer's row is found by comparing kontrahent_k
		// as an invariant-culture string.
		var rfm = DefinicjeKontrahenci.Rfm(karta.Ctx, segmenty, karta.Ct).Tabela.Rows.Cast<System.Data.DataRow>().FirstOrDefault(r => Convert.ToString(r["kontrahent_k"], System.Globalization.CultureInfo.InvariantCulture) == id);
		// The filter is set to "0" only before the churn call; the RFM call above ran without it.
		segmenty.Filtr("tylko_zagrozeni").Tekst = "0";
		// The churn row is matched by casting kontrahent_k to int.
		var churn = DefinicjeKontrahenci.Churn(karta.Ctx, segmenty, karta.Ct).Tabela.Rows.Cast<System.Data.DataRow>().FirstOrDefault(r => (int)r["kontrahent_k"] == khId);
		// A missing row becomes explanatory text instead of an empty cell.
		var rfmTx = rfm is null ? "— (poza oknem RFM — brak zakupów w okresie)" : $"{rfm["etykieta"]} (RFM: {rfm["segment"]})";
		// The lateness factor is printed with one decimal and a "×" suffix, e.g. 1.5 gives "1,5×".
		var churnTx = churn is null ? "— (za mało dni zakupowych, żeby policzyć rytm)" : $"{churn["etykieta"]} (rytm {churn["rytm"]} dni, spóźnienie {Convert.ToDecimal(churn["spoznienie"]).ToString("0.0", System.Globalization.CultureInfo.CurrentCulture)}×)";
		return $"RFM: {rfmTx} · rytm zakupów: {churnTx}";
	}

	/// <summary>
	/// Turns null, DBNull, empty or whitespace-only values into the default and trims everything
	/// else; values are formatted with the current culture, so a payment term of 14 becomes "14".
	/// </summary>
	private static string Tx(object? o, string domyslnie = "") => (o is null or DBNull ? "" : ((Convert.ToString(o, System.Globalization.CultureInfo.CurrentCulture)) ?? "").Trim()) is { Length: > 0 } s ? s : domyslnie;

	/// <summary>
	/// Per-run state passed to every section builder; one instance serves a single Wykonaj call.
	/// </summary>
	private sealed class Karta
	{
		public KontekstRaportu Ctx = null!;
		public ParametryRaportu Par = null!;
		public CancellationToken Ct;
		public Dictionary<string, object> Prm = null!;
		public System.Data.DataTable T = null!;

		/// <summary>
		/// Missing amounts and dates are stored as DBNull, so those cells stay empty instead of
		/// showing zero; a null text value is stored as an empty string.
		/// </summary>
		public void Dodaj(string sekcja, string pozycja, string wartosc, decimal? kwota = null, decimal? kwota2 = null, DateTime? data = null)
		{
			var r = T.NewRow();
			r["sekcja"] = sekcja;
			r["pozycja"] = pozycja;
			r["wartosc"] = wartosc ?? "";
			r["kwota"] = kwota is null ? DBNull.Value : kwota.Value;
			r["kwota2"] = kwota2 is null ? DBNull.Value : kwota2.Value;
			r["data"] = data is null ? DBNull.Value : data.Value;
			T.Rows.Add(r);
		}

		/// <summary>
		/// Every section query goes through this method with the same parameter dictionary and
		/// cancellation token, so extra entries in Prm are passed to all queries.
		/// </summary>
		public System.Data.DataTable Sql(string sql) => Ctx.Wykonaj(sql, Prm, Ct);
	}
}
