-- Towary (raporty TOW na firmie testowej; ładowane po firma.sql). Dzień raportów: 2024-07-01.
-- Nowy asortyment: MON-01 Monitor 24 cale (Elektronika, cena 600, kalk./ewid. 300, dostawa 5 dni, dostawca DOSTAWCA-TECH,
--   producent Vento SA), ZAS-01 Zasilacz 65 W (Akcesoria, bez kodu kreskowego, nigdy niesprzedany), MYS-02 Mysz bezprzewodowa
--   (nazwa jak MYS-01; bez grupy, ceny, dostawcy i sprzedaży).
-- Partie: MON 10 x 300 (PZ 3/2024, Magazyn główny, 10.04), MON 5 x 350 (PZ 4/2024, Kraków, 10.05), ZAS 20 x 30 (PZ 1/2023, Kraków, 15.05.2023).
-- Sprzedaż: FS 4/2024 (10.06, mag. główny) MON 8 x 250 = 2000, koszt 2400 -> poniżej kosztu;
--           FS 5/2024 (20.06, Kraków) MON 1 x 600, koszt 350. ZD 2/2024 (Kraków, otwarte) MON 10; ZK 1/2024 rezerwuje 3 laptopy.
-- Stan na 1.07.2024 (asortyment x magazyn: stan, wartość, minimum/optimum, w drodze):
--   LAP/gł. 7, 12600, 2/5, ZD 5, rez. 3 | MYS/gł. 46, 1840, 10/30 | KAB/Kr. 96, 960, 20/50
--   MON/gł. 2, 600, 8/15 (brak 6)       | MON/Kr. 4, 1400, 2/4, ZD 10 | ZAS/Kr. 20, 600, 0/10   -> razem 175 szt., 18000 zł.
-- Stan na 29.02.2024 (przed FS 2/2024 i RW 1/2024, bez MON, z ZAS): Magazyn główny 54 szt. / 16240, Kraków 117 szt. / 1570.
set search_path = modeldanychcontainer;

insert into asortymenty (id, symbol, nazwa, grupa_id, stawkavatsprzedaz_id, pkwiu, cenaewidencyjna, liczbadnidorealizacjidostawcy, isinrecyclebin,
                         rodzajasortymentu_id, jednostkamiary_id) values
 (11, 'MON-01', 'Monitor 24 cale', 1, 'b0000000-0000-0000-0000-000000000023', null, 300, 5, 0, 1, 1),
 (12, 'ZAS-01', 'Zasilacz 65 W', 2, 'b0000000-0000-0000-0000-000000000023', null, 30, 3, 0, 1, 1),
 (13, 'MYS-02', 'Mysz bezprzewodowa', null, 'b0000000-0000-0000-0000-000000000023', null, 35, 3, 0, 1, 1);
insert into asortymentyhistoria (id, symbol, nazwa) select id, symbol, nazwa from asortymenty where id > 10;
insert into cenyasortymentu (id, asortyment_id, poziomcen_id, cenanetto, cenabrutto, cenakalkulacyjna) values
 (11, 11, 1, 600, 738, 300), (12, 12, 1, 60, 73.80, 30);
insert into kodykreskowe (id, asortyment_id, kod, podstawowy) values (11, 11, '5900000000110', 1), (13, 13, '5900000000134', 1);
insert into normyzapasow (asortyment_id, magazyn_id, minimum, optimum) values (11, 1, 8, 15), (11, 2, 2, 4), (12, 2, 0, 10);
insert into cechyasortymentuasortyment (asortymenty_id, cechy_id) values (11, 1);
insert into daneasortymentudlapodmiotow (podmiot_id, rola, asortymentdlaktoregodostawcapodstawowy_id, asortyment_id, cenadeklarowana, cenabrutto, waluta_id) values
 (4, 2, 11, 11, 300, 0, 'a0000000-0000-0000-0000-000000000001'), (5, 2, 12, 12, 30, 0, 'a0000000-0000-0000-0000-000000000001'),
 (6, 1, null, 11, null, null, null);

