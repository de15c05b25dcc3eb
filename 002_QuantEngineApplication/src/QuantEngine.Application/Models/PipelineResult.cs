/*
 * Mutable result shapes for a multi-step pipeline, where each step records its name, success,
 * error text and elapsed time, and the whole run adds a total time and a gate.
 */
namespace QuantEngine.Application.Models;

public class PipelineStepResult
{
    public string StepName { get; set; } = string.Empty;
    public bool Success { get; set; }
    public string ErrorMessage { get; set; } = string.Empty;
    public double ElapsedMilliseconds { get; set; }
}

public class PipelineResult
{
    public List<PipelineStepResult> Steps { get; set; } = new();
    public double TotalElapsedMilliseconds { get; set; }
    /// <summary>
    /// A new result reports FAIL until its gate is set to something else.
    /// </summary>
    public string Gate { get; set; } = "FAIL";
}
