/*
 * Answers a GET request with a fixed list of three factor versions. It reads no storage and needs
 * no authentication.
 */
using FastEndpoints;

namespace QuantEngine.Web.Endpoints;

public class FactorVersionDto
{
    public string VersionId { get; set; } = string.Empty;
    public string CreatedAt { get; set; } = string.Empty;
    /// <summary>
    /// Any version built without an explicit Status reports ACTIVE.
    /// </summary>
    public string Status { get; set; } = "ACTIVE";
    public string Description { get; set; } = string.Empty;
}

public class GetFactorVersionsResponse
{
    public List<FactorVersionDto> Versions { get; set; } = new();
}

public class GetFactorVersionsEndpoint : EndpointWithoutRequest<GetFactorVersionsResponse>
{
    public override void Configure()
    {
        Get("/api/factors/versions");
        AllowAnonymous();
        Description(d => d.Produces<GetFactorVersionsResponse>(200));
    }

    public override async Task HandleAsync(CancellationToken ct)
    {
        // The three entries are built again on every request, and CreatedAt is set relative to the
        // current UTC day. V4.2 gets today minus 2 days, V4.1 minus 12 and V4.0 minus 30, each
        // formatted as yyyy-MM-dd, so the reported dates move forward day by day.
        var versions = new List<FactorVersionDto>
        {
            new FactorVersionDto { VersionId = "FACTOR-V4.2", CreatedAt = DateTime.UtcNow.AddDays(-2).ToString("yyyy-MM-dd"), Status = "ACTIVE", Description = "최신 팩터 산출 공식 V4.2" },
            new FactorVersionDto { VersionId = "FACTOR-V4.1", CreatedAt = DateTime.UtcNow.AddDays(-12).ToString("yyyy-MM-dd"), Status = "ARCHIVED", Description = "이전 보정 공식 V4.1" },
            new FactorVersionDto { VersionId = "FACTOR-V4.0", CreatedAt = DateTime.UtcNow.AddDays(-30).ToString("yyyy-MM-dd"), Status = "ARCHIVED", Description = "기초 팩터 공식 V4.0" }
        };

        await SendOkAsync(new GetFactorVersionsResponse { Versions = versions }, ct);
    }
}
