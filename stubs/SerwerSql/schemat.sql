-- Stand-in serwera SQL Server: schemat bazy PostgreSQL, na której SerwerSql wykonuje przepisany T-SQL.
-- Schemat tsql: funkcje i operatory T-SQL, których nie przepisuje TlumaczTsql (SerwerSql łączy się z
-- search_path = tsql, pg_catalog, public, więc "+" na tekstach i LIKE ze wzorcami T-SQL biorą się stąd).
-- Schemat modeldanychcontainer: tabele i kolumny bazy ERP, których używa SQL biblioteki (małe litery, bez cudzysłowów;
-- flagi bit jako smallint 0/1, klucze nie-int jako uuid, daty jako timestamp bez strefy).
drop schema if exists tsql cascade;
drop schema if exists modeldanychcontainer cascade;
create schema tsql;
create schema modeldanychcontainer;

-- "+" na tekstach = konkatenacja (NULL daje NULL, jak w T-SQL).
create operator tsql.+ (leftarg = text, rightarg = text, function = textcat);

-- LIKE jak w SQL Server: bez rozróżniania wielkości liter, klasy [..] i [^..], % i _.
create function tsql.wzorzec(w text) returns text language plpgsql immutable strict as $$
declare r text := '^'; i int := 1; c text; k int; j int;
begin
  while i <= length(w) loop
    c := substr(w, i, 1);
    k := strpos(substr(w, i + 2), ']');
    if c = '%' then r := r || '.*';
    elsif c = '_' then r := r || '.';
    elsif c = '[' and k > 0 then
      r := r || '[';
      for j in i + 1 .. i + k loop
        c := substr(w, j, 1);
        r := r || case when c ~ '^[[:alnum:]-]$' or (c = '^' and j = i + 1) then c else '\' || c end;
      end loop;
      r := r || ']';
      i := i + k + 1;
    elsif c ~ '^[[:alnum:]]$' then r := r || c;
    else r := r || '\' || c;
    end if;
    i := i + 1;
  end loop;
  return r || '$';
end $$;
create function tsql.jak(a text, w text) returns boolean language sql immutable strict as 'select a ~* tsql.wzorzec(w)';
create function tsql.niejak(a text, w text) returns boolean language sql immutable strict as 'select not (a ~* tsql.wzorzec(w))';
create operator tsql.~~ (leftarg = text, rightarg = text, function = tsql.jak);
create operator tsql.!~~ (leftarg = text, rightarg = text, function = tsql.niejak);

-- Części dat T-SQL (DATEADD/DATEDIFF/DATEPART dostają je od TlumaczTsql w apostrofach).
create function tsql.czesc(c text) returns text language sql immutable as $$
  select case lower(c) when 'yy' then 'year' when 'yyyy' then 'year' when 'qq' then 'quarter' when 'q' then 'quarter'
    when 'mm' then 'month' when 'm' then 'month' when 'dd' then 'day' when 'd' then 'day' when 'wk' then 'week'
    when 'ww' then 'week' when 'dw' then 'weekday' when 'hh' then 'hour' when 'mi' then 'minute' when 'n' then 'minute'
    when 'ss' then 'second' when 's' then 'second' else lower(c) end $$;
create function tsql.dateadd(c text, n numeric, d timestamp) returns timestamp language sql immutable as $$
  select d + trunc(n)::int * case tsql.czesc(c) when 'year' then interval '1 year' when 'quarter' then interval '3 months'
    when 'month' then interval '1 month' when 'week' then interval '7 days' when 'hour' then interval '1 hour'
    when 'minute' then interval '1 minute' when 'second' then interval '1 second' else interval '1 day' end $$;
-- Liczba zamiast daty = dni od 1900-01-01 (idiom DATEADD(month, DATEDIFF(month, 0, x), 0)).
create function tsql.dateadd(c text, n numeric, d integer) returns timestamp language sql immutable as
  $$ select tsql.dateadd(c, n, timestamp '1900-01-01' + d * interval '1 day') $$;
