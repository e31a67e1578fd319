-- Pulpit i drążenie (ładowane po firma.sql): „dziś” testów = środa 10.07.2024; ten tydzień 08–10.07, poprzedni 01–03.07.
-- Nowy towar MON-01 (monitor, cena ewid. 1000, 36 dni dostawy; minimum 1 szt. w Magazynie Kraków):
--   PZ 3/2024 (20.04, bez faktury) 2 szt. x 1000 do Krakowa, partia P/2024/4; obie sprzedane FS 6/2024 -> stan 0 < minimum,
--   do zamówienia: 2 szt. / 365 dni x (36 + bufor 7 + pokrycie 30) = 0,4 szt. x 1000 = 400.
-- Sprzedaż (netto = ilość x cena; koszt):
--   FS 4/2024  06.03 ALFA      montaż 1 x 250 = 250          FS 5/2024 01.04 BETA montaż 1 x 250 = 250
--   FS 6/2024  02.05 BETA      monitor 2 x 1500 = 3000, koszt 2000 (Kraków)
--   FS 7/2024  02.07 Kowalski  mysz 5 x 80 = 400, koszt 200 (wtorek poprzedniego tygodnia)
--   PA 2/2024  09.07 bez kontrahenta  kabel 2 x 25 = 50, koszt 20 (Kraków; wczoraj)
--   FS 8/2024  10.07 Kowalski  laptop 1 x 3000 = 3000, koszt 1800 (dziś); należność 3690 z terminem 24.07
--   FS 1/2023  05.07.2023 ALFA montaż 4 x 250 = 1000 (rok wcześniej)
--   Rytm zakupów: ALFA 05.02, 20.02, 06.03 -> co 15 dni, 126 dni bez zakupu = utracony;
--                 BETA 01.03, 01.04, 02.05 -> co 31 dni, 69 dni bez zakupu (2,23) = zagrożony.
-- WZ 2/2024 28.06 BETA kabel 2 x 25 = 50 netto (Kraków) bez faktury: 12 dni.
-- ZK 2/2024 01.07 BETA 10 x mysz 80 = 800 (termin 31.07), ZK 3/2024 08.07 BETA 2 x laptop 2900 = 5800 (termin 20.07),
-- ZK 1/2023 04.07.2023 ALFA laptop 2800 (zamknięte).
-- Zobowiązanie FZ 2/2024 (Hurtownia Kabel) 1230 w dwóch ratach po 615: termin 05.07 (po terminie) i 15.07 (do 7 dni).
set search_path = modeldanychcontainer;

insert into asortymenty (id, symbol, nazwa, grupa_id, stawkavatsprzedaz_id, cenaewidencyjna, liczbadnidorealizacjidostawcy, isinrecyclebin, rodzajasortymentu_id, jednostkamiary_id) values
 (5, 'MON-01', 'Monitor 27', 1, 'b0000000-0000-0000-0000-000000000023', 1000, 36, 0, 1, 1);
insert into asortymentyhistoria (id, symbol, nazwa) values (5, 'MON-01', 'Monitor 27');
insert into normyzapasow (asortyment_id, magazyn_id, minimum, optimum) values (5, 2, 1, 2);

