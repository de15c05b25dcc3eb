/*
 * Lets a caller authenticated through the AdminCookie scheme set a new password for an existing
 * account, found by username. The handler checks that both fields are present, looks up the
 * trimmed username, stores a BCrypt hash of the new password and marks the account active. Each
 * outcome has its own status code: 400 for missing input, 404 for an unknown user, 500 for a
 * failed save and 200 on success.
 */
using FastEndpoints;
using QuantEngine.Core.Interfaces;
using QuantEngine.Core.Models;
using BCrypt.Net;

namespace QuantEngine.Web.Endpoints;

public record ResetPasswordRequest(string Username, string NewPassword);
public record ResetPasswordResponse(bool Success, string Message);

public class ResetPasswordEndpoint : Endpoint<ResetPasswordRequest, ResetPasswordResponse>
{
    private readonly IWorkspaceRepository _workspaceRepository;

    public ResetPasswordEndpoint(IWorkspaceRepository workspaceRepository)
    {
        _workspaceRepository = workspaceRepository;
    }

    public override void Configure()
    {
        Post("/api/admin/reset-password");
        AuthSchemes("AdminCookie");
    }

    public override async Task HandleAsync(ResetPasswordRequest req, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(req.Username) || string.IsNullOrWhiteSpace(req.NewPassword))
        {
            await SendAsync(new ResetPasswordResponse(false, "Username and NewPassword are required."), 400, ct);
            return;
        }

        // Only the lookup uses the trimmed name, while the response messages echo the username
        // exactly as it was sent.
        var account = await _workspaceRepository.GetAccountByUsernameAsync(req.Username.Trim());
        if (account == null)
        {
            await SendAsync(new ResetPasswordResponse(false, $"User '{req.Username}' not found."), 404, ct);
            return;
        }

        string passwordHash = BCrypt.Net.BCrypt.HashPassword(req.NewPassword);
        account.PasswordHash = passwordHash;
        // A reset also re-enables the account, stored as the string "true", which the user listing
        // compares case-insensitively.
        account.IsActive = "true";

        if (!await _workspaceRepository.UpsertAccountAsync(account))
        {
            await SendAsync(new ResetPasswordResponse(false, $"Password for user '{req.Username}' could not be saved."), 500, ct);
            return;
        }

        await SendAsync(new ResetPasswordResponse(true, $"Password for user '{req.Username}' has been successfully reset."), 200, ct);
    }
}
