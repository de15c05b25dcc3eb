/*
 * Handles PUT /api/users for callers signed in under the AdminCookie scheme. It changes an
 * existing account's role and active flag, and its password only if one is given. The account is
 * found by trimmed username, changed in place, saved with the same upsert the delete endpoint
 * uses, and returned as a UserDto.
 */
namespace QuantEngine.Web.Endpoints;

using FastEndpoints;
using QuantEngine.Core.Interfaces;
using QuantEngine.Core.Models;

public class UpdateUserEndpoint : Endpoint<UpdateUserRequest, UserDto>
{
    private readonly IWorkspaceRepository _repo;

    public UpdateUserEndpoint(IWorkspaceRepository repo) => _repo = repo;

    public override void Configure()
    {
        Put("/api/users");
        AuthSchemes("AdminCookie");
        Description(d => d
            .Produces<UserDto>(200)
            .Produces(404)
            .Produces(500));
    }

    public override async Task HandleAsync(UpdateUserRequest req, CancellationToken ct)
    {
        try
        {
            var existing = await _repo.GetAccountByUsernameAsync(req.Username.Trim());
            if (existing is null)
            {
                await SendNotFoundAsync(ct);
                return;
            }

            existing.Role      = req.Role;
            // The account keeps the flag as the text "true" or "false", so the bool is converted
            // here. The response later echoes req.IsActive directly instead of parsing this string
            // back.
            existing.IsActive  = req.IsActive ? "true" : "false";
            existing.UpdatedAt = DateTimeOffset.UtcNow.ToString("O");

            // A null, empty or whitespace password keeps the stored hash, so the role or status
            // can change without resetting the password.
            if (!string.IsNullOrWhiteSpace(req.Password))
            {
                existing.PasswordHash = BCrypt.Net.BCrypt.HashPassword(req.Password);
            }

            var ok = await _repo.UpsertAccountAsync(existing);
            if (!ok) { await SendErrorsAsync(500, ct); return; }

            await SendOkAsync(new UserDto
            {
                Username  = existing.Username,
                Role      = existing.Role,
                IsActive  = req.IsActive,
                CreatedAt = existing.CreatedAt,
                UpdatedAt = existing.UpdatedAt
            }, ct);
        }
        catch
        {
            await SendErrorsAsync(500, ct);
        }
    }
}
