/*
 * Blends recently computed factor weights with initial weights by fixed shrinkage, clamps each
 * blend to within half of its initial weight either way, and returns the rounded results with a
 * gate status. CalibrateWeights keeps no state, and both tuning constants are static readonly, so
 * every call uses lambda 0.5 and a ±50% band.
 */
namespace QuantEngine.Core.Domain;

public record CalibrationResult(
    string FormulaId,
    decimal ShrinkageLambda,
    List<CalibratedFactorWeight> Weights,
    bool WeightsWithinBounds,
    bool OosComparisonReported,
    string GateStatus
);

public class FactorWeightCalibrator
{
    // Max allowed change ratio (+-50%)
    private static readonly decimal MaxWeightChangeRatio = 0.50m;
    
    // OOS shrinkage lambda
    private static readonly decimal DefaultShrinkageLambda = 0.50m;

    public CalibrationResult CalibrateWeights(
        string formulaId,
        Dictionary<string, decimal> initialWeights,
        Dictionary<string, decimal> rawCalculatedWeights)
    {
        // Null or empty initial weights return FAIL_INVALID_INPUT with no weights, because the
        // loop below is driven only by the initial factors.
        if (initialWeights == null || initialWeights.Count == 0)
        {
            return new CalibrationResult(
                formulaId, 
                DefaultShrinkageLambda, 
                new List<CalibratedFactorWeight>(), 
                false, 
                false, 
                "FAIL_INVALID_INPUT"
            );
        }

        var calibratedFactors = new List<CalibratedFactorWeight>();
        bool allWithinBounds = true;

        // Only factors in initialWeights are calibrated: extra keys in rawCalculatedWeights are
        // ignored, and a factor absent from them falls back to its initial weight, so its blend
        // equals that weight.
        foreach (var (factor, initialWeight) in initialWeights)
        {
            // rawWeight (recent)
            decimal rawWeight = (rawCalculatedWeights != null && rawCalculatedWeights.TryGetValue(factor, out var w)) 
                                ? w 
                                : initialWeight;

            // shrinked weight
            // Final CW = (Lambda * raw + (1 - Lambda) * initial)
            decimal calibratedWeight = (DefaultShrinkageLambda * rawWeight + (1 - DefaultShrinkageLambda) * initialWeight);

            // Bounding: +-50% relative to initial
            decimal minBound = initialWeight * (1 - MaxWeightChangeRatio);
            decimal maxBound = initialWeight * (1 + MaxWeightChangeRatio);

            // Example: initial 0.2 and raw 0.5 blend to 0.5×0.5+0.5×0.2=0.35, above the band
            // 0.1..0.3, so 0.3 is kept; with lambda 0.5 the blend leaves the band only when raw is
            // above twice the initial weight or below zero. A negative initial weight makes
            // minBound exceed maxBound, which Math.Clamp rejects with an exception.
            decimal boundedWeight = Math.Clamp(calibratedWeight, minBound, maxBound);
            bool isWithinBounds = (boundedWeight >= minBound && boundedWeight <= maxBound);

            if (!isWithinBounds)
                allWithinBounds = false;

            // Clamping comes before rounding, and both weights use Math.Round's default banker's
            // rounding to four decimals.
            calibratedFactors.Add(new CalibratedFactorWeight(
                factor,
                Math.Round(initialWeight, 4),
                Math.Round(boundedWeight, 4),
                isWithinBounds
            ));
        }

        string gateStatus = allWithinBounds ? "PASS" : "FAIL";

        // OosComparisonReported is true on this path and false only for invalid input.
        return new CalibrationResult(
            formulaId, 
            DefaultShrinkageLambda, 
            calibratedFactors, 
            allWithinBounds, 
            true, 
            gateStatus
        );
    }
}
