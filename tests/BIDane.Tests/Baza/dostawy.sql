-- Dostawy (partie) i zwroty w 2025 r. — dane obszaru „dostawy”, ładowane po firma.sql (jej dane są w 2024 r., więc okres
-- 2025 widzi tylko te wiersze, a 2024 jest okresem porównawczym). Ceny netto, VAT 23%.
-- Partie (kod dostawy = numer partii, cena partii = koszt zakupu (+ koszty dodatkowe) / ilość):
--   11 D/2025/1  laptop 10 szt. × 1900, FZ 1/2025 + PZ 1/2025 od DOSTAWCA-TECH (dostawca podstawowy, cena deklarowana 1800), 10.01
--   12 D/2025/2  laptop  4 szt. × 1750 + transport 100 = 1775/szt., PZ 2/2025 od Vento SA (inny dostawca, bez faktury), 03.02
--   13 (bez kodu) słuchawki 20 szt. × 50 z tej samej PZ 2/2025 (asortyment bez dostawcy podstawowego), 03.02
--   14 D/2025/3  kabel 30 szt. × 8, PW 1/2025 (produkcja, bez dostawcy), Magazyn Kraków, 10.02
-- Ruchy partii 11: FS 1/2025 ALFA 3 szt. × 2500 (03.03) · WZ 1/2025 BETA 2 szt. bez faktury (07.04) · MMW/MMP 1/2025 2 szt. do Krakowa (15.04)
--   · PA 1/2025 Kowalski 1 szt. × 2600 z Krakowa (06.05) · RW 1/2025 1 szt. (20.05) · WZ 2/2025 (30.05) do FS 2/2025 BETA 4 szt. × 2400
--   (10.06): FIFO 2 szt. z partii 11 i 2 szt. z partii 12 · KFS 1/2025 zwrot 1 szt. z FS 1/2025 (20.06, 109 dni po FS, „Zwrot towaru”).
--   Przyjęto 10, sprzedano 3 + 1 + 2 = 6, zwroty 1, rozchód = 6 − 1 = 5; na stanie 10 − 6 + 1 − 2 (WZ) − 1 (RW) = 2 (1 w Krakowie).
--   Rozchód 01.03–31.05 (sprzedaż wg daty faktury, zwrot wg daty sprzedaży), wszystkie wydania bez odejmowania zwrotów:
--   sprzedano FS 1 3 + PA 1 1 = 4 (FS 2 z 10.06 poza oknem), zwroty 1, WZ 2, RW 1 → rozchód 4 + 2 + 1 = 7.
-- Partia 13: PA 2/2025 bez klienta 6 szt. × 80 (20.06), ZW 1/2025 zwrot 2 szt. bez dokumentu sprzedaży i przyczyny (01.07):
--   sprzedano 6, zwroty 2, rozchód 4, na stanie 16.
-- Sprzedaż 2025 (faktury, paragony): 7500 + 2600 + 9600 + 480 = 20180; zwroty 2500 + 160 = 2660 (13,1814%).
set search_path = modeldanychcontainer;

insert into konfiguracje (id, nazwa) values
 ('e0000000-0000-0000-0000-00000000000a', 'Przyjęcie wewnętrzne'), ('e0000000-0000-0000-0000-00000000000b', 'Przesunięcie międzymagazynowe wydanie'),
 ('e0000000-0000-0000-0000-00000000000c', 'Przesunięcie międzymagazynowe przyjęcie'), ('e0000000-0000-0000-0000-00000000000d', 'Zwrot do paragonu');
insert into asortymenty (id, symbol, nazwa, grupa_id, stawkavatsprzedaz_id, cenaewidencyjna, isinrecyclebin, rodzajasortymentu_id, jednostkamiary_id) values
 (5, 'SLU-01', 'Słuchawki przewodowe', 2, 'b0000000-0000-0000-0000-000000000023', 50, 0, 1, 1);
insert into asortymentyhistoria (id, symbol, nazwa) values (5, 'SLU-01', 'Słuchawki przewodowe');

