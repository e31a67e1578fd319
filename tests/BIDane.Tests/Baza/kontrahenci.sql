-- Kontrahenci: klienci o różnym rytmie zakupów i dostawcy w II półroczu 2024 (ładowane po firma.sql).
-- Dzień raportów: 2024-12-31, okres: 2024-07-01 – 2024-12-31 (poprzedni = I półrocze: sprzedaż firmy 9005 netto
-- / marża 3415 / 4 dok. / 3 klientów + FS 10/2024 GAMMY 500 / 300).
-- Klienci (wszystkie FS w PLN, jedna pozycja, bez korekt):
--   GAMMA (11, stały, co miesiąc): FS 10/2024 05-10 20 kabli × 25 = 500, koszt 200; potem 07-10 … 12-10 (6 FS)
--     po 10 myszy × 80 = 800 netto / 984 brutto, koszt 400 → okres 4800 / marża 2400; rytm: odstępy 31,31,30,31,30 →
--     mediana 31, 21 dni od zakupu → aktywny. FS 19/2024 (termin 11-24) zapłacona 11-29 (5 dni po terminie),
--     FS 20/2024 (termin 12-24) otwarta: należności 984, po terminie 984; limit 5000. Grupa Stali klienci, cechy VIP
--     i Eksport, branża IT, region Centrum (mazowieckie), opiekun Anna Nowak.
--   DELTA (12, utracony): 07-01, 07-15, 07-29, 08-12 po 1 laptopie 3000 − 25 % = 2250 netto, koszt 1800 → 9000 /
--     marża 1800 / rabat 3000 z 12000; rytm 14, 141 dni od zakupu → spóźnienie 10,07 → utracony; FS z 07-01
--     (termin 07-15) zapłacona 08-24 (40 dni po terminie). Hurtownie, Eksport, Handel, Południe (małopolskie), Marek Zieliński.
--   OMEGA (13, nowy): FS 21/2024 12-20 4 laptopy × 3000 = 12000, koszt 7200; firma bez NIP, bez e-maila, grupy i opiekuna,
--     Południe (śląskie).
--   Kowalski Jan (3, z firmy): PA 2/2024 11-05 4 kable × 25 = 100, koszt 40.
--   GAMMA Serwis (14): ten sam NIP co GAMMA, bez sprzedaży. STARY Handel (15): nieaktywny, FS 1/2022 2022-06-15
--     na 1000 netto / 1230 brutto niezapłacona, kod pocztowy 50001 bez województwa.
--   Okres razem: 25900 netto, marża 9060, 12 dokumentów, 4 klientów.
-- Dostawcy: Hurtownia Kabel FZ 3/2024 09-02 200 kabli × 10 = 2000 (2460 brutto, termin 09-16, niezapłacona)
--   i KFZ 1/2024 09-20 −10 kabli = −100; DOSTAWCA-TECH FZ 4/2024 10-05 5 laptopów × 1800 = 9000 (zapłacona).
set search_path = modeldanychcontainer;

insert into konfiguracje (id, nazwa) values ('e0000000-0000-0000-0000-00000000000a', 'Korekta faktury zakupu');
insert into podmioty (id, typ, podtyp, nazwaskrocona, nip, sygnatura_pelnasygnatura, telefon, aktywny, jednorazowy, limitkredytukupieckiego,
                      terminplatnoscisprzedaz, datapozyskania, podmiot_region_id, podmiot_zrodlopozyskania_id, podmiot_istotnoscklienta_id,
                      podmiot_poziomcen_id, podmiot_rabat_id) values
 (11, 2, 3, 'GAMMA', '1130000011', 'K/11', '22 111 11 11', 1, 0, 5000, 14, '2024-05-01', 1, 1, 1, 2, null),
 (12, 2, 3, 'DELTA', '6760000012', 'K/12', '12 222 22 22', 1, 0, 30000, 14, '2024-06-15', 2, 2, 2, 2, null),
 (13, 2, 3, 'OMEGA', null, 'K/13', null, 1, 0, null, null, '2024-12-01', 2, null, null, null, null),
 (14, 2, 3, 'GAMMA Serwis', '1130000011', 'K/14', null, 1, 0, null, null, null, 1, null, null, null, null),
 (15, 2, 3, 'STARY Handel', '8950000015', 'K/15', null, 0, 0, null, null, '2021-01-10', 2, null, null, null, null);