insert into dokumenty (id, symbol, klasadokumentu, statusdokumentuid, konfiguracjaid, podmiotid, wystawilaosobaid, odebralaosobaid, magazynid,
                       miejscewprowadzeniaid, kategoriadokumentuid, formaplatnosciid, poziomcenid, dokument_waluta_id, dokument_kurswalutydokumentu_id,
                       numerwewnetrzny_pelnasygnatura, datawprowadzenia, datawydaniawystawienia, terminrealizacji, sposobkorygowania, skutekmagazynowy,
                       dokumentmagazynowy_powstalzhandlowego, wartosc_nettoporabacie, wartosc_bruttoporabacie, wartosc_vatporabacie) values
 (101, 'PZ', 'DokumentPZ', 1, 'e0000000-0000-0000-0000-000000000005', 4, null, 2, 2, 2, null, null, null, 'a0000000-0000-0000-0000-000000000001', null, 'PZ 3/2024', '2024-04-20', '2024-04-20', null, null, 3, 0, 2000, 2460, 460),
 (102, 'FS', 'DokumentDS', 1, 'e0000000-0000-0000-0000-000000000001', 1, 1, null, 1, 1, 2, 2, 2, 'a0000000-0000-0000-0000-000000000001', null, 'FS 4/2024', '2024-03-06', '2024-03-06', null, null, 3, null, 250, 307.50, 57.50),
 (103, 'FS', 'DokumentDS', 1, 'e0000000-0000-0000-0000-000000000001', 2, 1, null, 1, 1, 2, 2, 2, 'a0000000-0000-0000-0000-000000000001', null, 'FS 5/2024', '2024-04-01', '2024-04-01', null, null, 3, null, 250, 307.50, 57.50),
 (104, 'FS', 'DokumentDS', 1, 'e0000000-0000-0000-0000-000000000001', 2, 1, null, 2, 2, 2, 2, 2, 'a0000000-0000-0000-0000-000000000001', null, 'FS 6/2024', '2024-05-02', '2024-05-02', null, null, 3, null, 3000, 3690, 690),
 (105, 'FS', 'DokumentDS', 1, 'e0000000-0000-0000-0000-000000000001', 3, 1, null, 1, 1, 1, 1, 1, 'a0000000-0000-0000-0000-000000000001', null, 'FS 7/2024', '2024-07-02', '2024-07-02', null, null, 3, null, 400, 492, 92),
 (106, 'PA', 'DokumentDS', 1, 'e0000000-0000-0000-0000-000000000002', null, 2, null, 2, 2, 1, 1, 1, 'a0000000-0000-0000-0000-000000000001', null, 'PA 2/2024', '2024-07-09', '2024-07-09', null, null, 3, null, 50, 61.50, 11.50),
 (107, 'FS', 'DokumentDS', 1, 'e0000000-0000-0000-0000-000000000001', 3, 1, null, 1, 1, 1, 2, 1, 'a0000000-0000-0000-0000-000000000001', null, 'FS 8/2024', '2024-07-10', '2024-07-10', null, null, 3, null, 3000, 3690, 690),
 (108, 'FS', 'DokumentDS', 1, 'e0000000-0000-0000-0000-000000000001', 1, 1, null, 1, 1, 2, 2, 2, 'a0000000-0000-0000-0000-000000000001', null, 'FS 1/2023', '2023-07-05', '2023-07-05', null, null, 3, null, 1000, 1230, 230),
 (109, 'WZ', 'DokumentWZ', 1, 'e0000000-0000-0000-0000-000000000006', 2, null, 2, 2, 2, null, null, null, 'a0000000-0000-0000-0000-000000000001', null, 'WZ 2/2024', '2024-06-28', '2024-06-28', null, null, 3, 0, 50, 61.50, 11.50),
 (110, 'ZK', 'DokumentZK', 1, 'e0000000-0000-0000-0000-000000000007', 2, 1, null, 1, 1, 2, 2, 2, 'a0000000-0000-0000-0000-000000000001', null, 'ZK 2/2024', '2024-07-01', '2024-07-01', '2024-07-31', null, 1, null, 800, 984, 184),
 (111, 'ZK', 'DokumentZK', 1, 'e0000000-0000-0000-0000-000000000007', 2, 1, null, 1, 1, 2, 2, 2, 'a0000000-0000-0000-0000-000000000001', null, 'ZK 3/2024', '2024-07-08', '2024-07-08', '2024-07-20', null, 1, null, 5800, 7134, 1334),
 (112, 'ZK', 'DokumentZK', 4, 'e0000000-0000-0000-0000-000000000007', 1, 1, null, 1, 1, 2, 2, 2, 'a0000000-0000-0000-0000-000000000001', null, 'ZK 1/2023', '2023-07-04', '2023-07-04', '2023-07-10', null, 1, null, 2800, 3444, 644);
update dokumenty set transakcjahandlowaid = 'd0000000-0000-0000-0000-000000000001' where id in (101, 102, 103, 104, 105, 106, 107, 108);

insert into kosztyzakupu (id, przyjeciedlaktoregokorekta_id, lp, wartosc, kurs, ilosc) values (4, null, 1, 2000, 1, 2);
insert into przyjecia (id, kosztpierwotny_id) values (4, 4);
insert into partie (id, przyjecie_id, numer, komentarz, termin) values (4, 4, 'P/2024/4', 'monitory', null);