-- DATEDIFF liczy przekroczone granice części daty.
create function tsql.datediff(c text, a timestamp, b timestamp) returns integer language sql immutable as $$
  select case tsql.czesc(c)
    when 'year' then extract(year from b)::int - extract(year from a)::int
    when 'quarter' then (extract(year from b)::int * 4 + extract(quarter from b)::int) - (extract(year from a)::int * 4 + extract(quarter from a)::int)
    when 'month' then (extract(year from b)::int * 12 + extract(month from b)::int) - (extract(year from a)::int * 12 + extract(month from a)::int)
    when 'week' then ((b::date - extract(dow from b)::int) - (a::date - extract(dow from a)::int)) / 7
    when 'hour' then (extract(epoch from date_trunc('hour', b) - date_trunc('hour', a)) / 3600)::int
    when 'minute' then (extract(epoch from date_trunc('minute', b) - date_trunc('minute', a)) / 60)::int
    when 'second' then extract(epoch from date_trunc('second', b) - date_trunc('second', a))::int
    else b::date - a::date end $$;
create function tsql.datediff(c text, a integer, b timestamp) returns integer language sql immutable as
  $$ select tsql.datediff(c, timestamp '1900-01-01' + a * interval '1 day', b) $$;
-- DATEPART(weekday, x) przy @@DATEFIRST = 7: niedziela = 1.
create function tsql.datepart(c text, d timestamp) returns integer language sql immutable as $$
  select case tsql.czesc(c) when 'weekday' then extract(dow from d)::int + 1 when 'week' then extract(week from d)::int
    else date_part(tsql.czesc(c), d)::int end $$;

-- STUFF: NULL, gdy początek wypada poza tekstem.
create function tsql.stuff(s text, od integer, n integer, r text) returns text language sql immutable strict as
  $$ select case when od < 1 or od > length(s) then null else overlay(s placing r from od for n) end $$;
create function tsql.round(x double precision, n integer) returns double precision language sql immutable as
  $$ select round(x::numeric, n)::double precision $$;
create function tsql.getdate() returns timestamp language sql stable as 'select localtimestamp(3)::timestamp';
create function tsql.eomonth(d timestamp) returns date language sql immutable as
  $$ select (date_trunc('month', d) + interval '1 month - 1 day')::date $$;
create function tsql.iif(w boolean, a anycompatible, b anycompatible) returns anycompatible language sql immutable as
  'select case when w then a else b end';
create function tsql.len(s text) returns integer language sql immutable as 'select length(rtrim(s))';
create function tsql.charindex(a text, s text) returns integer language sql immutable as 'select strpos(s, a)';
create function tsql.year(d timestamp) returns integer language sql immutable as 'select extract(year from d)::int';
create function tsql.month(d timestamp) returns integer language sql immutable as 'select extract(month from d)::int';
create function tsql.day(d timestamp) returns integer language sql immutable as 'select extract(day from d)::int';

