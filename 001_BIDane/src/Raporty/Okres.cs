/*
 * Represents a half-open date range: Od is inclusive, Do is exclusive, and both are cut to
 * midnight. It derives preset ranges, the preceding range and the same range a year earlier.
 * Labels show the inclusive last day, DoWlacznie.
 */
using System;


namespace BI.Dane.Raporty
{
    public class Okres
    {
        public DateTime Od { get; set; }   // włącznie
        public DateTime Do { get; set; }   // wyłącznie (Od <= x < Do)

        public Okres() { }
        /// <summary>
        /// Any time of day is dropped, so a DateTime with a time part still gives whole-day bounds.
        /// </summary>
        public Okres(DateTime od, DateTime doWylacznie) { Od = od.Date; Do = doWylacznie.Date; }

        /// <summary>Ostatni dzień okresu włącznie – do etykiet.</summary>
        public DateTime DoWlacznie => Do.AddDays(-1);

        /// <summary>
        /// Counts the whole days between the bounds, never fewer than one, so an empty or inverted
        /// range counts as one day.
        /// </summary>
        public int LiczbaDni => Math.Max(1, (int)(Do - Od).TotalDays);

        public override string ToString()
        {
            var kultura = System.Globalization.CultureInfo.CurrentCulture;
            return $"{Od.ToString("d", kultura)} – {DoWlacznie.ToString("d", kultura)}";
        }

        /// <summary>Bezpośrednio poprzedzający okres o tej samej długości.</summary>
        public Okres Poprzedni()
        {
            // gdy okres to pełne miesiące, poprzedni = tyle samo miesięcy wcześniej.
            if (Od.Day == 1 && Do.Day == 1)
            {
                // For example, 1 March to 1 April gives one month, so the previous range is 1
                // February to 1 March, whatever the day counts of those months.
                int miesiecy = (Do.Year - Od.Year) * 12 + (Do.Month - Od.Month);
                // A zero or negative month count, such as when Od equals Do, falls through to the
                // day-based rule.
                if (miesiecy > 0) return new Okres(Od.AddMonths(-miesiecy), Od);
            }
            // Shifts back by the day count. For example, 11th to 21st is 10 days, so the previous
            // range is 1st to 11th.
            return new Okres(Od.AddDays(-LiczbaDni), Od);
        }

        /// <summary>Ten sam okres rok wcześniej (sezonowość).</summary>
        public Okres RokWczesniej() => new Okres(Od.AddYears(-1), Do.AddYears(-1));

        public static Okres ZPresetu(EPresetOkresu preset, DateTime dzis)
        {
            dzis = dzis.Date;
            switch (preset)
            {
                case EPresetOkresu.Dzis:         return new Okres(dzis, dzis.AddDays(1));
                case EPresetOkresu.Wczoraj:      return new Okres(dzis.AddDays(-1), dzis);
                case EPresetOkresu.TenTydzien:
                    // DayOfWeek counts from Sunday = 0. Adding 6 modulo 7 makes Monday 0 and
                    // Sunday 6, so a Sunday belongs to the week that began six days earlier.
                    int dniOdPoniedzialku = ((int)dzis.DayOfWeek + 6) % 7;  // poniedziałek = 0
                    var pon = dzis.AddDays(-dniOdPoniedzialku);
                    return new Okres(pon, pon.AddDays(7));
                case EPresetOkresu.TenMiesiac:   { var p = new DateTime(dzis.Year, dzis.Month, 1); return new Okres(p, p.AddMonths(1)); }
                // The quarter index comes from the month. For example, August gives (8 - 1) / 3 =
                // 2, so the quarter starts in month 7.
                case EPresetOkresu.TenKwartal:   { int k = (dzis.Month - 1) / 3; var p = new DateTime(dzis.Year, k * 3 + 1, 1); return new Okres(p, p.AddMonths(3)); }
                case EPresetOkresu.TenRok:       return new Okres(new DateTime(dzis.Year, 1, 1), new DateTime(dzis.Year + 1, 1, 1));
                // The 29 days before today plus today make 30 days; the 90- and 365-day presets
                // follow the same pattern.
                case EPresetOkresu.Ostatnie30Dni:  return new Okres(dzis.AddDays(-29), dzis.AddDays(1));
                case EPresetOkresu.Ostatnie90Dni:  return new Okres(dzis.AddDays(-89), dzis.AddDays(1));
                case EPresetOkresu.Ostatnie365Dni: return new Okres(dzis.AddDays(-364), dzis.AddDays(1));
                case EPresetOkresu.PoprzedniMiesiac: { var p = new DateTime(dzis.Year, dzis.Month, 1); return new Okres(p.AddMonths(-1), p); }
                case EPresetOkresu.PoprzedniRok:     return new Okres(new DateTime(dzis.Year - 1, 1, 1), new DateTime(dzis.Year, 1, 1));
                // Any other preset, including a custom one, yields the year so far, up to and
                // including today.
                default:                        return new Okres(new DateTime(dzis.Year, 1, 1), dzis.AddDays(1));
            }
        }

        /// <summary>
        /// Returns display names for presets; any value not listed reads as a custom range.
        /// </summary>
        public static string NazwaPresetu(EPresetOkresu p)
        {
            switch (p)
            {
                case EPresetOkresu.Dzis:     return "Dziś";
                case EPresetOkresu.Wczoraj:  return "Wczoraj";
                case EPresetOkresu.TenTydzien: return "Ten tydzień";
                case EPresetOkresu.TenMiesiac: return "Ten miesiąc";
                case EPresetOkresu.TenKwartal: return "Ten kwartał";
                case EPresetOkresu.TenRok:     return "Ten rok";
                case EPresetOkresu.Ostatnie30Dni:  return "Ostatnie 30 dni";
                case EPresetOkresu.Ostatnie90Dni:  return "Ostatnie 90 dni";
                case EPresetOkresu.Ostatnie365Dni: return "Ostatnie 365 dni";
                case EPresetOkresu.PoprzedniMiesiac: return "Poprzedni miesiąc";
                case EPresetOkresu.PoprzedniRok:     return "Poprzedni rok";
                default:                 return "Własny zakres";
            }
        }

        /// <summary>Najmniejsza data typu datetime w SQL Server.</summary>
        public static readonly DateTime MinSql = new DateTime(1753, 1, 1);
        /// <summary>Zakres dat wybieranych w panelu.</summary>
        public static readonly DateTime MinWyboru = new DateTime(1900, 1, 1);
        public static readonly DateTime MaxWyboru = new DateTime(2100, 12, 31);
    }
}
