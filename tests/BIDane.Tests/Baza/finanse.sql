-- Finanse (ładowane po firma.sql): rozrachunki i spłaty do raportów FIN-01, FIN-02, FIN-03, KH-11, KH-12. Dziś = 2024-07-10 (środa).
-- Dokumenty tylko z nagłówkiem (kwoty brutto do DSO). Klient GAMMA (limit 1000) nie zapłacił nic: jego rozliczenie jest w sesji wstępnej.
-- Otwarte należności (wiek = dni po terminie na 2024-07-10; z firma.sql: FS 2/2024 BETA 861 EUR × 4,30):
--   ALFA     FS 4/2024 rata 1  termin 06-09  6150, wpłata 4150 06-04 (−5 dni) -> zostaje 2000, wiek 31  (31–60)
--            FS 4/2024 rata 2  termin 07-20  6150                             -> 6150, wiek −10          (w terminie)
--            FS 5/2024         termin 07-04  12300                            -> 12300, wiek 6           (1–7)
--   BETA     FS 2/2024 (firma) termin 03-31  861 EUR × 4,30                   -> 3702,30, wiek 101       (ponad 90)
--            FS 6/2024 EUR kurs 4,25, termin 06-14, 246 EUR, wpłata 146 EUR 06-10 (620,50 PLN, −4 dni) -> 100 EUR = 425, wiek 26 (15–30)
--   Kowalski BO (ręczny) rata 1 termin 03-01 800, wpłata 800 04-15 (45 dni); rata 2 termin 06-28 500 -> 500, wiek 12 (8–14)
--   GAMMA    FS 7/2024         termin 04-20  1230                             -> 1230, wiek 81           (61–90)
--   razem 26307,30: w terminie 6150, po terminie 20157,30; ALFA 20450 > limit 20000 (o 450), GAMMA 1230 > 1000 (o 230).
-- Spłaty (z firma.sql ALFA 5000 02-25 +6 dni i 2380 03-10 +20 dni): ALFA 4150 06-04 −5, BETA 620,50 06-10 −4, Kowalski 800 04-15 +45.
--   ALFA (30000 + 47600 − 20750) / 11530 = 4,93 (B); BETA −4 (A); Kowalski 45 (D); GAMMA brak.
-- Zobowiązania: FZ 3/2024 DOSTAWCA-TECH 3 raty po 4100: 07-05 (wiek 5), 07-12 (−2), 08-05 (−26); FZ 2/2024 (firma) Hurtownia Kabel
--   termin 02-14, 1230 otwarte (wiek 147).
set search_path = modeldanychcontainer;

insert into podmioty (id, typ, podtyp, nazwaskrocona, nip, sygnatura_pelnasygnatura, aktywny, jednorazowy, limitkredytukupieckiego, terminplatnoscisprzedaz) values
 (7, 2, 3, 'GAMMA', '1130000007', 'K/4', 1, 0, 1000, 14);
insert into firmy (firma_podmiot_id, nazwa) values (7, 'GAMMA Sp. j.');
insert into kursywalutydokumentu (id, kurs, liczbajednostek) values (2, 4.25, 1);
insert into dokumenty (id, symbol, klasadokumentu, statusdokumentuid, konfiguracjaid, podmiotid, wystawilaosobaid, magazynid, miejscewprowadzeniaid, formaplatnosciid,
                       dokument_waluta_id, dokument_kurswalutydokumentu_id, numerwewnetrzny_pelnasygnatura, datawprowadzenia, datawydaniawystawienia,
                       wartosc_nettoporabacie, wartosc_bruttoporabacie, wartosc_vatporabacie) values
 (101, 'FS', 'DokumentDS', 1, 'e0000000-0000-0000-0000-000000000001', 1, 1, 1, 1, 2, 'a0000000-0000-0000-0000-000000000001', null, 'FS 4/2024', '2024-05-10', '2024-05-10', 10000, 12300, 2300),
 (102, 'FS', 'DokumentDS', 1, 'e0000000-0000-0000-0000-000000000001', 1, 1, 1, 1, 2, 'a0000000-0000-0000-0000-000000000001', null, 'FS 5/2024', '2024-06-20', '2024-06-20', 10000, 12300, 2300),
 (103, 'FS', 'DokumentDS', 1, 'e0000000-0000-0000-0000-000000000001', 2, 1, 1, 1, 2, 'a0000000-0000-0000-0000-000000000002', 2, 'FS 6/2024', '2024-05-15', '2024-05-15', 200, 246, 46),
 (104, 'FS', 'DokumentDS', 1, 'e0000000-0000-0000-0000-000000000001', 7, 2, 2, 2, 2, 'a0000000-0000-0000-0000-000000000001', null, 'FS 7/2024', '2024-04-06', '2024-04-06', 1000, 1230, 230),
 (105, 'FZ', 'DokumentDZ', 1, 'e0000000-0000-0000-0000-000000000004', 4, null, 1, 1, 2, 'a0000000-0000-0000-0000-000000000001', null, 'FZ 3/2024', '2024-06-20', '2024-06-20', 10000, 12300, 2300);

