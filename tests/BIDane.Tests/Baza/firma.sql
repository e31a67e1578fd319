-- Firma testowa (dane bazy ERP dla testów przez SerwerSql; ładowana po stubs/SerwerSql/schemat.sql).
-- Hurtownia elektroniki w 2024 r.: dwa magazyny, dostawcy DOSTAWCA-TECH (laptopy, myszy) i Hurtownia Kabel (kable),
-- klienci ALFA, BETA i Jan Kowalski; zakupy FZ+PZ, sprzedaż FS/PA (jedna w EUR), korekta KFS, WZ, RW, zamówienia ZK/ZD,
-- FS w buforze, partie z kosztami zakupu, rozrachunki z rozliczeniami.
-- FS 1/2024 (id 5), do sprawdzenia ręcznie:
--   1. laptop 2 szt. x 3000 - 10% = 2700 -> netto 5400, brutto 6642, koszt 2 x 1800 = 3600, marża 1800
--   2. mysz 5 szt. x 80 -> netto 400, brutto 492, koszt 5 x 40 = 200, marża 200
--   3. montaż 1 godz. x 250 - 20% = 200 -> netto 200, brutto 246, usługa bez kosztu, marża 200
set search_path = modeldanychcontainer;

insert into konfiguracje (id, nazwa) values
 ('e0000000-0000-0000-0000-000000000001', 'Faktura sprzedaży'), ('e0000000-0000-0000-0000-000000000002', 'Paragon'),
 ('e0000000-0000-0000-0000-000000000003', 'Korekta faktury sprzedaży'), ('e0000000-0000-0000-0000-000000000004', 'Faktura zakupu'),
 ('e0000000-0000-0000-0000-000000000005', 'Przyjęcie zewnętrzne'), ('e0000000-0000-0000-0000-000000000006', 'Wydanie zewnętrzne'),
 ('e0000000-0000-0000-0000-000000000007', 'Zamówienie od klienta'), ('e0000000-0000-0000-0000-000000000008', 'Zamówienie do dostawcy'),
 ('e0000000-0000-0000-0000-000000000009', 'Rozchód wewnętrzny'), ('7dfedb6a-8a2e-49c6-b28f-507159208c6a', 'Zamówienie internetowe');
insert into statusydokumentow (id, nazwa, uniewazniony, przejsciowy, zamkniety) values
 (1, 'Zatwierdzony', 0, 0, 0), (2, 'W buforze', 0, 1, 0), (3, 'Anulowany', 1, 0, 0), (4, 'Zamknięty', 0, 0, 1);
insert into waluty (id, symbol, kartotekawalut_id) values
 ('a0000000-0000-0000-0000-000000000001', 'PLN', 1), ('a0000000-0000-0000-0000-000000000002', 'EUR', null),
 ('a0000000-0000-0000-0000-000000000003', 'USD', null);
insert into kursywalutydokumentu (id, kurs, liczbajednostek) values (1, 4.30, 1);
insert into magazyny (id, nazwa) values (1, 'Magazyn główny'), (2, 'Magazyn Kraków');
insert into jednostkiorganizacyjne (id, symbol, opis) values (1, 'CENTRALA', 'Warszawa'), (2, 'KRK', 'Oddział Kraków'), (3, 'WRO', null);
insert into kategoriedokumentow (id, nazwa) values (1, 'Detal'), (2, 'Hurt'), (3, 'Internet'), (4, 'Nieużywana');
insert into formyplatnosci (id, nazwa, aktywna) values (1, 'Gotówka', 1), (2, 'Przelew 14 dni', 1), (3, 'Karta', 1), (4, 'Kompensata', 0), (5, 'Czek', 0);
insert into poziomycen (id, nazwa) values (1, 'Detaliczna'), (2, 'Hurtowa'), (3, 'Specjalna');
insert into stawkivat (id, symbol, nazwa, kolejnoscdlasprzedazy, stawka) values
 ('b0000000-0000-0000-0000-000000000023', '23', 'podstawowa', 1, 0.23), ('b0000000-0000-0000-0000-000000000008', '8', 'obniżona', 2, 0.08),
 ('b0000000-0000-0000-0000-000000000005', '5', 'obniżona', 3, 0.05), ('b0000000-0000-0000-0000-000000000000', 'zw', 'zwolniona', 4, 0);