insert into pozycjedokumentu (id, dokument_id, lp, asortymentaktualnyid, asortymentwybranyid, rodzajasortymentuid, stawkavatid, przyjecie_id, jednostkamiaryid,
                              ilosc, iloscwjednostcebazowej, cena_nettoporabacie, cena_rabatprocent, wartosc_nettoporabacie, wartosc_bruttoporabacie,
                              wartosc_vatporabacie, wartosc_nettoprzedrabatem, kosztdlamarzy, kosztewidencyjny, kosztmagazynowy) values
 (1011, 101, 1, 5, 5, 1, 'b0000000-0000-0000-0000-000000000023', 4, 1, 2, 2, 1000, 0, 2000, 2460, 460, 2000, 0, null, 2000),
 (1021, 102, 1, 4, 4, 2, 'b0000000-0000-0000-0000-000000000023', null, 3, 1, 1, 250, 0, 250, 307.50, 57.50, 250, 0, null, 0),
 (1031, 103, 1, 4, 4, 2, 'b0000000-0000-0000-0000-000000000023', null, 3, 1, 1, 250, 0, 250, 307.50, 57.50, 250, 0, null, 0),
 (1041, 104, 1, 5, 5, 1, 'b0000000-0000-0000-0000-000000000023', null, 1, 2, 2, 1500, 0, 3000, 3690, 690, 3000, 2000, 2000, 2000),
 (1051, 105, 1, 2, 2, 1, 'b0000000-0000-0000-0000-000000000023', null, 1, 5, 5, 80, 0, 400, 492, 92, 400, 200, 200, 200),
 (1061, 106, 1, 3, 3, 1, 'b0000000-0000-0000-0000-000000000023', null, 1, 2, 2, 25, 0, 50, 61.50, 11.50, 50, 20, 20, 20),
 (1071, 107, 1, 1, 1, 1, 'b0000000-0000-0000-0000-000000000023', null, 1, 1, 1, 3000, 0, 3000, 3690, 690, 3000, 1800, 1800, 1800),
 (1081, 108, 1, 4, 4, 2, 'b0000000-0000-0000-0000-000000000023', null, 3, 4, 4, 250, 0, 1000, 1230, 230, 1000, 0, null, 0),
 (1091, 109, 1, 3, 3, 1, 'b0000000-0000-0000-0000-000000000023', null, 1, 2, 2, 25, 0, 50, 61.50, 11.50, 50, 0, null, 20),
 (1101, 110, 1, 2, 2, 1, 'b0000000-0000-0000-0000-000000000023', null, 1, 10, 10, 80, 0, 800, 984, 184, 800, 0, null, 0),
 (1111, 111, 1, 1, 1, 1, 'b0000000-0000-0000-0000-000000000023', null, 1, 2, 2, 2900, 0, 5800, 7134, 1334, 5800, 0, null, 0),
 (1121, 112, 1, 1, 1, 1, 'b0000000-0000-0000-0000-000000000023', null, 1, 1, 1, 2800, 0, 2800, 3444, 644, 2800, 0, null, 0);

insert into przychody (id, partia_id, magazyn_id, asortyment_id, ilosc, data, zwrot_id, pozycjadokumentu_id) values (5, 4, 2, 5, 2, '2024-04-20', null, 1011);
insert into rozchody (przychodzrodlowy_id, wydanie_id, asortyment_id, ilosc) values (5, 1041, 5, 2), (2, 1051, 2, 5), (3, 1061, 3, 2), (1, 1071, 1, 1), (3, 1091, 3, 2);

insert into rozrachunki (id, typ, zrodlo, podmiot_id, dokument_id, podtyp_id, waluta_id, tabelakursowwalutpozycjaid, datadokumentuzrodlowego, dokumentzrodlowy) values
 (7, 1, 5, 3, 107, 1, 'a0000000-0000-0000-0000-000000000001', null, '2024-07-10', 'FS 8/2024'),
 (8, 2, 5, 5, 3, 1, 'a0000000-0000-0000-0000-000000000001', null, '2024-01-15', 'FZ 2/2024');
insert into pozycjeharmonogramowrozrachunkow (id, rozrachunek_id, liczbaporzadkowa, terminplatnosci, kwota, kwotanierozliczona) values
 (7, 7, 1, '2024-07-24', 3690, 3690), (8, 8, 1, '2024-07-05', 615, 615), (9, 8, 2, '2024-07-15', 615, 615);