insert into rozrachunki (id, typ, zrodlo, podmiot_id, dokument_id, podtyp_id, waluta_id, tabelakursowwalutpozycjaid, datadokumentuzrodlowego, dokumentzrodlowy) values
 (101, 1, 5, 1, 101, 1, 'a0000000-0000-0000-0000-000000000001', null, '2024-05-10', 'FS 4/2024'),
 (102, 1, 5, 1, 102, 1, 'a0000000-0000-0000-0000-000000000001', null, '2024-06-20', 'FS 5/2024'),
 (103, 1, 5, 2, 103, 1, 'a0000000-0000-0000-0000-000000000002', null, '2024-05-15', 'FS 6/2024'),
 (104, 1, 1, 3, null, 1, 'a0000000-0000-0000-0000-000000000001', null, '2024-01-02', 'BO 1/2024'),
 (105, 1, 5, 7, 104, 1, 'a0000000-0000-0000-0000-000000000001', null, '2024-04-06', 'FS 7/2024'),
 (106, 2, 5, 4, 105, 1, 'a0000000-0000-0000-0000-000000000001', null, '2024-06-20', 'FZ 3/2024'),
 (107, 2, 5, 5, 3, 1, 'a0000000-0000-0000-0000-000000000001', null, '2024-01-15', 'FZ 2/2024'),
 -- wpłaty (KP) po stronie przeciwnej
 (111, 2, 1, 1, null, 2, 'a0000000-0000-0000-0000-000000000001', null, '2024-06-04', 'KP 3/2024'),
 (112, 2, 1, 2, null, 2, 'a0000000-0000-0000-0000-000000000002', 2, '2024-06-10', 'KP 4/2024'),
 (113, 2, 1, 3, null, 2, 'a0000000-0000-0000-0000-000000000001', null, '2024-04-15', 'KP 5/2024'),
 (114, 2, 1, 7, null, 2, 'a0000000-0000-0000-0000-000000000001', null, '2024-07-09', 'KP 6/2024');
insert into tabelakursowwalutpozycje (id, kurs, liczbajednostek) values (2, 4.25, 1);
insert into pozycjeharmonogramowrozrachunkow (id, rozrachunek_id, liczbaporzadkowa, terminplatnosci, kwota, kwotanierozliczona) values
 (101, 101, 1, '2024-06-09', 6150, 2000), (102, 101, 2, '2024-07-20', 6150, 6150), (103, 102, 1, '2024-07-04', 12300, 12300),
 (104, 103, 1, '2024-06-14', 246, 100), (105, 104, 1, '2024-03-01', 800, 0), (106, 104, 2, '2024-06-28', 500, 500),
 (107, 105, 1, '2024-04-20', 1230, 1230),
 (108, 106, 1, '2024-07-05', 4100, 4100), (109, 106, 2, '2024-07-12', 4100, 4100), (110, 106, 3, '2024-08-05', 4100, 4100),
 (111, 107, 1, '2024-02-14', 1230, 1230),
 (121, 111, 1, '2024-06-04', 4150, 0), (122, 112, 1, '2024-06-10', 146, 0), (123, 113, 1, '2024-04-15', 800, 0), (124, 114, 1, '2024-07-09', 1230, 1230);
insert into platnoscidokumentow (pozycjaharmonogramurozrachunku_id, rodzajplatnosci) values (101, 3), (102, 3), (103, 3), (104, 3), (107, 3), (108, 3), (109, 3), (110, 3), (111, 3);
-- sesja 104: wstępna (przygotowana, niewysłana) — nie jest spłatą
insert into sesjerozliczeniowe (id, status, typ) values (101, 0, 0), (102, 0, 0), (103, 0, 0), (104, 1, 0);
insert into rozliczenia (id, sesja_id, datarozliczenia, rodzajrozliczenia) values
 (101, 101, '2024-06-04', null), (102, 102, '2024-06-10', null), (103, 103, '2024-04-15', null), (104, 104, '2024-07-09', null);
insert into pozycjerozliczen (id, rozliczenie_id, pozycjaharmonogramurozrachunku_id, kwota) values
 (101, 101, 101, 4150), (102, 101, 121, 4150), (103, 102, 104, 146), (104, 102, 122, 146),
 (105, 103, 105, 800), (106, 103, 123, 800), (107, 104, 107, 1230), (108, 104, 124, 1230);