insert into rodzajeasortymentu (id, symbol, nazwa, stanymagazynowe) values (1, 'TW', 'Towar', 1), (2, 'US', 'Usługa', 0), (3, 'KT', 'Komplet', 1);
insert into jednostkimiar (id, symbol) values (1, 'szt.'), (2, 'kg'), (3, 'godz.');
insert into grupyasortymentu (id, nazwa, isinrecyclebin) values (1, 'Elektronika', 0), (2, 'Akcesoria', 0), (3, 'Usługi', 0), (4, 'Wycofane', 1);
insert into cechyasortymentu (id, nazwa, isinrecyclebin) values (1, 'Nowość', 0), (2, 'Promocja', 0), (3, 'Stara', 1);
insert into asortymenty (id, symbol, nazwa, grupa_id, stawkavatsprzedaz_id, pkwiu, cenaewidencyjna, liczbadnidorealizacjidostawcy, isinrecyclebin) values
 (1, 'LAP-01', 'Laptop Vento 14', 1, 'b0000000-0000-0000-0000-000000000023', '26.20.11', 1800, 7, 0),
 (2, 'MYS-01', 'Mysz bezprzewodowa', 2, 'b0000000-0000-0000-0000-000000000023', null, 40, 3, 0),
 (3, 'KAB-01', 'Kabel HDMI 2 m', 2, 'b0000000-0000-0000-0000-000000000023', null, 10, 2, 0),
 (4, 'USL-01', 'Montaż i konfiguracja', 3, 'b0000000-0000-0000-0000-000000000023', null, null, null, 0);
update asortymenty set rodzajasortymentu_id = case when id = 4 then 2 else 1 end, jednostkamiary_id = case when id = 4 then 3 else 1 end;
insert into asortymentyhistoria (id, symbol, nazwa) select id, symbol, nazwa from asortymenty;
insert into cenyasortymentu (id, asortyment_id, poziomcen_id, cenanetto, cenabrutto, cenakalkulacyjna) values
 (1, 1, 1, 3000, 3690, 1800), (2, 2, 1, 80, 98.40, 40), (3, 3, 1, 25, 30.75, 10), (4, 4, 1, 250, 307.50, null);
insert into kodykreskowe (id, asortyment_id, kod, podstawowy) values (1, 1, '5900000000011', 1), (2, 2, '5900000000028', 1), (3, 3, '5900000000035', 1);
insert into normyzapasow (asortyment_id, magazyn_id, minimum, optimum) values (1, 1, 2, 5), (2, 1, 10, 30), (3, 2, 20, 50);
insert into cechyasortymentuasortyment (asortymenty_id, cechy_id) values (1, 1), (2, 2);

insert into wojewodztwa (id, nazwa) values (1, 'mazowieckie'), (2, 'małopolskie'), (3, 'śląskie');
insert into panstwa (id, nazwa) values (1, 'Polska'), (2, 'Niemcy'), (3, 'Czechy');
insert into regiony (id, nazwa) values (1, 'Centrum'), (2, 'Południe');
insert into zrodlapozyskania (id, nazwa) values (1, 'Polecenie'), (2, 'Targi');
insert into istotnosciklienta (id, nazwa) values (1, 'Kluczowy'), (2, 'Standardowy');
insert into rabaty (id, nazwa, procentowy, procent) values (1, 'Stały 5%', 1, 0.05);
insert into podmioty (id, typ, podtyp, nazwaskrocona, nip, sygnatura_pelnasygnatura, telefon, aktywny, jednorazowy, limitkredytukupieckiego,
                      terminplatnoscisprzedaz, datapozyskania, podmiot_region_id, podmiot_zrodlopozyskania_id, podmiot_istotnoscklienta_id,
                      podmiot_poziomcen_id, podmiot_rabat_id) values
 (1, 2, 3, 'ALFA', '5250000001', 'K/1', '22 100 10 10', 1, 0, 20000, 14, '2023-03-01', 1, 1, 1, 2, 1),
 (2, 2, 3, 'BETA', '6760000002', 'K/2', null, 1, 0, null, 30, '2023-09-15', 2, 2, 2, 1, null),
 (3, 1, 3, 'Kowalski Jan', null, 'K/3', '600 100 200', 1, 0, null, null, null, 1, null, 2, 1, null),
 (4, 2, 7, 'DOSTAWCA-TECH', 'DE123456789', 'D/1', null, 1, 0, null, null, null, null, null, null, null, null),
 (5, 2, 7, 'Hurtownia Kabel', '9370000005', 'D/2', null, 1, 0, null, null, null, 2, null, null, null, null),
 (6, 2, 7, 'Vento SA', '5270000006', 'P/1', null, 1, 0, null, null, null, null, null, null, null, null);
