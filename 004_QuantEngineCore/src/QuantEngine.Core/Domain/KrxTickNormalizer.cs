/*
 * Rounds a KRW price to the nearest valid tick, with the tick size chosen from price bands; ties
 * round up.
 */
namespace QuantEngine.Core.Domain
{
    public static class KrxTickNormalizer
    {
        /// <summary>
        /// Each limit is an exclusive upper bound, so 2,000 falls in the 5-won band and 500,000 in
        /// the 1,000-won band.
        /// </summary>
        private static readonly (double limit, int unit)[] KrxTickTable = new[]
        {
            (2000.0, 1),
            (5000.0, 5),
            (20000.0, 10),
            (50000.0, 50),
            (200000.0, 100),
            (500000.0, 500),
            (double.PositiveInfinity, 1000)
        };

        public static int GetTickUnit(double price)
        {
            foreach (var (limit, unit) in KrxTickTable)
            {
                if (price < limit)
                    return unit;
            }
            // Reached only for NaN, which fails every comparison in the table.
            return 1000;
        }

        /// <summary>
        /// The band comes from the unrounded price: 52,340 → tick 100 → 52,300, 52,350 → 52,400,
        /// and 4,998 → tick 5 → 5,000.
        /// </summary>
        public static double NormalizeTick(double price)
        {
            if (price <= 0) return 0;
            int unit = GetTickUnit(price);
            double remainder = price % unit;
            if (remainder == 0) return price;
            if (remainder >= unit / 2.0)
                return price + (unit - remainder);
            return price - remainder;
        }
    }
}