insert into firmy (firma_podmiot_id, nazwa) values
 (11, 'GAMMA Sp. z o.o.'), (12, 'DELTA S.A.'), (13, 'OMEGA Sp. z o.o.'), (14, 'GAMMA Serwis Sp. z o.o.'), (15, 'STARY Handel s.c.');
insert into opiekunowiepodmiotu (id, podmiotopiekunapodstawowego_id, uzytkownikid) values
 (11, 11, 'c0000000-0000-0000-0000-000000000001'), (12, 12, 'c0000000-0000-0000-0000-000000000002'),
 (13, 14, 'c0000000-0000-0000-0000-000000000001'), (14, 15, 'c0000000-0000-0000-0000-000000000002');
insert into adresy (id, panstwo_id) values (11, 1), (12, 1), (13, 1), (14, 1), (15, 1);
insert into adresy_adrespodmiotu (id, podmiotadresupodstawowego_id) values (11, 11), (12, 12), (13, 13), (14, 14), (15, 15);
insert into adresyszczegoly (adres_id, ulica, nrdomu, nrlokalu, kodpocztowy, miejscowosc, wojewodztwo_id) values
 (11, 'Marszałkowska', '10', null, '00-950', 'Warszawa', 1), (12, 'Floriańska', '3', null, '31-019', 'Kraków', 2),
 (13, 'Mariacka', '5', null, '40-014', 'Katowice', 3), (14, 'Marszałkowska', '12', null, '00-951', 'Warszawa', 1),
 (15, 'Świdnicka', '8', null, '50001', 'Wrocław', null);
insert into kontakty (id, podmiot_id, rodzaj_id, podstawowy, wartosc) values
 (11, 11, 3, 1, 'biuro@gamma.example'), (12, 12, 3, 1, 'zakupy@delta.example'), (13, 14, 3, 1, 'serwis@gamma.example'), (14, 15, 3, 1, 'biuro@stary.example');
insert into podmiotgrupa (podmioty_id, grupy_id) values (11, 1), (14, 1), (12, 2), (15, 2);
insert into cechapodmiot (podmioty_id, cechy_id) values (11, 1), (11, 2), (12, 2);
insert into branzapodmiot (podmioty_id, branze_id) values (11, 1), (12, 2);

insert into dokumenty (id, symbol, klasadokumentu, statusdokumentuid, konfiguracjaid, podmiotid, wystawilaosobaid, odebralaosobaid, magazynid,
                       miejscewprowadzeniaid, kategoriadokumentuid, formaplatnosciid, poziomcenid, dokument_waluta_id, dokument_kurswalutydokumentu_id,
                       numerwewnetrzny_pelnasygnatura, datawprowadzenia, datawydaniawystawienia, terminrealizacji, sposobkorygowania, skutekmagazynowy,
                       dokumentmagazynowy_powstalzhandlowego, wartosc_nettoporabacie, wartosc_bruttoporabacie, wartosc_vatporabacie)
select v.id, v.symbol, v.klasa, 1, v.konf::uuid, v.kh, case when v.klasa = 'DokumentDS' then 1 end, case when v.klasa = 'DokumentDZ' then 1 end,
       1, 1, 2, 2, 2, 'a0000000-0000-0000-0000-000000000001'::uuid, null, v.numer, v.data::timestamp, v.data::timestamp, null,
       case when v.numer like 'K%' then 1 end, 3, null, v.netto, v.brutto, v.brutto - v.netto