insert into firmy (firma_podmiot_id, nazwa) values
 (1, 'ALFA Sp. z o.o.'), (2, 'BETA S.A.'), (4, 'Dostawca-Tech GmbH'), (5, 'Hurtownia Kabel s.c.'), (6, 'Vento SA');
insert into osoby (id, imie, nazwisko, podmiot_id) values (1, 'Anna', 'Nowak', null), (2, 'Piotr', 'Wiśniewski', null), (3, 'Jan', 'Kowalski', 3);
insert into uzytkownicy (id, nazwa, login, ukryty, osoba_id, isinrecyclebin) values
 ('c0000000-0000-0000-0000-000000000001', 'Anna Nowak', 'anowak', 0, 1, 0),
 ('c0000000-0000-0000-0000-000000000002', 'Marek Zieliński', 'mzielinski', 0, null, 0),
 ('c0000000-0000-0000-0000-000000000003', 'Administrator', 'admin', 1, null, 0);
insert into opiekunowiepodmiotu (id, podmiotopiekunapodstawowego_id, uzytkownikid) values
 (1, 1, 'c0000000-0000-0000-0000-000000000001'), (2, 2, 'c0000000-0000-0000-0000-000000000002');
insert into adresy (id, panstwo_id) values (1, 1), (2, 1), (3, 1), (4, 2), (5, 1);
insert into adresy_adrespodmiotu (id, podmiotadresupodstawowego_id) values (1, 1), (2, 2), (3, 3), (4, 4), (5, 5);
insert into adresyszczegoly (adres_id, ulica, nrdomu, nrlokalu, kodpocztowy, miejscowosc, wojewodztwo_id) values
 (1, 'Prosta', '1', null, '00-001', 'Warszawa', 1), (2, 'Długa', '5', '3', '30-001', 'Kraków', 2),
 (3, 'Polna', '7', null, '05-500', 'Piaseczno', 1), (4, 'Hauptstraße', '10', null, '10115', 'Berlin', null),
 (5, 'Kablowa', '2', null, '30-002', 'Kraków', 2);
insert into kontakty (id, podmiot_id, rodzaj_id, podstawowy, wartosc) values
 (1, 1, 3, 1, 'biuro@alfa.example'), (2, 2, 3, 1, 'zakupy@beta.example'), (3, 1, 1, 1, '22 100 10 10');
insert into grupy (id, nazwa) values (1, 'Stali klienci'), (2, 'Hurtownie'), (3, 'Nieużywana');
insert into podmiotgrupa (podmioty_id, grupy_id) values (1, 1), (3, 1), (2, 2);
insert into cechy (id, nazwa) values (1, 'VIP'), (2, 'Eksport'), (3, 'Nieużywana');
insert into cechapodmiot (podmioty_id, cechy_id) values (1, 1), (2, 2);
insert into branze (id, nazwa) values (1, 'IT'), (2, 'Handel');
insert into branzapodmiot (podmioty_id, branze_id) values (1, 1), (2, 2);
insert into daneasortymentudlapodmiotow (podmiot_id, rola, asortymentdlaktoregodostawcapodstawowy_id, asortyment_id, cenadeklarowana, cenabrutto, waluta_id) values
 (4, 2, 1, 1, 1800, 0, 'a0000000-0000-0000-0000-000000000001'), (4, 2, 2, 2, 40, 0, 'a0000000-0000-0000-0000-000000000001'),
 (5, 3, 3, 3, 10, 0, 'a0000000-0000-0000-0000-000000000001'), (6, 1, null, 1, null, null, null);
