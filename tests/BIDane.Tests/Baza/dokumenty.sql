-- Obszar „dokumenty” (ładowany po firma.sql): realizacja zamówień, WZ i PZ bez faktury, zakup w lipcu 2024.
--   FS 4/2024 (02.07, ALFA, wystawił Piotr Wiśniewski) realizuje ZK 1/2024: laptop 2 x 2800 = 5600 (koszt 3600),
--     mysz 5 x 30 = 150 poniżej kosztu 200 -> netto 5750, koszt 3800, marża 1950; ZK 1/2024 zostaje 1 laptop x 2900 = 2900.
--   ZK 2/2024 (01.07, BETA, termin 15.07): mysz 10 x 80 + kabel 20 x 25 = 1300, bez realizacji.
--   ZK 3/2024 (05.07, ALFA): montaż 250, anulowane.
--   ZD 2/2024 (01.07, DOSTAWCA-TECH, termin 08.07): mysz 20 x 40 = 800.
--   FZ 3/2024 (wystawiona 08.07, wprowadzona 09.07) realizuje ZD 1/2024 i ZD 2/2024 oraz PZ 3/2024:
--     laptop 5 x 1850 = 9250 (w ZD po 1800: +50/szt., +250), mysz 20 x 42 = 840 (w ZD po 40: +2/szt., +40) -> 10090.
--   PZ 4/2024 (10.06, Hurtownia Kabel, Magazyn Kraków) bez faktury: kabel 50 x 10 = 500 + mysz 10 x 40 = 400 -> 900.
--   WZ 2/2024 (15.06, BETA, Magazyn główny) bez faktury: laptop 1 x 3000 (koszt 1800) + mysz 5 x 80 (koszt 200) -> 3400, koszt 2000.
-- Partie (cena): 1 laptop 1800, 2 mysz 40, 3 kabel 10 (firma.sql); 4 laptop 1850, 5 mysz 42 (PZ 3/2024), 6 kabel 10, 7 mysz 40 (PZ 4/2024).
-- Wartość magazynu na koniec miesiąca:
--   31.05: laptop 10-2-1 = 7 x 1800 + mysz 51-5 = 46 x 40 + kabel 100-3-1 = 96 x 10 = 12600 + 1840 + 960 = 15400
--   30.06: + WZ 2/2024 (-1 laptop, -5 myszy), + PZ 4/2024: 10800 + 1640 + 960 + 500 + 400 = 14300
--   31.07: + FS 4/2024 (-2 laptopy, -5 myszy), + PZ 3/2024: 7200 + 1440 + 960 + 9250 + 840 + 500 + 400 = 20590
set search_path = modeldanychcontainer;

insert into dokumenty (id, symbol, klasadokumentu, statusdokumentuid, konfiguracjaid, podmiotid, wystawilaosobaid, odebralaosobaid, magazynid,
                       miejscewprowadzeniaid, kategoriadokumentuid, formaplatnosciid, poziomcenid, dokument_waluta_id, dokument_kurswalutydokumentu_id,
                       numerwewnetrzny_pelnasygnatura, datawprowadzenia, datawydaniawystawienia, terminrealizacji, sposobkorygowania, skutekmagazynowy,
                       dokumentmagazynowy_powstalzhandlowego, wartosc_nettoporabacie, wartosc_bruttoporabacie, wartosc_vatporabacie) values
 (101, 'FS', 'DokumentDS', 1, 'e0000000-0000-0000-0000-000000000001', 1, 2, null, 1, 1, 2, 2, 2, 'a0000000-0000-0000-0000-000000000001', null, 'FS 4/2024', '2024-07-02', '2024-07-02', null, null, 3, null, 5750, 7072.50, 1322.50),
 (102, 'ZK', 'DokumentZK', 1, 'e0000000-0000-0000-0000-000000000007', 2, 2, null, 2, 2, 1, 1, 1, 'a0000000-0000-0000-0000-000000000001', null, 'ZK 2/2024', '2024-07-01', '2024-07-01', '2024-07-15', null, 0, null, 1300, 1599, 299),
 (103, 'ZK', 'DokumentZK', 3, 'e0000000-0000-0000-0000-000000000007', 1, 1, null, 1, 1, 2, 2, 2, 'a0000000-0000-0000-0000-000000000001', null, 'ZK 3/2024', '2024-07-05', '2024-07-05', '2024-07-20', null, 0, null, 250, 307.50, 57.50),
 (104, 'FZ', 'DokumentDZ', 1, 'e0000000-0000-0000-0000-000000000004', 4, null, 1, 1, 1, 2, 2, null, 'a0000000-0000-0000-0000-000000000001', null, 'FZ 3/2024', '2024-07-09', '2024-07-08', null, null, 3, null, 10090, 12410.70, 2320.70),
 (105, 'PZ', 'DokumentPZ', 1, 'e0000000-0000-0000-0000-000000000005', 4, null, 1, 1, 1, null, null, null, 'a0000000-0000-0000-0000-000000000001', null, 'PZ 3/2024', '2024-07-09', '2024-07-09', null, null, 3, 0, 10090, 12410.70, 2320.70),
 (106, 'ZD', 'DokumentZD', 1, 'e0000000-0000-0000-0000-000000000008', 4, null, 1, 1, 1, null, 2, null, 'a0000000-0000-0000-0000-000000000001', null, 'ZD 2/2024', '2024-07-01', '2024-07-01', '2024-07-08', null, 1, null, 800, 984, 184),
 (107, 'PZ', 'DokumentPZ', 1, 'e0000000-0000-0000-0000-000000000005', 5, null, 2, 2, 2, 2, null, null, 'a0000000-0000-0000-0000-000000000001', null, 'PZ 4/2024', '2024-06-10', '2024-06-10', null, null, 3, 0, 900, 1107, 207),
 (108, 'WZ', 'DokumentWZ', 1, 'e0000000-0000-0000-0000-000000000006', 2, 2, null, 1, 1, 2, null, null, 'a0000000-0000-0000-0000-000000000001', null, 'WZ 2/2024', '2024-06-15', '2024-06-15', null, null, 3, 0, 3400, 4182, 782);