from (values
 (101, 'FS', 'DokumentDS', 'e0000000-0000-0000-0000-000000000001', 11, 'FS 10/2024', '2024-05-10', 500, 615),
 (102, 'FS', 'DokumentDS', 'e0000000-0000-0000-0000-000000000001', 12, 'FS 11/2024', '2024-07-01', 2250, 2767.50),
 (103, 'FS', 'DokumentDS', 'e0000000-0000-0000-0000-000000000001', 11, 'FS 12/2024', '2024-07-10', 800, 984),
 (104, 'FS', 'DokumentDS', 'e0000000-0000-0000-0000-000000000001', 12, 'FS 13/2024', '2024-07-15', 2250, 2767.50),
 (105, 'FS', 'DokumentDS', 'e0000000-0000-0000-0000-000000000001', 12, 'FS 14/2024', '2024-07-29', 2250, 2767.50),
 (106, 'FS', 'DokumentDS', 'e0000000-0000-0000-0000-000000000001', 11, 'FS 15/2024', '2024-08-10', 800, 984),
 (107, 'FS', 'DokumentDS', 'e0000000-0000-0000-0000-000000000001', 12, 'FS 16/2024', '2024-08-12', 2250, 2767.50),
 (108, 'FS', 'DokumentDS', 'e0000000-0000-0000-0000-000000000001', 11, 'FS 17/2024', '2024-09-10', 800, 984),
 (109, 'FS', 'DokumentDS', 'e0000000-0000-0000-0000-000000000001', 11, 'FS 18/2024', '2024-10-10', 800, 984),
 (110, 'PA', 'DokumentDS', 'e0000000-0000-0000-0000-000000000002', 3, 'PA 2/2024', '2024-11-05', 100, 123),
 (111, 'FS', 'DokumentDS', 'e0000000-0000-0000-0000-000000000001', 11, 'FS 19/2024', '2024-11-10', 800, 984),
 (112, 'FS', 'DokumentDS', 'e0000000-0000-0000-0000-000000000001', 11, 'FS 20/2024', '2024-12-10', 800, 984),
 (113, 'FS', 'DokumentDS', 'e0000000-0000-0000-0000-000000000001', 13, 'FS 21/2024', '2024-12-20', 12000, 14760),
 (114, 'FS', 'DokumentDS', 'e0000000-0000-0000-0000-000000000001', 15, 'FS 1/2022', '2022-06-15', 1000, 1230),
 (115, 'FZ', 'DokumentDZ', 'e0000000-0000-0000-0000-000000000004', 5, 'FZ 3/2024', '2024-09-02', 2000, 2460),
 (116, 'KFZ', 'DokumentKDZ', 'e0000000-0000-0000-0000-00000000000a', 5, 'KFZ 1/2024', '2024-09-20', -100, -123),
 (117, 'FZ', 'DokumentDZ', 'e0000000-0000-0000-0000-000000000004', 4, 'FZ 4/2024', '2024-10-05', 9000, 11070)
) v(id, symbol, klasa, konf, kh, numer, data, netto, brutto);
update dokumenty set dokumentkorygowanyid = 115 where id = 116;
update dokumenty set transakcjahandlowaid = 'd0000000-0000-0000-0000-000000000001' where id >= 101;

-- Pozycje (id = dokument × 10 + 1): 1 mysz, 2 laptop, 3 kabel; koszt dla marży w PLN.
insert into pozycjedokumentu (id, dokument_id, lp, asortymentaktualnyid, asortymentwybranyid, rodzajasortymentuid, stawkavatid, przyjecie_id, jednostkamiaryid,
                              ilosc, iloscwjednostcebazowej, cena_nettoporabacie, cena_rabatprocent, wartosc_nettoporabacie, wartosc_bruttoporabacie,
                              wartosc_vatporabacie, wartosc_nettoprzedrabatem, kosztdlamarzy, kosztewidencyjny, kosztmagazynowy)
select d.id * 10 + 1, d.id, 1, v.aso, v.aso, 1, 'b0000000-0000-0000-0000-000000000023'::uuid, null, 1, v.il, v.il, v.cena, v.rabat,
       d.wartosc_nettoporabacie, d.wartosc_bruttoporabacie, d.wartosc_vatporabacie, v.przed, v.koszt, v.koszt, v.koszt
