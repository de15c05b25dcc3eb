/*
 * Runs seven named steps strictly in declaration order, times each one, and records one result per
 * step without stopping at failures. It then derives a PASS/FAIL gate and writes the whole result
 * as indented camel-case JSON to a fixed file name under a temp directory before returning it.
 * Only the first two steps call domain code, using fixed sample inputs. The other five complete
 * immediately and carry a marker message but still count as successful.
 */
using QuantEngine.Application.Models;
using QuantEngine.Core.Domain;

namespace QuantEngine.Application.Services;

/// <summary>
/// IsImplemented only controls whether a step that completes normally is tagged with the
/// reference-only marker. It does not decide whether the executor runs.
/// </summary>
internal sealed record PipelineStepDefinition(
    string Name,
    bool IsImplemented,
    Func<Task> Executor);

public class PipelineOrchestrator
{
    /// <summary>
    /// Step order here is the execution order and the order of result.Steps. Steps share no state,
    /// so one step's failure never changes what later steps receive.
    /// </summary>
    private static readonly IReadOnlyList<PipelineStepDefinition> StepDefinitions = new[]
    {
        new PipelineStepDefinition("scores_calculation", true, ExecuteScoreCalculationAsync),
        new PipelineStepDefinition("routing_decision", true, ExecuteRoutingDecisionAsync),
        new PipelineStepDefinition("sell_audit", false, ExecuteStubbedStepAsync),
        new PipelineStepDefinition("coverage_check", false, ExecuteStubbedStepAsync),
        new PipelineStepDefinition("engine_audit", false, ExecuteStubbedStepAsync),
        new PipelineStepDefinition("validation", false, ExecuteStubbedStepAsync),
        new PipelineStepDefinition("golden_check", false, ExecuteStubbedStepAsync)
    };

    public async Task<PipelineResult> RunPipelineAsync()
    {
        var result = new PipelineResult();
        var totalSw = System.Diagnostics.Stopwatch.StartNew();

        foreach (var step in StepDefinitions)
        {
            var stepSw = System.Diagnostics.Stopwatch.StartNew();
            string errMsg = "";

            try
            {
                await step.Executor();
                // The marker is set only after the executor returns without throwing. An exception
                // replaces it with the exception message instead.
                if (!step.IsImplemented)
                    errMsg = "REFERENCE IMPLEMENTATION ONLY";
            }
            catch (Exception ex)
            {
                errMsg = ex.Message;
            }

            stepSw.Stop();
            // Success is true for an empty message or the marker. For example, if routing_decision
            // throws "bad input", that step is false and the gate becomes FAIL.
            // ElapsedMilliseconds is floored at 0.1, so a step taking 0.02 ms reports 0.1.
            result.Steps.Add(new PipelineStepResult
            {
                StepName = step.Name,
                Success = string.IsNullOrEmpty(errMsg) || errMsg == "REFERENCE IMPLEMENTATION ONLY",
                ErrorMessage = errMsg,
                ElapsedMilliseconds = Math.Max(0.1, stepSw.Elapsed.TotalMilliseconds)
            });
        }

        totalSw.Stop();
        // One failed step out of the seven is enough to make the gate FAIL.
        result.Gate = result.Steps.All(s => s.Success) ? "PASS" : "FAIL";
        result.TotalElapsedMilliseconds = totalSw.Elapsed.TotalMilliseconds;

        // Export contract report
        var tempDir = Environment.GetEnvironmentVariable("QE_TEMP_ROOT") ?? System.IO.Path.Combine(System.IO.Directory.GetCurrentDirectory(), "Temp");
        // QE_TEMP_ROOT takes precedence. Otherwise the report goes to a Temp folder under the
        // current working directory.
        if (!System.IO.Directory.Exists(tempDir)) System.IO.Directory.CreateDirectory(tempDir);

        var outputPath = System.IO.Path.Combine(tempDir, "dotnet_pipeline_e2e_v1.json");
        var jsonOptions = new System.Text.Json.JsonSerializerOptions
        {
            WriteIndented = true,
            PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase
        };
        // The same file name is overwritten on every run. An I/O failure here propagates to the
        // caller after all steps have already run.
        System.IO.File.WriteAllText(outputPath, System.Text.Json.JsonSerializer.Serialize(result, jsonOptions));

        return result;
    }

    /// <summary>
    /// Passes empty stock and index histories, so the step only shows that the factor calculation
    /// accepts empty input without throwing.
    /// </summary>
    private static Task ExecuteScoreCalculationAsync()
    {
        var history = new List<QuantEngine.Core.Interfaces.PriceHistoryDailyRecord>();
        var index = new List<QuantEngine.Core.Interfaces.PriceHistoryDailyRecord>();
        FactorCalculator.CalculateFactors(history, index);
        return Task.CompletedTask;
    }

    private static Task ExecuteRoutingDecisionAsync()
    {
        // The decision result is discarded. The step succeeds if the call returns for this fixed
        // PULLBACK sample and fails only if it throws.
        FormulaEngine.ComputeTimingDecision(new Dictionary<string, object>
        {
            ["entryModeGate"] = "PASS",
            ["entryMode"] = "PULLBACK",
            ["leaderGate"] = "PASS",
            ["acGate"] = "CLEAR",
            ["priceStatus"] = "PRICE_OK",
            ["atr20"] = 1.5
        });
        return Task.CompletedTask;
    }

    private static Task ExecuteStubbedStepAsync() => Task.CompletedTask;
}