insert into dokumenty (id, symbol, klasadokumentu, statusdokumentuid, konfiguracjaid, podmiotid, wystawilaosobaid, odebralaosobaid, magazynid,
                       miejscewprowadzeniaid, kategoriadokumentuid, formaplatnosciid, poziomcenid, dokument_waluta_id, numerwewnetrzny_pelnasygnatura,
                       datawprowadzenia, datawydaniawystawienia, terminrealizacji, skutekmagazynowy, dokumentmagazynowy_powstalzhandlowego,
                       wartosc_nettoporabacie, wartosc_bruttoporabacie, wartosc_vatporabacie, transakcjahandlowaid) values
 (101, 'PZ', 'DokumentPZ', 1, 'e0000000-0000-0000-0000-000000000005', 4, null, 1, 1, 1, null, null, null, 'a0000000-0000-0000-0000-000000000001', 'PZ 3/2024', '2024-04-10', '2024-04-10', null, 3, 0, 3000, 3690, 690, 'd0000000-0000-0000-0000-000000000001'),
 (102, 'PZ', 'DokumentPZ', 1, 'e0000000-0000-0000-0000-000000000005', 4, null, 2, 2, 2, null, null, null, 'a0000000-0000-0000-0000-000000000001', 'PZ 4/2024', '2024-05-10', '2024-05-10', null, 3, 0, 1750, 2152.50, 402.50, 'd0000000-0000-0000-0000-000000000001'),
 (103, 'PZ', 'DokumentPZ', 1, 'e0000000-0000-0000-0000-000000000005', 5, null, 2, 2, 2, null, null, null, 'a0000000-0000-0000-0000-000000000001', 'PZ 1/2023', '2023-05-15', '2023-05-15', null, 3, 0, 600, 738, 138, 'd0000000-0000-0000-0000-000000000001'),
 (104, 'FS', 'DokumentDS', 1, 'e0000000-0000-0000-0000-000000000001', 1, 1, null, 1, 1, 2, 2, 2, 'a0000000-0000-0000-0000-000000000001', 'FS 4/2024', '2024-06-10', '2024-06-10', null, 3, null, 2000, 2460, 460, 'd0000000-0000-0000-0000-000000000001'),
 (105, 'FS', 'DokumentDS', 1, 'e0000000-0000-0000-0000-000000000001', 2, 1, null, 2, 2, 2, 2, 2, 'a0000000-0000-0000-0000-000000000001', 'FS 5/2024', '2024-06-20', '2024-06-20', null, 3, null, 600, 738, 138, 'd0000000-0000-0000-0000-000000000001'),
 (106, 'ZD', 'DokumentZD', 1, 'e0000000-0000-0000-0000-000000000008', 4, null, 2, 2, 2, null, 2, null, 'a0000000-0000-0000-0000-000000000001', 'ZD 2/2024', '2024-06-25', '2024-06-25', '2024-07-15', 1, null, 3500, 4305, 805, null);
insert into pozycjedokumentu (id, dokument_id, lp, asortymentaktualnyid, asortymentwybranyid, rodzajasortymentuid, stawkavatid, przyjecie_id, jednostkamiaryid,
                              ilosc, iloscwjednostcebazowej, cena_nettoporabacie, cena_rabatprocent, wartosc_nettoporabacie, wartosc_bruttoporabacie,
                              wartosc_vatporabacie, wartosc_nettoprzedrabatem, kosztdlamarzy, kosztewidencyjny, kosztmagazynowy) values
 (1011, 101, 1, 11, 11, 1, 'b0000000-0000-0000-0000-000000000023', 11, 1, 10, 10, 300, 0, 3000, 3690, 690, 3000, 0, null, 3000),
 (1021, 102, 1, 11, 11, 1, 'b0000000-0000-0000-0000-000000000023', 12, 1, 5, 5, 350, 0, 1750, 2152.50, 402.50, 1750, 0, null, 1750),
 (1031, 103, 1, 12, 12, 1, 'b0000000-0000-0000-0000-000000000023', 13, 1, 20, 20, 30, 0, 600, 738, 138, 600, 0, null, 600),
 (1041, 104, 1, 11, 11, 1, 'b0000000-0000-0000-0000-000000000023', null, 1, 8, 8, 250, 0, 2000, 2460, 460, 2000, 2400, 2400, 2400),
 (1051, 105, 1, 11, 11, 1, 'b0000000-0000-0000-0000-000000000023', null, 1, 1, 1, 600, 0, 600, 738, 138, 600, 350, 350, 350),
 (1061, 106, 1, 11, 11, 1, 'b0000000-0000-0000-0000-000000000023', null, 1, 10, 10, 350, 0, 3500, 4305, 805, 3500, 0, null, 0);

insert into kosztyzakupu (id, przyjeciedlaktoregokorekta_id, lp, wartosc, kurs, ilosc) values (11, null, 1, 3000, 1, 10), (12, null, 1, 1750, 1, 5), (13, null, 1, 600, 1, 20);
insert into przyjecia (id, kosztpierwotny_id) values (11, 11), (12, 12), (13, 13);
insert into partie (id, przyjecie_id, numer, komentarz, termin) values (11, 11, 'P/2024/11', null, null), (12, 12, 'P/2024/12', null, null), (13, 13, 'P/2023/13', null, null);
insert into przychody (id, partia_id, magazyn_id, asortyment_id, ilosc, data, zwrot_id, pozycjadokumentu_id) values
 (11, 11, 1, 11, 10, '2024-04-10', null, 1011), (12, 12, 2, 11, 5, '2024-05-10', null, 1021), (13, 13, 2, 12, 20, '2023-05-15', null, 1031);
-- Wydania FS 4 i FS 5 oraz rezerwacja (rozchód bez wydania) 3 laptopów z partii P/2024/1 pod ZK 1/2024.
insert into rozchody (przychodzrodlowy_id, wydanie_id, asortyment_id, ilosc) values (11, 1041, 11, 8), (12, 1051, 11, 1), (1, null, 1, 3);