insert into dokumenty (id, symbol, klasadokumentu, statusdokumentuid, konfiguracjaid, podmiotid, wystawilaosobaid, odebralaosobaid, magazynid,
                       dokumentmmw_magazyndocelowyid, miejscewprowadzeniaid, kategoriadokumentuid, formaplatnosciid, dokument_waluta_id,
                       numerwewnetrzny_pelnasygnatura, datawprowadzenia, datawydaniawystawienia, sposobkorygowania, dokumentkorygowanyid,
                       skutekmagazynowy, dokumentmagazynowy_powstalzhandlowego, transakcjahandlowaid,
                       wartosc_nettoporabacie, wartosc_bruttoporabacie, wartosc_vatporabacie) values
 (201, 'FZ', 'DokumentDZ', 1, 'e0000000-0000-0000-0000-000000000004', 4, null, 1, 1, null, 1, 2, 2, 'a0000000-0000-0000-0000-000000000001', 'FZ 1/2025', '2025-01-10', '2025-01-10', null, null, 3, null, 'd0000000-0000-0000-0000-000000000001', 19000, 23370, 4370),
 (202, 'PZ', 'DokumentPZ', 1, 'e0000000-0000-0000-0000-000000000005', 4, null, 1, 1, null, 1, null, null, 'a0000000-0000-0000-0000-000000000001', 'PZ 1/2025', '2025-01-10', '2025-01-10', null, null, 3, 0, 'd0000000-0000-0000-0000-000000000001', 19000, 23370, 4370),
 (203, 'PZ', 'DokumentPZ', 1, 'e0000000-0000-0000-0000-000000000005', 6, null, 1, 1, null, 1, null, null, 'a0000000-0000-0000-0000-000000000001', 'PZ 2/2025', '2025-02-03', '2025-02-03', null, null, 3, 0, 'd0000000-0000-0000-0000-000000000001', 8000, 9840, 1840),
 (204, 'PW', 'DokumentPW', 1, 'e0000000-0000-0000-0000-00000000000a', null, null, 2, 2, null, 2, null, null, 'a0000000-0000-0000-0000-000000000001', 'PW 1/2025', '2025-02-10', '2025-02-10', null, null, 3, 0, null, 240, 295.20, 55.20),
 (205, 'FS', 'DokumentDS', 1, 'e0000000-0000-0000-0000-000000000001', 1, 1, null, 1, null, 1, 2, 2, 'a0000000-0000-0000-0000-000000000001', 'FS 1/2025', '2025-03-03', '2025-03-03', null, null, 3, null, 'd0000000-0000-0000-0000-000000000001', 7500, 9225, 1725),
 (206, 'KFS', 'DokumentKDS', 1, 'e0000000-0000-0000-0000-000000000003', 1, 1, null, 1, null, 1, 2, 2, 'a0000000-0000-0000-0000-000000000001', 'KFS 1/2025', '2025-06-20', '2025-06-20', 1, 205, 3, null, 'd0000000-0000-0000-0000-000000000001', -2500, -3075, -575),
 (207, 'WZ', 'DokumentWZ', 1, 'e0000000-0000-0000-0000-000000000006', 2, null, 1, 1, null, 1, null, null, 'a0000000-0000-0000-0000-000000000001', 'WZ 1/2025', '2025-04-07', '2025-04-07', null, null, 3, 0, null, 3800, 4674, 874),
 (208, 'MMW', 'DokumentMMW', 1, 'e0000000-0000-0000-0000-00000000000b', null, null, 1, 1, 2, 1, null, null, 'a0000000-0000-0000-0000-000000000001', 'MMW 1/2025', '2025-04-15', '2025-04-15', null, null, 3, 0, null, 3800, 4674, 874),
 (209, 'MMP', 'DokumentMMP', 1, 'e0000000-0000-0000-0000-00000000000c', null, null, 2, 2, null, 2, null, null, 'a0000000-0000-0000-0000-000000000001', 'MMP 1/2025', '2025-04-15', '2025-04-15', null, null, 3, 0, null, 3800, 4674, 874),
 (210, 'PA', 'DokumentDS', 1, 'e0000000-0000-0000-0000-000000000002', 3, 2, null, 2, null, 2, 1, 1, 'a0000000-0000-0000-0000-000000000001', 'PA 1/2025', '2025-05-06', '2025-05-06', null, null, 3, null, 'd0000000-0000-0000-0000-000000000001', 2600, 3198, 598),
 (211, 'RW', 'DokumentRW', 1, 'e0000000-0000-0000-0000-000000000009', null, null, 1, 1, null, 1, null, null, 'a0000000-0000-0000-0000-000000000001', 'RW 1/2025', '2025-05-20', '2025-05-20', null, null, 3, 0, null, 1900, 2337, 437),
 (212, 'FS', 'DokumentDS', 1, 'e0000000-0000-0000-0000-000000000001', 2, 1, null, 1, null, 1, 2, 2, 'a0000000-0000-0000-0000-000000000001', 'FS 2/2025', '2025-06-10', '2025-06-10', null, null, 3, null, 'd0000000-0000-0000-0000-000000000001', 9600, 11808, 2208),
 (213, 'PA', 'DokumentDS', 1, 'e0000000-0000-0000-0000-000000000002', null, 2, null, 1, null, 1, 1, 1, 'a0000000-0000-0000-0000-000000000001', 'PA 2/2025', '2025-06-20', '2025-06-20', null, null, 3, null, 'd0000000-0000-0000-0000-000000000001', 480, 590.40, 110.40),
 (214, 'ZW', 'DokumentKDS', 1, 'e0000000-0000-0000-0000-00000000000d', null, 2, null, 1, null, 1, 1, 1, 'a0000000-0000-0000-0000-000000000001', 'ZW 1/2025', '2025-07-01', '2025-07-01', 2, null, 3, null, 'd0000000-0000-0000-0000-000000000001', -160, -196.80, -36.80),
 (215, 'WZ', 'DokumentWZ', 1, 'e0000000-0000-0000-0000-000000000006', 2, null, 1, 1, null, 1, null, null, 'a0000000-0000-0000-0000-000000000001', 'WZ 2/2025', '2025-05-30', '2025-05-30', null, null, 3, 1, null, 7350, 9040.50, 1690.50);
