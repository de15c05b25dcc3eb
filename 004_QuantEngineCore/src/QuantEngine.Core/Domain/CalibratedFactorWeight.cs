/*
 * Immutable record pairing a factor's initial and calibrated weights with a bounds flag.
 */
namespace QuantEngine.Core.Domain;

public record CalibratedFactorWeight(
    string FactorId,
    decimal InitialWeight,
    decimal CalibratedWeight,
    bool IsWithinBounds
);