create table modeldanychcontainer.dokumenty (
    id                                             integer primary key,
    symbol                                         varchar(255),
    klasadokumentu                                 varchar(255),
    statusdokumentuid                              integer,
    konfiguracjaid                                 uuid,
    podmiotid                                      integer,
    odbiorcaid                                     integer,
    wystawilaosobaid                               integer,
    odebralaosobaid                                integer,
    magazynid                                      integer,
    dokumentmmw_magazyndocelowyid                  integer,
    miejscewprowadzeniaid                          integer,
    kategoriadokumentuid                           integer,
    formaplatnosciid                               integer,
    poziomcenid                                    integer,
    dokument_waluta_id                             uuid,
    dokument_kurswalutydokumentu_id                integer,
    numerwewnetrzny_pelnasygnatura                 varchar(255),
    numerzewnetrzny                                varchar(255),
    datawprowadzenia                               timestamp(3),
    datawydaniawystawienia                         timestamp(3),
    datasprzedazy                                  timestamp(3),
    terminrealizacji                               timestamp(3),
    sposobkorygowania                              integer,
    skutekmagazynowy                               integer,
    dokumenthandlowy_zastepujeinnydokumenthandlowy smallint,
    dokumenthandlowy_sprzedazzaliczkowa            integer,
    dokumentmagazynowy_powstalzhandlowego          smallint,
    wartosc_nettoporabacie                         numeric(19,4),
    wartosc_bruttoporabacie                        numeric(19,4),
    wartosc_vatporabacie                           numeric(19,4),
    sumaplatnoscigotowkowych                       numeric(19,4),
    sumaplatnoscikarta                             numeric(19,4),
    sumaplatnosciodroczonych                       numeric(19,4),
    sumaplatnoscikredytowych                       numeric(19,4),
    sumaprzedplat                                  numeric(19,4),
    uwagi                                          text,
    dokumentkorygowanyid                           integer,
    transakcjahandlowaid                           uuid
);
create table modeldanychcontainer.statusydokumentow (
    id           integer primary key,
    uniewazniony smallint,
    przejsciowy  smallint,
    zamkniety    smallint,
    nazwa        varchar(255)
);
create table modeldanychcontainer.pozycjedokumentu (
    id                        integer primary key,
    dokument_id               integer,
    lp                        integer,
    asortymentaktualnyid      integer,
    asortymentwybranyid       integer,
    rodzajasortymentuid       integer,
    stawkavatid               uuid,
    przyjecie_id              integer,
    ilosc                     numeric(19,4),
    iloscwjednostcebazowej    numeric(19,4),
    cena_nettoporabacie       numeric(19,4),
    cena_rabatprocent         numeric(19,6),
    wartosc_nettoporabacie    numeric(19,4),
    wartosc_bruttoporabacie   numeric(19,4),
    wartosc_vatporabacie      numeric(19,4),
    wartosc_nettoprzedrabatem numeric(19,4),
    kosztdlamarzy             numeric(19,4),
    kosztewidencyjny          numeric(19,4),
    kosztmagazynowy           numeric(19,4),
    jednostkamiaryid          integer
);
create table modeldanychcontainer.pozycjedokumentu_pozycjakorekty (
    id                                integer primary key,
    iloscroznica                      numeric(19,4),
    iloscroznicawjednostcebazowej     numeric(19,4),
    wartoscroznica_nettoporabacie     numeric(19,4),
    wartoscroznica_bruttoporabacie    numeric(19,4),
    wartoscroznica_vatporabacie       numeric(19,4),
    wartoscroznica_nettoprzedrabatem  numeric(19,4),
    kosztdlamarzyroznica              numeric(19,4),
    kosztmagazynowyroznicailosciowa   numeric(19,4),
    kosztmagazynowyroznicawartosciowa numeric(19,4),
    przyczynakorekty_id               integer
);
create table modeldanychcontainer.kursywalutydokumentu (
    id              integer primary key,
    kurs            numeric(19,6),
    liczbajednostek integer
);
create table modeldanychcontainer.tabelakursowwalutpozycje (
    id              integer primary key,
    kurs            numeric(19,6),
    liczbajednostek integer
);
create table modeldanychcontainer.waluty (
    id                uuid primary key,
    symbol            varchar(255),
    kartotekawalut_id integer
);
create table modeldanychcontainer.rodzajeasortymentu (
    id              integer primary key,
    symbol          varchar(255),
    nazwa           varchar(255),
    stanymagazynowe smallint
);
create table modeldanychcontainer.asortymenty (
    id                            integer primary key,
    symbol                        varchar(255),
    nazwa                         varchar(255),
    grupa_id                      integer,
    stawkavatsprzedaz_id          uuid,
    pkwiu                         varchar(255),
    cenaewidencyjna               numeric(19,4),
    liczbadnidorealizacjidostawcy integer,
    isinrecyclebin                smallint,
    rodzajasortymentu_id          integer,
    jednostkamiary_id             integer
);
create table modeldanychcontainer.asortymentyhistoria (
    id     integer primary key,
    symbol varchar(255),
    nazwa  varchar(255)
);
create table modeldanychcontainer.podmioty (
    id                          integer primary key,
    typ                         integer,
    podtyp                      integer,
    nazwaskrocona               varchar(255),
    nip                         varchar(255),
    sygnatura_pelnasygnatura    varchar(255),
    telefon                     varchar(255),
    aktywny                     smallint,
    jednorazowy                 smallint,
    limitkredytukupieckiego     numeric(19,4),
    terminplatnoscisprzedaz     integer,
    datapozyskania              timestamp(3),
    podmiot_region_id           integer,
    podmiot_zrodlopozyskania_id integer,
    podmiot_istotnoscklienta_id integer,
    podmiot_poziomcen_id        integer,
    podmiot_rabat_id            integer
);
create table modeldanychcontainer.firmy (
    firma_podmiot_id integer primary key,
    nazwa            varchar(255)
);
create table modeldanychcontainer.osoby (
    id         integer primary key,
    imie       varchar(255),
    nazwisko   varchar(255),
    podmiot_id integer
);
create table modeldanychcontainer.przedstawiciele (
    osoba_id integer
);
create table modeldanychcontainer.adresy (
    id         integer primary key,
    panstwo_id integer
);
create table modeldanychcontainer.adresy_adrespodmiotu (
    id                           integer primary key,
    podmiotadresupodstawowego_id integer
);
create table modeldanychcontainer.adresyszczegoly (
    adres_id       integer,
    ulica          varchar(255),
    nrdomu         varchar(255),
    nrlokalu       varchar(255),
    kodpocztowy    varchar(255),
    miejscowosc    varchar(255),
    wojewodztwo_id integer
);
create table modeldanychcontainer.wojewodztwa (
    id    integer primary key,
    nazwa varchar(255)
);
create table modeldanychcontainer.panstwa (
    id    integer primary key,
    nazwa varchar(255)
);
create table modeldanychcontainer.regiony (
    id    integer primary key,
    nazwa varchar(255)
);
create table modeldanychcontainer.zrodlapozyskania (
    id    integer primary key,
    nazwa varchar(255)
);
create table modeldanychcontainer.istotnosciklienta (
    id    integer primary key,
    nazwa varchar(255)
);
create table modeldanychcontainer.branze (
    id    integer primary key,
    nazwa varchar(255)
);
create table modeldanychcontainer.grupy (
    id    integer primary key,
    nazwa varchar(255)
);
create table modeldanychcontainer.cechy (
    id    integer primary key,
    nazwa varchar(255)
);
create table modeldanychcontainer.poziomycen (
    id    integer primary key,
    nazwa varchar(255)
);
create table modeldanychcontainer.magazyny (
    id    integer primary key,
    nazwa varchar(255)
);
create table modeldanychcontainer.kategoriedokumentow (
    id    integer primary key,
    nazwa varchar(255)
);
create table modeldanychcontainer.opiekunowiepodmiotu (
    id                             integer primary key,
    podmiotopiekunapodstawowego_id integer,
    uzytkownikid                   uuid
);
create table modeldanychcontainer.uzytkownicy (
    id             uuid primary key,
    nazwa          varchar(255),
    login          varchar(255),
    ukryty         smallint,
    osoba_id       integer,
    isinrecyclebin smallint
);
create table modeldanychcontainer.rabaty (
    id         integer primary key,
    nazwa      varchar(255),
    procentowy smallint,
    procent    numeric(19,6)
);
create table modeldanychcontainer.kontakty (
    id         integer primary key,
    podmiot_id integer,
    rodzaj_id  integer,
    podstawowy smallint,
    wartosc    varchar(255)
);
create table modeldanychcontainer.podmiotgrupa (
    podmioty_id integer,
    grupy_id    integer
);
create table modeldanychcontainer.cechapodmiot (
    podmioty_id integer,
    cechy_id    integer
);
create table modeldanychcontainer.branzapodmiot (
    podmioty_id integer,
    branze_id   integer
);
create table modeldanychcontainer.grupyasortymentu (
    id             integer primary key,
    nazwa          varchar(255),
    isinrecyclebin smallint
);
create table modeldanychcontainer.cechyasortymentu (
    id             integer primary key,
    nazwa          varchar(255),
    isinrecyclebin smallint
);
create table modeldanychcontainer.cechyasortymentuasortyment (
    asortymenty_id integer,
    cechy_id       integer
);
create table modeldanychcontainer.daneasortymentudlapodmiotow (
    podmiot_id                                integer,
    rola                                      integer,
    asortymentdlaktoregodostawcapodstawowy_id integer,
    cenadeklarowana                           numeric(19,4),
    cenabrutto                                smallint,
    asortyment_id                             integer,
    waluta_id                                 uuid
);
create table modeldanychcontainer.jednostkiorganizacyjne (
    id     integer primary key,
    symbol varchar(255),
    opis   varchar(255)
);
create table modeldanychcontainer.formyplatnosci (
    id      integer primary key,
    nazwa   varchar(255),
    aktywna smallint
);
create table modeldanychcontainer.stawkivat (
    id                    uuid primary key,
    symbol                varchar(255),
    nazwa                 varchar(255),
    kolejnoscdlasprzedazy integer,
    stawka                numeric(19,6)
);
create table modeldanychcontainer.transakcjehandlowe (
    id                      uuid primary key,
    nazwa                   varchar(255),
    symbol                  varchar(255),
    rodzaj                  integer,
    rodzajoperacjihandlowej integer,
    kolejnosc               integer
);
create table modeldanychcontainer.konfiguracje (
    id    uuid primary key,
    nazwa varchar(255)
);
create table modeldanychcontainer.dokumentdokument (
    dokumentyrealizowane_id integer,
    dokumentyrealizujace_id integer
);
create table modeldanychcontainer.rozrachunki (
    id                         integer primary key,
    typ                        integer,
    zrodlo                     integer,
    podmiot_id                 integer,
    dokument_id                integer,
    podtyp_id                  integer,
    waluta_id                  uuid,
    tabelakursowwalutpozycjaid integer,
    datadokumentuzrodlowego    timestamp(3),
    dokumentzrodlowy           varchar(255)
);
create table modeldanychcontainer.podtypyrozrachunkow (
    id           integer primary key,
    rodzaj       integer,
    magazynwalut smallint,
    rodzajrk     integer
);
create table modeldanychcontainer.pozycjeharmonogramowrozrachunkow (
    id                 integer primary key,
    rozrachunek_id     integer,
    liczbaporzadkowa   integer,
    terminplatnosci    timestamp(3),
    kwotanierozliczona numeric(19,4),
    kwota              numeric(19,4)
);
create table modeldanychcontainer.pozycjerozliczen (
    id                                integer primary key,
    rozliczenie_id                    integer,
    pozycjaharmonogramurozrachunku_id integer,
    kwota                             numeric(19,4)
);
create table modeldanychcontainer.rozliczenia (
    id                integer primary key,
    sesja_id          integer,
    datarozliczenia   timestamp(3),
    rodzajrozliczenia integer
);
create table modeldanychcontainer.sesjerozliczeniowe (
    id     integer primary key,
    status integer,
    typ    integer
);
create table modeldanychcontainer.platnoscidokumentow (
    pozycjaharmonogramurozrachunku_id integer,
    rodzajplatnosci                   integer
);
create table modeldanychcontainer.partie (
    id           integer primary key,
    przyjecie_id integer,
    numer        varchar(255),
    komentarz    varchar(255),
    termin       timestamp(3)
);
create table modeldanychcontainer.przyjecia (
    id                integer primary key,
    kosztpierwotny_id integer
);
create table modeldanychcontainer.kosztyzakupu (
    id                            integer primary key,
    przyjeciedlaktoregokorekta_id integer,
    lp                            integer,
    wartosc                       numeric(19,4),
    kurs                          numeric(19,6),
    ilosc                         numeric(19,4)
);
create table modeldanychcontainer.kosztydodatkowe (
    przyjecie_id integer,
    wartosc      numeric(19,4),
    kurs         numeric(19,6)
);
create table modeldanychcontainer.przychody (
    id                  integer primary key,
    partia_id           integer,
    magazyn_id          integer,
    asortyment_id       integer,
    ilosc               numeric(19,4),
    data                timestamp(3),
    zwrot_id            integer,
    pozycjadokumentu_id integer
);
create table modeldanychcontainer.rozchody (
    przychodzrodlowy_id integer,
    wydanie_id          integer,
    asortyment_id       integer,
    ilosc               numeric(19,4)
);
-- Tabele, których używają Zrodla (nazwy wybrane przy Zrodla; ich kolumny w tabelach wyżej: dokumenty.dokumentkorygowanyid,
-- dokumenty.transakcjahandlowaid, pozycjedokumentu.jednostkamiaryid, asortymenty.rodzajasortymentu_id i jednostkamiary_id,
-- daneasortymentudlapodmiotow.asortyment_id i waluta_id, pozycjeharmonogramowrozrachunkow.kwota, przychody.pozycjadokumentu_id)
create table modeldanychcontainer.jednostkimiar (
    id     integer primary key,
    symbol varchar(255)
);
create table modeldanychcontainer.cenyasortymentu (
    id               integer primary key,
    asortyment_id    integer,
    poziomcen_id     integer,
    cenanetto        numeric(19,4),
    cenabrutto       numeric(19,4),
    cenakalkulacyjna numeric(19,4)
);
create table modeldanychcontainer.kodykreskowe (
    id            integer primary key,
    asortyment_id integer,
    kod           varchar(255),
    podstawowy    smallint
);
create table modeldanychcontainer.metadanerekordow (
    dokument_id            integer,
    asortyment_id          integer,
    utworzonooperatornazwa varchar(255),
    utworzono              timestamp(3)
);
create table modeldanychcontainer.normyzapasow (
    asortyment_id integer,
    magazyn_id    integer,
    minimum       numeric(19,4),
    optimum       numeric(19,4)
);
create table modeldanychcontainer.przyczynykorekt (
    id    integer primary key,
    nazwa varchar(255)
);