insert into transakcjehandlowe (id, nazwa, symbol, rodzaj, rodzajoperacjihandlowej, kolejnosc) values
 ('d0000000-0000-0000-0000-000000000001', 'Krajowa', 'KR', 1, 1, 1),
 ('d0000000-0000-0000-0000-000000000002', 'Wewnątrzwspólnotowa', 'WDT', 1, 1, 2),
 ('d0000000-0000-0000-0000-000000000003', 'Import', 'IMP', 2, 2, 3);

-- Dokumenty (kwoty nagłówka w walucie dokumentu).
insert into dokumenty (id, symbol, klasadokumentu, statusdokumentuid, konfiguracjaid, podmiotid, wystawilaosobaid, odebralaosobaid, magazynid,
                       miejscewprowadzeniaid, kategoriadokumentuid, formaplatnosciid, poziomcenid, dokument_waluta_id, dokument_kurswalutydokumentu_id,
                       numerwewnetrzny_pelnasygnatura, datawprowadzenia, datawydaniawystawienia, terminrealizacji, sposobkorygowania, skutekmagazynowy,
                       dokumentmagazynowy_powstalzhandlowego, wartosc_nettoporabacie, wartosc_bruttoporabacie, wartosc_vatporabacie) values
 (1, 'FZ', 'DokumentDZ', 1, 'e0000000-0000-0000-0000-000000000004', 4, null, 1, 1, 1, 2, 2, null, 'a0000000-0000-0000-0000-000000000001', null, 'FZ 1/2024', '2024-01-10', '2024-01-09', null, null, 3, null, 20000, 24600, 4600),
 (2, 'PZ', 'DokumentPZ', 1, 'e0000000-0000-0000-0000-000000000005', 4, null, 1, 1, 1, null, null, null, 'a0000000-0000-0000-0000-000000000001', null, 'PZ 1/2024', '2024-01-10', '2024-01-10', null, null, 3, 0, 20000, 24600, 4600),
 (3, 'FZ', 'DokumentDZ', 1, 'e0000000-0000-0000-0000-000000000004', 5, null, 2, 2, 2, 2, 2, null, 'a0000000-0000-0000-0000-000000000001', null, 'FZ 2/2024', '2024-01-15', '2024-01-15', null, null, 3, null, 1000, 1230, 230),
 (4, 'PZ', 'DokumentPZ', 1, 'e0000000-0000-0000-0000-000000000005', 5, null, 2, 2, 2, null, null, null, 'a0000000-0000-0000-0000-000000000001', null, 'PZ 2/2024', '2024-01-15', '2024-01-15', null, null, 3, 0, 1000, 1230, 230),
 (5, 'FS', 'DokumentDS', 1, 'e0000000-0000-0000-0000-000000000001', 1, 1, null, 1, 1, 2, 2, 2, 'a0000000-0000-0000-0000-000000000001', null, 'FS 1/2024', '2024-02-05', '2024-02-05', null, null, 3, null, 6000, 7380, 1380),
 (6, 'PA', 'DokumentDS', 1, 'e0000000-0000-0000-0000-000000000002', 3, 2, null, 2, 2, 1, 1, 1, 'a0000000-0000-0000-0000-000000000001', null, 'PA 1/2024', '2024-02-10', '2024-02-10', null, null, 3, null, 75, 92.25, 17.25),
 (7, 'FS', 'DokumentDS', 1, 'e0000000-0000-0000-0000-000000000001', 2, 1, null, 1, 1, 3, 2, 2, 'a0000000-0000-0000-0000-000000000002', 1, 'FS 2/2024', '2024-03-01', '2024-03-01', null, null, 3, null, 700, 861, 161),
 (8, 'KFS', 'DokumentKDS', 1, 'e0000000-0000-0000-0000-000000000003', 1, 1, null, 1, 1, 2, 2, 2, 'a0000000-0000-0000-0000-000000000001', null, 'KFS 1/2024', '2024-02-20', '2024-02-20', null, 1, 3, null, -80, -98.40, -18.40),
 (9, 'WZ', 'DokumentWZ', 1, 'e0000000-0000-0000-0000-000000000006', 1, null, 1, 1, 1, null, null, null, 'a0000000-0000-0000-0000-000000000001', null, 'WZ 1/2024', '2024-02-05', '2024-02-05', null, null, 3, 1, 3800, 4674, 874),
 (10, 'ZK', 'DokumentZK', 1, 'e0000000-0000-0000-0000-000000000007', 1, 1, null, 1, 1, 2, 2, 2, 'a0000000-0000-0000-0000-000000000001', null, 'ZK 1/2024', '2024-06-20', '2024-06-20', '2024-07-05', null, 2, null, 8700, 10701, 2001),
 (11, 'ZD', 'DokumentZD', 1, 'e0000000-0000-0000-0000-000000000008', 4, null, 1, 1, 1, null, 2, null, 'a0000000-0000-0000-0000-000000000001', null, 'ZD 1/2024', '2024-06-25', '2024-06-25', '2024-07-10', null, 1, null, 9000, 11070, 2070),
 (12, 'FS', 'DokumentDS', 2, 'e0000000-0000-0000-0000-000000000001', 2, 1, null, 1, 1, 2, 4, 2, 'a0000000-0000-0000-0000-000000000001', null, 'FS 3/2024', '2024-06-28', '2024-06-28', null, null, 1, null, 160, 196.80, 36.80),
 (13, 'RW', 'DokumentRW', 1, 'e0000000-0000-0000-0000-000000000009', null, null, 2, 2, 2, null, null, null, 'a0000000-0000-0000-0000-000000000001', null, 'RW 1/2024', '2024-03-05', '2024-03-05', null, null, 3, 0, 10, 12.30, 2.30);