insert into dokumentdokument (dokumentyrealizowane_id, dokumentyrealizujace_id) values (10, 101), (11, 104), (106, 104), (105, 104);

insert into kosztyzakupu (id, przyjeciedlaktoregokorekta_id, lp, wartosc, kurs, ilosc) values (4, null, 1, 9250, 1, 5), (5, null, 1, 840, 1, 20), (6, null, 1, 500, 1, 50), (7, null, 1, 400, 1, 10);
insert into przyjecia (id, kosztpierwotny_id) values (4, 4), (5, 5), (6, 6), (7, 7);
insert into partie (id, przyjecie_id, numer, komentarz, termin) values (4, 4, 'P/2024/4', null, null), (5, 5, 'P/2024/5', null, null), (6, 6, 'P/2024/6', null, null), (7, 7, 'P/2024/7', null, null);

insert into pozycjedokumentu (id, dokument_id, lp, asortymentaktualnyid, asortymentwybranyid, rodzajasortymentuid, stawkavatid, przyjecie_id, jednostkamiaryid,
                              ilosc, iloscwjednostcebazowej, cena_nettoporabacie, cena_rabatprocent, wartosc_nettoporabacie, wartosc_bruttoporabacie,
                              wartosc_vatporabacie, wartosc_nettoprzedrabatem, kosztdlamarzy, kosztewidencyjny, kosztmagazynowy) values
 (1011, 101, 1, 1, 1, 1, 'b0000000-0000-0000-0000-000000000023', null, 1, 2, 2, 2800, 0, 5600, 6888, 1288, 5600, 3600, 3600, 3600),
 (1012, 101, 2, 2, 2, 1, 'b0000000-0000-0000-0000-000000000023', null, 1, 5, 5, 30, 0, 150, 184.50, 34.50, 150, 200, 200, 200),
 (1021, 102, 1, 2, 2, 1, 'b0000000-0000-0000-0000-000000000023', null, 1, 10, 10, 80, 0, 800, 984, 184, 800, 0, null, 0),
 (1022, 102, 2, 3, 3, 1, 'b0000000-0000-0000-0000-000000000023', null, 1, 20, 20, 25, 0, 500, 615, 115, 500, 0, null, 0),
 (1031, 103, 1, 4, 4, 2, 'b0000000-0000-0000-0000-000000000023', null, 3, 1, 1, 250, 0, 250, 307.50, 57.50, 250, 0, null, 0),
 (1041, 104, 1, 1, 1, 1, 'b0000000-0000-0000-0000-000000000023', null, 1, 5, 5, 1850, 0, 9250, 11377.50, 2127.50, 9250, 0, null, 9250),
 (1042, 104, 2, 2, 2, 1, 'b0000000-0000-0000-0000-000000000023', null, 1, 20, 20, 42, 0, 840, 1033.20, 193.20, 840, 0, null, 840),
 (1051, 105, 1, 1, 1, 1, 'b0000000-0000-0000-0000-000000000023', 4, 1, 5, 5, 1850, 0, 9250, 11377.50, 2127.50, 9250, 0, null, 9250),
 (1052, 105, 2, 2, 2, 1, 'b0000000-0000-0000-0000-000000000023', 5, 1, 20, 20, 42, 0, 840, 1033.20, 193.20, 840, 0, null, 840),
 (1061, 106, 1, 2, 2, 1, 'b0000000-0000-0000-0000-000000000023', null, 1, 20, 20, 40, 0, 800, 984, 184, 800, 0, null, 0),
 (1071, 107, 1, 3, 3, 1, 'b0000000-0000-0000-0000-000000000023', 6, 1, 50, 50, 10, 0, 500, 615, 115, 500, 0, null, 500),
 (1072, 107, 2, 2, 2, 1, 'b0000000-0000-0000-0000-000000000023', 7, 1, 10, 10, 40, 0, 400, 492, 92, 400, 0, null, 400),
 (1081, 108, 1, 1, 1, 1, 'b0000000-0000-0000-0000-000000000023', null, 1, 1, 1, 3000, 0, 3000, 3690, 690, 3000, 0, null, 1800),
 (1082, 108, 2, 2, 2, 1, 'b0000000-0000-0000-0000-000000000023', null, 1, 5, 5, 80, 0, 400, 492, 92, 400, 0, null, 200);

insert into przychody (id, partia_id, magazyn_id, asortyment_id, ilosc, data, zwrot_id, pozycjadokumentu_id) values
 (5, 4, 1, 1, 5, '2024-07-09', null, 1051), (6, 5, 1, 2, 20, '2024-07-09', null, 1052),
 (7, 6, 2, 3, 50, '2024-06-10', null, 1071), (8, 7, 2, 2, 10, '2024-06-10', null, 1072);
insert into rozchody (przychodzrodlowy_id, wydanie_id, asortyment_id, ilosc) values (1, 1081, 1, 1), (2, 1082, 2, 5), (1, 1011, 1, 2), (2, 1012, 2, 5);
