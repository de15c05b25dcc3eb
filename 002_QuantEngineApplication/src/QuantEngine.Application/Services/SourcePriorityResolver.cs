/*
 * Orders the price sources for one ticker. The JSON source is always listed. KIS goes in front
 * when live KIS is enabled and its status is OK, and Naver is appended when it is requested and
 * its status is OK or DATA_MISSING. For example, with both accepted the order is kis_open_api,
 * gathertradingdata_json, naver_finance.
 */
using QuantEngine.Core.Models;

namespace QuantEngine.Application.Services;

public class SourcePriorityResolver
{
    public (List<string> SourcePriority, Dictionary<string, object?> Audit) ResolveSourcePriority(
        string ticker,
        PriceSourceResult? kis,
        PriceSourceResult? naver,
        bool includeNaver = false,
        bool includeLiveKis = true)
    {
        var sourcePriority = new List<string> { "gathertradingdata_json" };
        var audit = new Dictionary<string, object?>
        {
            ["ticker"] = ticker,
            ["source_priority"] = new List<string>()
        };

        if (includeLiveKis)
        {
            if (kis?.Status == "OK")
            {
                sourcePriority.Insert(0, "kis_open_api");
                audit["kis"] = kis;
            }
        }

        if (includeNaver && naver is not null)
        {
            if (naver.Status == "OK" || naver.Status == "DATA_MISSING")
            {
                sourcePriority.Add("naver_finance");
                audit["naver"] = naver;
            }
        }

        // The audit entry and the returned list are the same instance, so changing one changes the
        // other.
        audit["source_priority"] = sourcePriority;
        return (sourcePriority, audit);
    }
}