update dokumenty set dokumentkorygowanyid = 5 where id = 8;
update dokumenty set transakcjahandlowaid = case when id = 7 then 'd0000000-0000-0000-0000-000000000002'::uuid else 'd0000000-0000-0000-0000-000000000001'::uuid end
 where klasadokumentu in ('DokumentDZ', 'DokumentPZ', 'DokumentDS', 'DokumentKDS');
insert into metadanerekordow (dokument_id, asortyment_id, utworzonooperatornazwa, utworzono) values
 (5, null, 'Anna Nowak', '2024-02-05 10:15'), (6, null, 'Piotr Wiśniewski', '2024-02-10 12:00'), (null, 1, 'Anna Nowak', '2023-12-01 09:00');
insert into przyczynykorekt (id, nazwa) values (1, 'Zwrot towaru'), (2, 'Błąd ceny');
insert into dokumentdokument (dokumentyrealizowane_id, dokumentyrealizujace_id) values (2, 1), (4, 3), (5, 9);

insert into kosztyzakupu (id, przyjeciedlaktoregokorekta_id, lp, wartosc, kurs, ilosc) values (1, null, 1, 18000, 1, 10), (2, null, 1, 2000, 1, 50), (3, null, 1, 1000, 1, 100);
insert into przyjecia (id, kosztpierwotny_id) values (1, 1), (2, 2), (3, 3);
insert into partie (id, przyjecie_id, numer, komentarz, termin) values (1, 1, 'P/2024/1', null, null), (2, 2, 'P/2024/2', null, null), (3, 3, 'P/2024/3', 'kable', '2026-01-31');

