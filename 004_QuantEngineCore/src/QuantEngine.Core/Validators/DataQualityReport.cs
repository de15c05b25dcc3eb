namespace QuantEngine.Core.Validators;

/// <summary>
/// Comprehensive data quality report for a stock's market data.
/// </summary>
public record DataQualityReport
{
    /// <summary>
    /// Stock identifier.
    /// </summary>
    public int StockId { get; init; }

    /// <summary>
    /// Timestamp when the check was performed.
    /// </summary>
    public DateTime EvaluatedAt { get; init; } = DateTime.UtcNow;

    /// <summary>
    /// Completeness check result.
    /// </summary>
    public required CompletenessCheckResult Completeness { get; init; }

    /// <summary>
    /// Freshness check result.
    /// </summary>
    public required FreshnessCheckResult Freshness { get; init; }

    /// <summary>
    /// Consistency check result.
    /// </summary>
    public required ConsistencyCheckResult Consistency { get; init; }

    /// <summary>
    /// Outlier check result.
    /// </summary>
    public required OutlierCheckResult Outliers { get; init; }

    /// <summary>
    /// Duplicate check result.
    /// </summary>
    public required DuplicateCheckResult Duplicates { get; init; }

    /// <summary>
    /// Overall validity based on all checks.
    /// </summary>
    public bool IsValid => Completeness.IsValid && Freshness.IsValid && Consistency.IsValid && Outliers.IsValid && Duplicates.IsValid;

    /// <summary>
    /// Overall quality score (0.0 to 1.0).
    /// </summary>
    public double OverallScore => (Completeness.Score + Freshness.Score + Consistency.Score + Outliers.Score + Duplicates.Score) / 5.0;

    /// <summary>
    /// Summary message.
    /// </summary>
    public string Summary => $"Quality: {OverallScore:P0} | " +
                              $"Complete: {Completeness.IsValid} | " +
                              $"Fresh: {Freshness.IsValid} | " +
                              $"Consistent: {Consistency.IsValid} | " +
                              $"Outliers: {Outliers.Count} | " +
                              $"Duplicates: {Duplicates.Count}";
}

/// <summary>
/// Completeness check result.
/// </summary>
public record CompletenessCheckResult
{
    /// <summary>
    /// Indicates if data is complete.
    /// </summary>
    public bool IsValid { get; init; }

    /// <summary>
    /// Completeness score (0.0 to 1.0).
    /// </summary>
    public double Score { get; init; }

    /// <summary>
    /// Missing dates.
    /// </summary>
    public List<DateTime> MissingDates { get; init; } = [];

    /// <summary>
    /// Expected records.
    /// </summary>
    public int ExpectedRecords { get; init; }

    /// <summary>
    /// Actual records found.
    /// </summary>
    public int ActualRecords { get; init; }

    /// <summary>
    /// Result message.
    /// </summary>
    public string Message { get; init; } = string.Empty;
}

/// <summary>
/// Freshness check result.
/// </summary>
public record FreshnessCheckResult
{
    /// <summary>
    /// Indicates if data is fresh.
    /// </summary>
    public bool IsValid { get; init; }

    /// <summary>
    /// Freshness score (0.0 to 1.0).
    /// </summary>
    public double Score { get; init; }

    /// <summary>
    /// Most recent data timestamp.
    /// </summary>
    public DateTime LatestRecordTime { get; init; }

    /// <summary>
    /// Data staleness in time.
    /// </summary>
    public TimeSpan StalenessAge { get; init; }

    /// <summary>
    /// Result message.
    /// </summary>
    public string Message { get; init; } = string.Empty;
}

/// <summary>
/// Consistency check result.
/// </summary>
public record ConsistencyCheckResult
{
    /// <summary>
    /// Indicates if data is consistent.
    /// </summary>
    public bool IsValid { get; init; }

    /// <summary>
    /// Consistency score (0.0 to 1.0).
    /// </summary>
    public double Score { get; init; }

    /// <summary>
    /// Consistency violations found.
    /// </summary>
    public List<ConsistencyViolation> Violations { get; init; } = [];

    /// <summary>
    /// Result message.
    /// </summary>
    public string Message { get; init; } = string.Empty;
}

/// <summary>
/// Consistency check violation.
/// </summary>
public record ConsistencyViolation
{
    /// <summary>
    /// Market data record ID.
    /// </summary>
    public int MarketDataId { get; init; }

    /// <summary>
    /// Date of the record.
    /// </summary>
    public DateTime RecordedAt { get; init; }

    /// <summary>
    /// Violation type.
    /// </summary>
    public string Type { get; init; } = string.Empty;

    /// <summary>
    /// Violation description.
    /// </summary>
    public string Details { get; init; } = string.Empty;
}

/// <summary>
/// Outlier check result.
/// </summary>
public record OutlierCheckResult
{
    /// <summary>
    /// Indicates if the data passed the outlier check.
    /// </summary>
    public bool IsValid { get; init; }

    /// <summary>
    /// Outlier check score (0.0 to 1.0).
    /// </summary>
    public double Score { get; init; }

    /// <summary>
    /// Outlier records.
    /// </summary>
    public List<OutlierRecord> Outliers { get; init; } = [];

    /// <summary>
    /// Number of outliers found.
    /// </summary>
    public int Count => Outliers.Count;

    /// <summary>
    /// Result message.
    /// </summary>
    public string Message { get; init; } = string.Empty;
}
