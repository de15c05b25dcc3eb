/*
 * Provides the user-administration API for listing and creating workspace accounts, with request
 * shapes and FluentValidation rules that FastEndpoints applies before a handler runs. Accounts
 * come from IWorkspaceRepository, and their string IsActive flag is converted to a bool in
 * UserDto, which has no password field. Listing requires the AdminCookie scheme. Creation is open
 * to anonymous callers only while no account exists, so the first account can be bootstrapped, and
 * passwords are stored only as BCrypt hashes.
 */
using FastEndpoints;
using FluentValidation;
using QuantEngine.Application.Interfaces;
using QuantEngine.Core.Interfaces;
using QuantEngine.Core.Models;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace QuantEngine.Web.Endpoints;

public class UserDto
{
    public string Username { get; set; } = string.Empty;
    public string Role { get; set; } = "Viewer";
    public bool IsActive { get; set; } = true;
    public string CreatedAt { get; set; } = string.Empty;
    public string UpdatedAt { get; set; } = string.Empty;
}

public class CreateUserRequest
{
    public string Username { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public string Role { get; set; } = "Viewer";
}

public class UpdateUserRequest
{
    public string Username { get; set; } = string.Empty;
    /// <summary>
    /// Null or empty means no new password is given, and UpdateUserValidator checks the length only
    /// when a value is present.
    /// </summary>
    public string? Password { get; set; }
    public string Role { get; set; } = "Viewer";
    public bool IsActive { get; set; } = true;
}

public class DeleteUserRequest
{
    public string Username { get; set; } = string.Empty;
}

/// <summary>
/// Requires a username of at least 3 characters and a password of at least 4, and accepts only the
/// exact, case-sensitive roles Admin, Operator and Viewer, so a role of "admin" fails.
/// </summary>
public class CreateUserValidator : Validator<CreateUserRequest>
{
    public CreateUserValidator()
    {
        RuleFor(x => x.Username).NotEmpty().WithMessage("사용자 ID는 필수 입력값입니다.")
                                .MinimumLength(3).WithMessage("사용자 ID는 최소 3자 이상이어야 합니다.");
        RuleFor(x => x.Password).NotEmpty().WithMessage("비밀번호는 필수 입력값입니다.")
                                .MinimumLength(4).WithMessage("비밀번호는 최소 4자 이상이어야 합니다.");
        RuleFor(x => x.Role).Must(role => role == "Admin" || role == "Operator" || role == "Viewer")
                            .WithMessage("올바르지 않은 역할 권한입니다.");
    }
}

public class UpdateUserValidator : Validator<UpdateUserRequest>
{
    public UpdateUserValidator()
    {
        RuleFor(x => x.Username).NotEmpty().WithMessage("사용자 ID는 필수 입력값입니다.");
        // The length rule is skipped for a null or empty password, so an update that leaves the
        // password out still passes.
        RuleFor(x => x.Password).MinimumLength(4).WithMessage("새 비밀번호는 최소 4자 이상이어야 합니다.")
                                .When(x => !string.IsNullOrEmpty(x.Password));
        RuleFor(x => x.Role).Must(role => role == "Admin" || role == "Operator" || role == "Viewer")
                            .WithMessage("올바르지 않은 역할 권한입니다.");
    }
}

// GET /api/users
public class GetUsersEndpoint : EndpointWithoutRequest<List<UserDto>>
{
    private readonly IWorkspaceRepository _repo;

    public GetUsersEndpoint(IWorkspaceRepository repo)
    {
        _repo = repo;
    }

    public override void Configure()
    {
        Get("/api/users");
        AuthSchemes("AdminCookie");

        Description(b => b.Produces<List<UserDto>>(200)
                          .Produces(500));
    }

    public override async Task HandleAsync(CancellationToken ct)
    {
        try
        {
            var accounts = await _repo.GetAccountsAsync();
            // IsActive is true only when the stored string equals "true" ignoring case, so any
            // other value, including null, maps to false.
            var list = accounts.Select(a => new UserDto
            {
                Username = a.Username,
                Role = a.Role,
                IsActive = string.Equals(a.IsActive, "true", StringComparison.OrdinalIgnoreCase),
                CreatedAt = a.CreatedAt,
                UpdatedAt = a.UpdatedAt
            }).ToList();

            await SendOkAsync(list, ct);
        }
        catch
        {
            // Any failure in reading or mapping accounts produces a bare 500 with no detail.
            await SendErrorsAsync(500, ct);
        }
    }
}

// POST /api/users
public class CreateUserEndpoint : Endpoint<CreateUserRequest, UserDto>
{
    private readonly IWorkspaceRepository _repo;

    public CreateUserEndpoint(IWorkspaceRepository repo)
    {
        _repo = repo;
    }

    public override void Configure()
    {
        Post("/api/users");
        AllowAnonymous(); // only the first account may be created without signing in (see HandleAsync)

        Description(b => b.Produces<UserDto>(200)
                          .Produces(400)
                          .Produces(500));
    }

    public override async Task HandleAsync(CreateUserRequest req, CancellationToken ct)
    {
        try
        {
            // An anonymous caller gets through only while the repository holds no accounts, and a
            // 401 as soon as one exists. For an authenticated caller the account listing is
            // skipped by the short-circuit.
            if (User.Identity?.IsAuthenticated != true && (await _repo.GetAccountsAsync()).Any())
            {
                await SendUnauthorizedAsync(ct);
                return;
            }

            // The duplicate check uses the trimmed username, the same form that is stored below,
            // so "bob " and "bob" collide.
            var existing = await _repo.GetAccountByUsernameAsync(req.Username.Trim());
            if (existing != null)
            {
                AddError("이미 존재하는 사용자 ID입니다.");
                await SendErrorsAsync(400, ct);
                return;
            }

            var passwordHash = BCrypt.Net.BCrypt.HashPassword(req.Password);
            // This round-trip ISO 8601 UTC timestamp is used for both CreatedAt and UpdatedAt of
            // the new account.
            var now = DateTimeOffset.UtcNow.ToString("O");

            var newAccount = new WorkspaceAccount
            {
                Username = req.Username.Trim(),
                PasswordHash = passwordHash,
                Role = req.Role,
                IsActive = "true",
                CreatedAt = now,
                UpdatedAt = now
            };

            // A false result from the upsert is treated as a failed save and answered with 500.
            var upserted = await _repo.UpsertAccountAsync(newAccount);
            if (!upserted)
            {
                await SendErrorsAsync(500, ct);
                return;
            }

            // The stored fields are echoed back, and IsActive is true because the account was just
            // written as active.
            await SendOkAsync(new UserDto
            {
                Username = newAccount.Username,
                Role = newAccount.Role,
                IsActive = true,
                CreatedAt = newAccount.CreatedAt,
                UpdatedAt = newAccount.UpdatedAt
            }, ct);
        }
        catch
        {
            await SendErrorsAsync(500, ct);
        }
    }
}