-- Pozycje: cena i wartości po rabacie, rabat jako ułamek, koszty w PLN.
insert into pozycjedokumentu (id, dokument_id, lp, asortymentaktualnyid, asortymentwybranyid, rodzajasortymentuid, stawkavatid, przyjecie_id, jednostkamiaryid,
                              ilosc, iloscwjednostcebazowej, cena_nettoporabacie, cena_rabatprocent, wartosc_nettoporabacie, wartosc_bruttoporabacie,
                              wartosc_vatporabacie, wartosc_nettoprzedrabatem, kosztdlamarzy, kosztewidencyjny, kosztmagazynowy) values
 (11, 1, 1, 1, 1, 1, 'b0000000-0000-0000-0000-000000000023', null, 1, 10, 10, 1800, 0, 18000, 22140, 4140, 18000, 0, null, 18000),
 (12, 1, 2, 2, 2, 1, 'b0000000-0000-0000-0000-000000000023', null, 1, 50, 50, 40, 0, 2000, 2460, 460, 2000, 0, null, 2000),
 (21, 2, 1, 1, 1, 1, 'b0000000-0000-0000-0000-000000000023', 1, 1, 10, 10, 1800, 0, 18000, 22140, 4140, 18000, 0, null, 18000),
 (22, 2, 2, 2, 2, 1, 'b0000000-0000-0000-0000-000000000023', 2, 1, 50, 50, 40, 0, 2000, 2460, 460, 2000, 0, null, 2000),
 (31, 3, 1, 3, 3, 1, 'b0000000-0000-0000-0000-000000000023', null, 1, 100, 100, 10, 0, 1000, 1230, 230, 1000, 0, null, 1000),
 (41, 4, 1, 3, 3, 1, 'b0000000-0000-0000-0000-000000000023', 3, 1, 100, 100, 10, 0, 1000, 1230, 230, 1000, 0, null, 1000),
 (51, 5, 1, 1, 1, 1, 'b0000000-0000-0000-0000-000000000023', null, 1, 2, 2, 2700, 0.10, 5400, 6642, 1242, 6000, 3600, 3600, 3600),
 (52, 5, 2, 2, 2, 1, 'b0000000-0000-0000-0000-000000000023', null, 1, 5, 5, 80, 0, 400, 492, 92, 400, 200, 200, 200),
 (53, 5, 3, 4, 4, 2, 'b0000000-0000-0000-0000-000000000023', null, 3, 1, 1, 200, 0.20, 200, 246, 46, 250, 0, null, 0),
 (61, 6, 1, 3, 3, 1, 'b0000000-0000-0000-0000-000000000023', null, 1, 3, 3, 25, 0, 75, 92.25, 17.25, 75, 30, 30, 30),
 (71, 7, 1, 1, 1, 1, 'b0000000-0000-0000-0000-000000000023', null, 1, 1, 1, 700, 0, 700, 861, 161, 700, 1800, 1800, 1800),
 (81, 8, 1, 2, 2, 1, 'b0000000-0000-0000-0000-000000000023', null, 1, 4, 4, 80, 0, 320, 393.60, 73.60, 320, 160, 160, 160),
 (91, 9, 1, 1, 1, 1, 'b0000000-0000-0000-0000-000000000023', null, 1, 2, 2, 1800, 0, 3600, 4428, 828, 3600, 0, null, 3600),
 (92, 9, 2, 2, 2, 1, 'b0000000-0000-0000-0000-000000000023', null, 1, 5, 5, 40, 0, 200, 246, 46, 200, 0, null, 200),
 (101, 10, 1, 1, 1, 1, 'b0000000-0000-0000-0000-000000000023', null, 1, 3, 3, 2900, 0, 8700, 10701, 2001, 8700, 0, null, 0),
 (111, 11, 1, 1, 1, 1, 'b0000000-0000-0000-0000-000000000023', null, 1, 5, 5, 1800, 0, 9000, 11070, 2070, 9000, 0, null, 0),
 (121, 12, 1, 2, 2, 1, 'b0000000-0000-0000-0000-000000000023', null, 1, 2, 2, 80, 0, 160, 196.80, 36.80, 160, 80, 80, 80),
 (131, 13, 1, 3, 3, 1, 'b0000000-0000-0000-0000-000000000023', null, 1, 1, 1, 10, 0, 10, 12.30, 2.30, 10, 0, null, 10);
-- KFS 1/2024: zwrot 1 myszy z FS 1/2024.
insert into pozycjedokumentu_pozycjakorekty (id, iloscroznica, iloscroznicawjednostcebazowej, wartoscroznica_nettoporabacie, wartoscroznica_bruttoporabacie,
                                             wartoscroznica_vatporabacie, wartoscroznica_nettoprzedrabatem, kosztdlamarzyroznica,
                                             kosztmagazynowyroznicailosciowa, kosztmagazynowyroznicawartosciowa, przyczynakorekty_id) values
 (81, -1, -1, -80, -98.40, -18.40, -80, -40, -40, 0, 1);

