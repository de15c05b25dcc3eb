/*
 * Evaluates a fixed set of named formulas against a loosely typed input dictionary and returns,
 * for each, a dictionary with the keys formula_id, gate and value. Numeric formulas read their
 * fields through Number, which accepts any value whose invariant-culture text parses as a double.
 * Flag formulas go through GateFromInputs, which turns one field into BLOCK or PASS. An absent,
 * null or unparseable required field, or a zero stop price, returns Missing instead, with a fixed
 * DATA_MISSING gate text and a null value. The class holds no state.
 */
using System.Globalization;

namespace QuantEngine.Core.Domain;

public static class FormulaCanonicalCoverage
{
    public static Dictionary<string, object?> AntiChaseV1(IReadOnlyDictionary<string, object?> input)
    {
        var velocity = Number(input, "velocity_1d");
        var threshold = Number(input, "velocity_threshold");
        if (!velocity.HasValue || !threshold.HasValue) return Missing("ANTI_CHASE_V1");
        // Blocks only when velocity strictly exceeds the threshold; equal values pass.
        return Result("ANTI_CHASE_V1", velocity.Value > threshold.Value ? "BLOCK" : "PASS", velocity.Value);
    }
    public static Dictionary<string, object?> CashRecoveryV1(IReadOnlyDictionary<string, object?> input)
    {
        var shortfall = Number(input, "cash_shortfall_krw"); var recovered = Number(input, "recovered_krw");
        if (!shortfall.HasValue || !recovered.HasValue) return Missing("CASH_RECOVERY_V1");
        // A recovered amount equal to the shortfall counts as PASS; anything less gives LIMITED
        // rather than BLOCK.
        return Result("CASH_RECOVERY_V1", recovered.Value >= shortfall.Value ? "PASS" : "LIMITED", recovered.Value);
    }
    /// <summary>
    /// These four flag-based formulas report a null value.
    /// </summary>
    public static Dictionary<string, object?> ComprehensiveProposalV1(IReadOnlyDictionary<string, object?> input) => GateFromInputs("COMPREHENSIVE_PROPOSAL_V1", input, "proposal_gate");
    public static Dictionary<string, object?> DfgV1(IReadOnlyDictionary<string, object?> input) => GateFromInputs("DFG_V1", input, "cycle_detected");
    public static Dictionary<string, object?> IntradayV1(IReadOnlyDictionary<string, object?> input) => GateFromInputs("INTRADAY_V1", input, "intraday_restriction_gate");
    public static Dictionary<string, object?> PortfolioHealthV1(IReadOnlyDictionary<string, object?> input) => GateFromInputs("PORTFOLIO_HEALTH_V1", input, "portfolio_health_label");
    public static Dictionary<string, object?> RsV2Fusion(IReadOnlyDictionary<string, object?> input)
    {
        var rs = Number(input, "rs_v2_score"); var tech = Number(input, "technical_score");
        if (!rs.HasValue || !tech.HasValue) return Missing("RS_V2_FUSION");
        // Unweighted mean of the two scores: rs -10 and technical 6 give -2, which blocks, while a
        // mean of exactly zero passes.
        var score = (rs.Value + tech.Value) / 2;
        return Result("RS_V2_FUSION", score >= 0 ? "PASS" : "BLOCK", score);
    }
    public static Dictionary<string, object?> StopBreachV1(IReadOnlyDictionary<string, object?> input)
    {
        var price = Number(input, "current_price"); var stop = Number(input, "stop_loss_price"); var threshold = Number(input, "gap_threshold");
        // A zero stop price counts as missing data, which keeps the division below from giving an
        // infinite or NaN ratio.
        if (!price.HasValue || !stop.HasValue || !threshold.HasValue || stop.Value == 0) return Missing("STOP_BREACH_V1");
        // Breach is the fractional drop below the stop: stop 10000 and price 9500 give 0.05, which
        // with threshold 0.03 triggers an immediate exit; a price above the stop gives a negative
        // ratio and passes.
        var breach = (stop.Value - price.Value) / stop.Value; return Result("STOP_BREACH_V1", breach >= threshold.Value ? "BREACH_IMMEDIATE_EXIT" : "PASS", breach);
    }
    public static Dictionary<string, object?> TickNormV1(IReadOnlyDictionary<string, object?> input)
    {
        var price = Number(input, "price"); if (!price.HasValue) return Missing("TICK_NORM_V1");
        // Never blocks; the value is whatever KrxTickNormalizer.NormalizeTick returns for the
        // price.
        return Result("TICK_NORM_V1", "PASS", KrxTickNormalizer.NormalizeTick(price.Value));
    }
    private static Dictionary<string, object?> GateFromInputs(string id, IReadOnlyDictionary<string, object?> input, string field, bool invert = false)
    {
        if (!input.TryGetValue(field, out var value) || value is null) return Missing(id);
        // Matching is case-insensitive, so a boolean true (text "True") or the string "block" both
        // block, while every other non-null value, such as "false" or a label, passes.
        var gate = string.Equals(value.ToString(), "BLOCK", StringComparison.OrdinalIgnoreCase) || string.Equals(value.ToString(), "true", StringComparison.OrdinalIgnoreCase);
        if (invert) gate = !gate;
        return Result(id, gate ? "BLOCK" : "PASS", null);
    }
    private static Dictionary<string, object?> Missing(string id) => new() { ["formula_id"] = id, ["gate"] = "DATA_MISSING — 하네스 업데이트 필요", ["value"] = null };
    private static Dictionary<string, object?> Result(string id, string gate, double? value) => new() { ["formula_id"] = id, ["gate"] = gate, ["value"] = value };
    private static double? Number(IReadOnlyDictionary<string, object?> input, string key)
    {
        if (!input.TryGetValue(key, out var value) || value is null) return null;
        // Values go through invariant-culture text, so numbers and numeric strings both work;
        // NumberStyles.Float allows signs, decimals and exponents but not thousands separators, so
        // "1,000" fails to parse and is reported as missing.
        return double.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) ? parsed : null;
    }
}
