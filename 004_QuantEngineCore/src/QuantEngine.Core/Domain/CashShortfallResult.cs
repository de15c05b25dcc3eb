/*
 * Cash held at D2 as a percent of total asset, the target percent, and the KRW gaps to the floor
 * and to the target.
 */
namespace QuantEngine.Core.Domain
{
    public class CashShortfallResult
    {
        public double CashCurrentPctD2 { get; set; }
        public double CashTargetPct { get; set; }
        public double CashShortfallMinKrw { get; set; }
        public double CashShortfallTargetKrw { get; set; }
    }
}
