/*
 * Lets an admin set the calibration state and threshold parameters of a factor. It updates every
 * factor_version_history row with that factor ID and answers 404 when no row matched.
 */
using FastEndpoints;
using Microsoft.Extensions.Configuration;
using Npgsql;
using Dapper;

namespace QuantEngine.Web.Endpoints;

/// <summary>
/// FactorId selects the rows to change; the other two fields are the new values written to them.
/// </summary>
public record UpdateThresholdRequest(
    string FactorId,
    string CalibrationState,
    string ThresholdParamsJson
);

public record UpdateThresholdResponse(
    bool Success,
    string Message
);

public class UpdateFactorThresholdEndpoint : Endpoint<UpdateThresholdRequest, UpdateThresholdResponse>
{
    private readonly string _connectionString;

    public UpdateFactorThresholdEndpoint(IConfiguration config)
    {
        _connectionString = config.GetConnectionString("DefaultConnection") 
            ?? throw new ArgumentNullException("ConnectionStrings__DefaultConnection");
    }

    public override void Configure()
    {
        Post("/api/admin/factors/update-threshold");
        AuthSchemes("AdminCookie");
    }

    public override async Task HandleAsync(UpdateThresholdRequest req, CancellationToken ct)
    {
        await using var conn = new NpgsqlConnection(_connectionString);
        await conn.OpenAsync(ct);

        // The anonymous object's property names must match the @ placeholders, which is why
        // ThresholdParams is renamed. PostgreSQL casts that text to jsonb, so text that is not
        // valid JSON makes the update fail.
        int affectedRows = await conn.ExecuteAsync(@"
            UPDATE quantengine.factor_version_history 
            SET calibration_state = @CalibrationState, 
                threshold_params = @ThresholdParams::jsonb,
                updated_at = NOW()
            WHERE factor_id = @FactorId;",
            new { req.FactorId, req.CalibrationState, ThresholdParams = req.ThresholdParamsJson });

        // Any positive count is a success, including one that covers several versions of the same
        // factor.
        if (affectedRows > 0) {
            await SendAsync(new UpdateThresholdResponse(true, "성공적으로 반영되었습니다."), 200, ct);
        } else {
            await SendAsync(new UpdateThresholdResponse(false, "해당 Factor ID를 찾을 수 없습니다."), 404, ct);
        }
    }
}