insert into dokumentdokument (dokumentyrealizowane_id, dokumentyrealizujace_id) values (202, 201), (212, 215);

insert into kosztyzakupu (id, przyjeciedlaktoregokorekta_id, lp, wartosc, kurs, ilosc) values
 (11, null, 1, 19000, 1, 10), (12, null, 1, 7000, 1, 4), (13, null, 1, 1000, 1, 20), (14, null, 1, 240, 1, 30);
insert into przyjecia (id, kosztpierwotny_id) values (11, 11), (12, 12), (13, 13), (14, 14);
insert into kosztydodatkowe (przyjecie_id, wartosc, kurs) values (12, 100, 1);
insert into partie (id, przyjecie_id, numer, komentarz, termin) values
 (11, 11, 'D/2025/1', 'laptopy od dostawcy podstawowego', null), (12, 12, 'D/2025/2', null, null), (13, 13, null, null, null), (14, 14, 'D/2025/3', null, null);

insert into pozycjedokumentu (id, dokument_id, lp, asortymentaktualnyid, asortymentwybranyid, rodzajasortymentuid, stawkavatid, przyjecie_id, jednostkamiaryid,
                              ilosc, iloscwjednostcebazowej, cena_nettoporabacie, cena_rabatprocent, wartosc_nettoporabacie, wartosc_bruttoporabacie,
                              wartosc_vatporabacie, wartosc_nettoprzedrabatem, kosztdlamarzy, kosztewidencyjny, kosztmagazynowy) values
 (2011, 201, 1, 1, 1, 1, 'b0000000-0000-0000-0000-000000000023', null, 1, 10, 10, 1900, 0, 19000, 23370, 4370, 19000, 0, null, 19000),
 (2021, 202, 1, 1, 1, 1, 'b0000000-0000-0000-0000-000000000023', 11, 1, 10, 10, 1900, 0, 19000, 23370, 4370, 19000, 0, null, 19000),
 (2031, 203, 1, 1, 1, 1, 'b0000000-0000-0000-0000-000000000023', 12, 1, 4, 4, 1750, 0, 7000, 8610, 1610, 7000, 0, null, 7100),
 (2032, 203, 2, 5, 5, 1, 'b0000000-0000-0000-0000-000000000023', 13, 1, 20, 20, 50, 0, 1000, 1230, 230, 1000, 0, null, 1000),
 (2041, 204, 1, 3, 3, 1, 'b0000000-0000-0000-0000-000000000023', 14, 1, 30, 30, 8, 0, 240, 295.20, 55.20, 240, 0, null, 240),
 (2051, 205, 1, 1, 1, 1, 'b0000000-0000-0000-0000-000000000023', null, 1, 3, 3, 2500, 0, 7500, 9225, 1725, 7500, 5700, 5700, 5700),
 (2061, 206, 1, 1, 1, 1, 'b0000000-0000-0000-0000-000000000023', null, 1, 2, 2, 2500, 0, 5000, 6150, 1150, 5000, 3800, 3800, 3800),
 (2071, 207, 1, 1, 1, 1, 'b0000000-0000-0000-0000-000000000023', null, 1, 2, 2, 1900, 0, 3800, 4674, 874, 3800, 0, null, 3800),
 (2081, 208, 1, 1, 1, 1, 'b0000000-0000-0000-0000-000000000023', null, 1, 2, 2, 1900, 0, 3800, 4674, 874, 3800, 0, null, 3800),
 (2091, 209, 1, 1, 1, 1, 'b0000000-0000-0000-0000-000000000023', null, 1, 2, 2, 1900, 0, 3800, 4674, 874, 3800, 0, null, 3800),
 (2101, 210, 1, 1, 1, 1, 'b0000000-0000-0000-0000-000000000023', null, 1, 1, 1, 2600, 0, 2600, 3198, 598, 2600, 1900, 1900, 1900),
 (2111, 211, 1, 1, 1, 1, 'b0000000-0000-0000-0000-000000000023', null, 1, 1, 1, 1900, 0, 1900, 2337, 437, 1900, 0, null, 1900),
 (2121, 212, 1, 1, 1, 1, 'b0000000-0000-0000-0000-000000000023', null, 1, 4, 4, 2400, 0, 9600, 11808, 2208, 9600, 7350, 7350, 7350),
 (2131, 213, 1, 5, 5, 1, 'b0000000-0000-0000-0000-000000000023', null, 1, 6, 6, 80, 0, 480, 590.40, 110.40, 480, 300, 300, 300),
 (2141, 214, 1, 5, 5, 1, 'b0000000-0000-0000-0000-000000000023', null, 1, 0, 0, 80, 0, 0, 0, 0, 0, 0, 0, 0),
 (2151, 215, 1, 1, 1, 1, 'b0000000-0000-0000-0000-000000000023', null, 1, 4, 4, 1837.50, 0, 7350, 9040.50, 1690.50, 7350, 0, null, 7350);
