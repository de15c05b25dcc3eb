/*
 * Holds one source's JSON payload for an instrument, with an offset-aware timestamp, version and
 * provenance.
 */
using System;

namespace QuantEngine.Core.Interfaces
{
    public sealed record SourceObservationRecord(
        DateTimeOffset ObservedAt,
        string InstrumentId,
        string SourceName,
        string SourceVersion,
        string PayloadJson,
        string ProvenanceJson
    );
}
