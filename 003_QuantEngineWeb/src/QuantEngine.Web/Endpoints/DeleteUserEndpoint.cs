/*
 * Handles DELETE /api/users for callers signed in under the AdminCookie scheme by deactivating the
 * account instead of removing it. It finds the account by trimmed username, sets IsActive to the
 * text "false", stamps UpdatedAt in round-trip ("O") ISO 8601 form, and saves the record through
 * the repository upsert.
 */
namespace QuantEngine.Web.Endpoints;

using FastEndpoints;
using QuantEngine.Core.Interfaces;

public class DeleteUserEndpoint : Endpoint<DeleteUserRequest>
{
    private readonly IWorkspaceRepository _repo;

    public DeleteUserEndpoint(IWorkspaceRepository repo) => _repo = repo;

    public override void Configure()
    {
        Delete("/api/users");
        AuthSchemes("AdminCookie");
        Description(d => d
            .Produces(200)
            .Produces(404)
            .Produces(500));
    }

    public override async Task HandleAsync(DeleteUserRequest req, CancellationToken ct)
    {
        try
        {
            var account = await _repo.GetAccountByUsernameAsync(req.Username.Trim());
            if (account is null)
            {
                await SendNotFoundAsync(ct);
                return;
            }

            account.IsActive  = "false";
            account.UpdatedAt = DateTimeOffset.UtcNow.ToString("O");
            var ok = await _repo.UpsertAccountAsync(account);
            // The upsert reports failure as false rather than throwing, so it is checked here.
            // Both that case and any exception become a 500, and an unknown username gives a 404.
            if (!ok) { await SendErrorsAsync(500, ct); return; }

            await SendOkAsync(ct);
        }
        catch
        {
            await SendErrorsAsync(500, ct);
        }
    }
}