-- Ruchy partii: przychody z PZ (i zwrot myszy z KFS), rozchody sprzedaży i RW.
insert into przychody (id, partia_id, magazyn_id, asortyment_id, ilosc, data, zwrot_id, pozycjadokumentu_id) values
 (1, 1, 1, 1, 10, '2024-01-10', null, 21), (2, 2, 1, 2, 50, '2024-01-10', null, 22), (3, 3, 2, 3, 100, '2024-01-15', null, 41),
 (4, 2, 1, 2, 1, '2024-02-20', 81, null);
insert into rozchody (przychodzrodlowy_id, wydanie_id, asortyment_id, ilosc) values (1, 91, 1, 2), (2, 92, 2, 5), (1, 71, 1, 1), (3, 61, 3, 3), (3, 131, 3, 1);

-- Rozrachunki: należności z FS 1/2024 (spłacona w dwóch ratach) i FS 2/2024 (EUR, otwarta), zobowiązanie z FZ 1/2024
-- (zapłacone), wpłaty/wypłaty jako rozrachunki przeciwne.
insert into podtypyrozrachunkow (id, rodzaj, magazynwalut, rodzajrk) values (1, 1, 0, 0), (2, 2, 0, 1);
insert into tabelakursowwalutpozycje (id, kurs, liczbajednostek) values (1, 4.30, 1);
insert into rozrachunki (id, typ, zrodlo, podmiot_id, dokument_id, podtyp_id, waluta_id, tabelakursowwalutpozycjaid, datadokumentuzrodlowego, dokumentzrodlowy) values
 (1, 1, 5, 1, 5, 1, 'a0000000-0000-0000-0000-000000000001', null, '2024-02-05', 'FS 1/2024'),
 (2, 1, 5, 2, 7, 1, 'a0000000-0000-0000-0000-000000000002', 1, '2024-03-01', 'FS 2/2024'),
 (3, 2, 5, 4, 1, 1, 'a0000000-0000-0000-0000-000000000001', null, '2024-01-10', 'FZ 1/2024'),
 (4, 2, 1, 1, null, 2, 'a0000000-0000-0000-0000-000000000001', null, '2024-02-25', 'KP 1/2024'),
 (5, 2, 1, 1, null, 2, 'a0000000-0000-0000-0000-000000000001', null, '2024-03-10', 'KP 2/2024'),
 (6, 1, 1, 4, null, 2, 'a0000000-0000-0000-0000-000000000001', null, '2024-01-20', 'KW 1/2024');
insert into pozycjeharmonogramowrozrachunkow (id, rozrachunek_id, liczbaporzadkowa, terminplatnosci, kwota, kwotanierozliczona) values
 (1, 1, 1, '2024-02-19', 7380, 0), (2, 2, 1, '2024-03-31', 861, 861), (3, 3, 1, '2024-01-24', 24600, 0),
 (4, 4, 1, '2024-02-25', 5000, 0), (5, 5, 1, '2024-03-10', 2380, 0), (6, 6, 1, '2024-01-20', 24600, 0);
insert into platnoscidokumentow (pozycjaharmonogramurozrachunku_id, rodzajplatnosci) values (1, 3), (2, 3), (3, 3);
insert into sesjerozliczeniowe (id, status, typ) values (1, 0, 0), (2, 0, 0), (3, 0, 0);
insert into rozliczenia (id, sesja_id, datarozliczenia, rodzajrozliczenia) values (1, 1, '2024-02-25', null), (2, 2, '2024-03-10', null), (3, 3, '2024-01-20', null);
insert into pozycjerozliczen (id, rozliczenie_id, pozycjaharmonogramurozrachunku_id, kwota) values
 (1, 1, 1, 5000), (2, 1, 4, 5000), (3, 2, 1, 2380), (4, 2, 5, 2380), (5, 3, 3, 24600), (6, 3, 6, 24600);
