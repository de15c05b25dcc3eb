/*
 * Builds the harness dictionary handed on to later steps. It copies the raw harness, overrides
 * total asset with a positive value parsed from the total_asset_krw setting, then fills every
 * absent key from a fixed field list with a default. Keys already present in the raw harness keep
 * their values, except the two total-asset keys when the setting yields a positive number. The
 * caller's dictionary is not modified.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using QuantEngine.Core.Models;

namespace QuantEngine.Core.Domain
{
    public static class HarnessInjector
    {
        /// <summary>
        /// Every key here is present in the output; keys without a specific default in the switch
        /// below get the string "n/a".
        /// </summary>
        private static readonly string[] QuantFields = new[]
        {
            "total_asset_krw",
            "total_asset",
            "data_freshness_status",
            "intraday_scope",
            "ratchet_stage",
            "sell_price_sanity",
            "cash_recovery_plan",
            "semiconductor_cluster",
            "position_count_gate",
            "heat_concentration",
            "anti_chasing_velocity",
            "distribution_sell_detector",
            "pre_distribution_warning",
            "trade_quality",
            "sfg_scaler_mrs",
            "sfg_scaler_cla",
            "velocity_v1",
            "profit_lock_stage",
            "anti_chasing_velocity_v1",
            "pullback_entry_trigger_v1",
            "sell_price_sanity_v1",
            "tick_normalizer_v1",
            "cash_recovery_optimizer_v1",
            "profit_ratchet_tiered_v2",
            "timing_action",
            "allowed_action",
            "ss001_total",
            "flow_credit",
            "leader_total",
            "rw_partial",
            "profit_pct",
            "days_to_time_stop",
            "weight_pct",
            "ac_gate",
            "liquidity_status",
            "spread_status",
            "dart_risk",
            "missing_fields",
            "final_action",
            "priority_score",
            "action_priority",
            "decision_source",
            "min_cash_pct",
            "target_cash_pct",
            "shortfall_min_krw",
            "shortfall_target_krw",
            "expected_recovery_krw",
            "items_needed",
            "shortfall_met",
            "mrs_score",
            "cla_score",
            "ap_pnl_gate",
            "sa_alpha_quality",
            "sa_failure_gate",
            "sa_lifecycle_gate",
            "vix_index",
            "kospi_index",
            "kosdaq_index"
        };

        public static Dictionary<string, object> InjectComputedHarness(
            Dictionary<string, object> rawHarness,
            IEnumerable<AccountSnapshot> snapshots,
            IEnumerable<Setting> settings)
        {
            // The copy holds the same entries, so adding or replacing keys leaves rawHarness
            // untouched, though any mutable values are shared.
            var injected = new Dictionary<string, object>(rawHarness);

            // 1. Extract total_asset from settings if available
            double parsedTotalAsset = 0;
            // Accepts a JSON number or a numeric JSON string. If several settings carry this key,
            // the last parsable one wins, and malformed JSON is ignored by the empty catch.
            foreach (var setting in settings)
            {
                if (setting.Key == "total_asset_krw")
                {
                    try
                    {
                        var doc = JsonSerializer.Deserialize<JsonElement>(setting.ValueJson);
                        if (doc.ValueKind == JsonValueKind.Number && doc.TryGetDouble(out double val))
                        {
                            parsedTotalAsset = val;
                        }
                        else if (doc.ValueKind == JsonValueKind.String && double.TryParse(doc.GetString(), out double val2))
                        {
                            parsedTotalAsset = val2;
                        }
                    }
                    catch { }
                }
            }

            // Overrides both keys even when the raw harness had them; a zero or negative result
            // leaves the raw values in place.
            if (parsedTotalAsset > 0)
            {
                injected["total_asset_krw"] = parsedTotalAsset;
                injected["total_asset"] = parsedTotalAsset;
            }

            // 2. Default metrics placeholders if absent
            injected.TryAdd("data_freshness_status", "FRESH");
            // TryAdd keeps existing values, and because these two keys also appear in QuantFields,
            // adding them first stops the loop from filling them with "n/a".
            injected.TryAdd("intraday_scope", "INTRADAY_ACTIVE");

            foreach (var field in QuantFields)
            {
                if (!injected.ContainsKey(field))
                {
                    // Numeric and boolean fields get typed defaults such as 0.0, 1.0 or true, and
                    // the rest get strings. The total-asset keys fall to "n/a" when still absent,
                    // so those keys may hold either a number or a string.
                    injected[field] = field switch
                    {
                        "ratchet_stage" => "NORMAL",
                        "sell_price_sanity" => "PASS",
                        "cash_recovery_plan" => "NO_PLAN_REQUIRED",
                        "semiconductor_cluster" => "PASS",
                        "position_count_gate" => "PASS",
                        "heat_concentration" => 0.0,
                        "anti_chasing_velocity" => "CLEAR",
                        "distribution_sell_detector" => "PASS",
                        "pre_distribution_warning" => "PASS",
                        "trade_quality" => "GOOD",
                        "sfg_scaler_mrs" => 1.0,
                        "sfg_scaler_cla" => 1.0,
                        "min_cash_pct" => 5.0,
                        "target_cash_pct" => 10.0,
                        "shortfall_met" => true,
                        "mrs_score" => 5.0,
                        "cla_score" => 60.0,
                        _ => "n/a"
                    };
                }
            }

            return injected;
        }
    }
}