from (values (101, 3, 20, 25, 0, 500, 200), (102, 1, 1, 2250, 0.25, 3000, 1800), (103, 2, 10, 80, 0, 800, 400),
             (104, 1, 1, 2250, 0.25, 3000, 1800), (105, 1, 1, 2250, 0.25, 3000, 1800), (106, 2, 10, 80, 0, 800, 400),
             (107, 1, 1, 2250, 0.25, 3000, 1800), (108, 2, 10, 80, 0, 800, 400), (109, 2, 10, 80, 0, 800, 400),
             (110, 3, 4, 25, 0, 100, 40), (111, 2, 10, 80, 0, 800, 400), (112, 2, 10, 80, 0, 800, 400),
             (113, 1, 4, 3000, 0, 12000, 7200), (114, 3, 40, 25, 0, 1000, 400), (115, 3, 200, 10, 0, 2000, 0),
             (116, 3, 190, 10, 0, 1900, 0), (117, 1, 5, 1800, 0, 9000, 0)
) v(dok, aso, il, cena, rabat, przed, koszt)
join dokumenty d on d.id = v.dok;
update pozycjedokumentu set wartosc_nettoporabacie = 1900, wartosc_bruttoporabacie = 2337, wartosc_vatporabacie = 437 where id = 1161;
-- KFZ 1/2024: zwrot 10 kabli z FZ 3/2024.
insert into pozycjedokumentu_pozycjakorekty (id, iloscroznica, iloscroznicawjednostcebazowej, wartoscroznica_nettoporabacie, wartoscroznica_bruttoporabacie,
                                             wartoscroznica_vatporabacie, wartoscroznica_nettoprzedrabatem, kosztdlamarzyroznica,
                                             kosztmagazynowyroznicailosciowa, kosztmagazynowyroznicawartosciowa, przyczynakorekty_id) values
 (1161, -10, -10, -100, -123, -23, -100, 0, -100, 0, 1);

-- Rozrachunki: GAMMA FS 19 (zapłacona KP 3 5 dni po terminie) i FS 20 (otwarta), DELTA FS 11 (zapłacona KP 4 40 dni po terminie),
-- STARY FS 1/2022 (otwarta), zobowiązanie z FZ 3/2024 (otwarte).
insert into rozrachunki (id, typ, zrodlo, podmiot_id, dokument_id, podtyp_id, waluta_id, tabelakursowwalutpozycjaid, datadokumentuzrodlowego, dokumentzrodlowy) values
 (11, 1, 5, 11, 111, 1, 'a0000000-0000-0000-0000-000000000001', null, '2024-11-10', 'FS 19/2024'),
 (12, 1, 5, 11, 112, 1, 'a0000000-0000-0000-0000-000000000001', null, '2024-12-10', 'FS 20/2024'),
 (13, 1, 5, 12, 102, 1, 'a0000000-0000-0000-0000-000000000001', null, '2024-07-01', 'FS 11/2024'),
 (14, 1, 5, 15, 114, 1, 'a0000000-0000-0000-0000-000000000001', null, '2022-06-15', 'FS 1/2022'),
 (15, 2, 5, 5, 115, 1, 'a0000000-0000-0000-0000-000000000001', null, '2024-09-02', 'FZ 3/2024'),
 (16, 2, 1, 11, null, 2, 'a0000000-0000-0000-0000-000000000001', null, '2024-11-29', 'KP 3/2024'),
 (17, 2, 1, 12, null, 2, 'a0000000-0000-0000-0000-000000000001', null, '2024-08-24', 'KP 4/2024');
insert into pozycjeharmonogramowrozrachunkow (id, rozrachunek_id, liczbaporzadkowa, terminplatnosci, kwota, kwotanierozliczona) values
 (11, 11, 1, '2024-11-24', 984, 0), (12, 12, 1, '2024-12-24', 984, 984), (13, 13, 1, '2024-07-15', 2767.50, 0),
 (14, 14, 1, '2022-06-29', 1230, 1230), (15, 15, 1, '2024-09-16', 2460, 2460), (16, 16, 1, '2024-11-29', 984, 0),
 (17, 17, 1, '2024-08-24', 2767.50, 0);
insert into platnoscidokumentow (pozycjaharmonogramurozrachunku_id, rodzajplatnosci) values (11, 3), (12, 3), (13, 3), (14, 3), (15, 3);
insert into sesjerozliczeniowe (id, status, typ) values (11, 0, 0), (12, 0, 0);
insert into rozliczenia (id, sesja_id, datarozliczenia, rodzajrozliczenia) values (11, 11, '2024-11-29', null), (12, 12, '2024-08-24', null);
insert into pozycjerozliczen (id, rozliczenie_id, pozycjaharmonogramurozrachunku_id, kwota) values
 (11, 11, 11, 984), (12, 11, 16, 984), (13, 12, 13, 2767.50), (14, 12, 17, 2767.50);
