/*
 * Exposes a JSON login endpoint that accepts a posted username and password. It passes them,
 * together with the caller's remote IP, to AuthService.AuthenticateAsync. A null account becomes a
 * 401 with a fixed failure message. Otherwise the endpoint returns a 200 carrying the account's
 * username, role and the dashboard redirect path.
 */
using FastEndpoints;
using Microsoft.AspNetCore.Authorization;
using QuantEngine.Core.Models;
using QuantEngine.Web.Services;
using System.Threading;
using System.Threading.Tasks;

namespace QuantEngine.Web.Endpoints;

public class AuthLoginRequest
{
    public string Username { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
}

public class AuthLoginResponse
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;
    public string Role { get; set; } = string.Empty;
    /// <summary>
    /// Failure responses keep this default as well, so a 401 body still reads RedirectUrl
    /// "/dashboard", with Username and Role left empty.
    /// </summary>
    public string RedirectUrl { get; set; } = "/dashboard";
}

[HttpPost("/api/auth/login")]
[AllowAnonymous]
public class AuthLoginEndpoint : Endpoint<AuthLoginRequest, AuthLoginResponse>
{
    private readonly AuthService _authService;

    public AuthLoginEndpoint(AuthService authService)
    {
        _authService = authService;
    }

    public override async Task HandleAsync(AuthLoginRequest req, CancellationToken ct)
    {
        // Without a remote address the loopback string stands in, so the auth service always
        // receives a non-null IP text.
        var ipAddress = HttpContext.Connection.RemoteIpAddress?.ToString() ?? "127.0.0.1";
        var account = await _authService.AuthenticateAsync(req.Username, req.Password, ipAddress);

        // A null result is the only failure signal, and one message covers every reason the
        // service may return null.
        if (account == null)
        {
            await SendAsync(new AuthLoginResponse
            {
                Success = false,
                Message = "아이디 또는 비밀번호가 올바르지 않거나 잠긴 계정입니다."
            }, 401, ct);
            return;
        }

        await SendAsync(new AuthLoginResponse
        {
            Success = true,
            Message = "로그인 성공",
            Username = account.Username,
            Role = account.Role,
            RedirectUrl = "/dashboard"
        }, 200, ct);
    }
}