-- KFS 1/2025: zwrot 1 laptopa z FS 1/2025; ZW 1/2025: zwrot 2 słuchawek bez dokumentu sprzedaży.
insert into pozycjedokumentu_pozycjakorekty (id, iloscroznica, iloscroznicawjednostcebazowej, wartoscroznica_nettoporabacie, wartoscroznica_bruttoporabacie,
                                             wartoscroznica_vatporabacie, wartoscroznica_nettoprzedrabatem, kosztdlamarzyroznica,
                                             kosztmagazynowyroznicailosciowa, kosztmagazynowyroznicawartosciowa, przyczynakorekty_id) values
 (2061, -1, -1, -2500, -3075, -575, -2500, -1900, -1900, 0, 1),
 (2141, -2, -2, -160, -196.80, -36.80, -160, -100, -100, 0, null);

-- Ruchy partii: przychody z PZ/PW, zwrotów i MM do Krakowa; rozchody FIFO.
insert into przychody (id, partia_id, magazyn_id, asortyment_id, ilosc, data, zwrot_id, pozycjadokumentu_id) values
 (11, 11, 1, 1, 10, '2025-01-10', null, 2021), (12, 12, 1, 1, 4, '2025-02-03', null, 2031), (13, 13, 1, 5, 20, '2025-02-03', null, 2032),
 (14, 14, 2, 3, 30, '2025-02-10', null, 2041), (15, 11, 1, 1, 1, '2025-06-20', 2061, null), (16, 11, 2, 1, 2, '2025-04-15', null, 2091),
 (17, 13, 1, 5, 2, '2025-07-01', 2141, null);
insert into rozchody (przychodzrodlowy_id, wydanie_id, asortyment_id, ilosc) values
 (11, 2051, 1, 3), (11, 2071, 1, 2), (11, 2081, 1, 2), (16, 2101, 1, 1), (11, 2111, 1, 1), (11, 2151, 1, 2), (12, 2151, 1, 2), (13, 2131, 5, 6);
