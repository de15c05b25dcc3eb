/*
 * Razor Page that signs administrators in with the "AdminCookie" scheme. OnGet prefills the
 * username from a remember cookie. OnPostAsync rejects blank input, authenticates through
 * AuthService with the client IP, and asks IIpLockoutService about that IP only to pick the error
 * text. On success it issues a 12-hour persistent principal, sets or deletes the remember cookie
 * and redirects to the admin dashboard. AppVersion builds a version label from a version file, the
 * assembly's informational version, or a date plus git short hash.
 */
using System.Reflection;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using QuantEngine.Core.Models;
using QuantEngine.Web.Services;
using System.Security.Claims;

namespace QuantEngine.Web.Pages.Account;

[AllowAnonymous]
public class LoginModel : PageModel
{
    private readonly AuthService _authService;
    private readonly IIpLockoutService _lockoutService;
    private readonly ILogger<LoginModel> _logger;

    /// <summary>
    /// Username and RememberUsername are not model-bound; the handlers set them so the form
    /// re-renders with the user's input.
    /// </summary>
    public string? Username { get; set; }

    public bool RememberUsername { get; set; }

    public string? ErrorMessage { get; set; }
    /// <summary>
    /// The label is recomputed on every read and may touch the disk each time. version.txt beside
    /// the binaries wins when it is non-empty. Next comes an informational version starting with
    /// "quant_". Otherwise the label becomes quant_{date}.{patch}.{commit}.
    /// </summary>
    public string AppVersion
    {
        get
        {
            try
            {
                var versionFile = System.IO.Path.Combine(AppContext.BaseDirectory, "version.txt");
                if (System.IO.File.Exists(versionFile))
                {
                    var v = System.IO.File.ReadAllText(versionFile).Trim();
                    if (!string.IsNullOrEmpty(v)) return v;
                }
            }
            catch { }

            var infoVer = System.Reflection.Assembly.GetEntryAssembly()?
                .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            if (!string.IsNullOrEmpty(infoVer) && infoVer.StartsWith("quant_", StringComparison.OrdinalIgnoreCase))
                return infoVer;

            var utc = DateTime.UtcNow;
            // A fixed +9 hours turns UTC into Korea Standard Time, which has no daylight saving;
            // for example 16:00 UTC becomes 01:00 the next day, so the date part rolls over.
            var kst = utc.AddHours(9);
            string datePart = kst.ToString("yyyyMMdd");
            // Kept as the commit part whenever no git data can be read below.
            string commitPart = "024122d";

            try
            {
                var currentDir = new System.IO.DirectoryInfo(AppContext.BaseDirectory);
                string? repoRoot = null;
                // Walks up from the base directory until a folder holding .git is found; the
                // root's Parent is null, which ends the loop with repoRoot still null.
                while (currentDir != null)
                {
                    if (System.IO.Directory.Exists(System.IO.Path.Combine(currentDir.FullName, ".git")))
                    {
                        repoRoot = currentDir.FullName;
                        break;
                    }
                    currentDir = currentDir.Parent;
                }

                if (repoRoot != null)
                {
                    var headPath = System.IO.Path.Combine(repoRoot, ".git", "HEAD");
                    if (System.IO.File.Exists(headPath))
                    {
                        var head = System.IO.File.ReadAllText(headPath).Trim();
                        // HEAD holds either "ref: refs/heads/<branch>" or a raw hash when
                        // detached. For the ref form, "ref:" is cut, the rest trimmed and slashes
                        // mapped to the OS separator, giving .git/refs/heads/<branch>. If that
                        // file is absent, the fallback commit stays.
                        if (head.StartsWith("ref:"))
                        {
                            var refPath = System.IO.Path.Combine(repoRoot, ".git", head.Substring(4).Trim().Replace('/', System.IO.Path.DirectorySeparatorChar));
                            if (System.IO.File.Exists(refPath))
                            {
                                var f = System.IO.File.ReadAllText(refPath).Trim();
                                // The first seven characters of the hash become the short commit.
                                if (f.Length >= 7) commitPart = f.Substring(0, 7);
                            }
                        }
                        else if (head.Length >= 7)
                        {
                            commitPart = head.Substring(0, 7);
                        }
                    }
                }
            }
            catch { }

            // The patch number is a constant, so the generated label looks like
            // quant_YYYYMMDD.11.<seven hash characters>.
            int patch = 11;
            return $"quant_{datePart}.{patch}.{commitPart}";
        }
    }

    public LoginModel(AuthService authService, IIpLockoutService lockoutService, ILogger<LoginModel> logger)
    {
        _authService = authService;
        _lockoutService = lockoutService;
        _logger = logger;
    }

    public void OnGet()
    {
        // Finding the cookie also ticks the remember box, so a later post without the box cleared
        // keeps the cookie alive.
        if (Request.Cookies.TryGetValue("quant_admin_username", out var savedUsername))
        {
            Username = savedUsername;
            RememberUsername = true;
        }
    }

    public async Task<IActionResult> OnPostAsync(string username, string password, bool rememberUsername)
    {
        // Blank input is rejected before any authentication call, so it neither reaches
        // AuthService nor goes through the lockout lookup.
        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
        {
            ErrorMessage = "아이디와 비밀번호를 모두 입력해 주세요.";
            Username = username;
            RememberUsername = rememberUsername;
            return Page();
        }

        // The same IP text goes to both AuthenticateAsync and IsLockedOut, so the two services see
        // the same key; a missing address becomes "unknown".
        var ipAddress = HttpContext.Connection.RemoteIpAddress?.ToString() ?? "unknown";
        var account = await _authService.AuthenticateAsync(username, password, ipAddress);

        if (account == null)
        {
            // Lockout is consulted only after a failure and only to choose the message; the
            // 15-minute wording is fixed text here, not read from the lockout service.
            if (_lockoutService.IsLockedOut(ipAddress))
            {
                ErrorMessage = "로그인 시도 횟수를 초과했습니다. 15분 후에 다시 시도해 주세요.";
            }
            else
            {
                ErrorMessage = "아이디 또는 비밀번호가 올바르지 않습니다.";
            }
            Username = username;
            RememberUsername = rememberUsername;
            return Page();
        }

        // Authentication successful
        var claims = new List<Claim>
        {
            new Claim(ClaimTypes.NameIdentifier, account.Username),
            new Claim(ClaimTypes.Name, account.Username),
            new Claim(ClaimTypes.Role, account.Role ?? "Admin")
        };

        // The role claim falls back to "Admin" when the account has no role. The identity's
        // authentication type matches the scheme name used for sign-in.
        var claimsIdentity = new ClaimsIdentity(claims, "AdminCookie");
        var claimsPrincipal = new ClaimsPrincipal(claimsIdentity);

        // IsPersistent keeps the cookie across browser restarts, while ExpiresUtc caps the ticket
        // at 12 hours from sign-in.
        var authProperties = new AuthenticationProperties
        {
            IsPersistent = true,
            ExpiresUtc = DateTimeOffset.UtcNow.AddHours(12)
        };

        // The scheme name must match the "AdminCookie" used by the [Authorize] attributes on the
        // admin and logout pages.
        await HttpContext.SignInAsync("AdminCookie", claimsPrincipal, authProperties);

        // 아이디 저장 쿠키 설정 (30일 유효-옵션 활성화 시)
        if (rememberUsername)
        {
            // HttpOnly false lets page scripts read the saved name, and Strict keeps the browser
            // from sending the cookie on cross-site requests.
            Response.Cookies.Append("quant_admin_username", username, new CookieOptions
            {
                Expires = DateTimeOffset.UtcNow.AddDays(30),
                HttpOnly = false,
                SameSite = SameSiteMode.Strict
            });
        }
        else
        {
            // Clearing the box removes a previously saved name, so OnGet stops prefilling it.
            Response.Cookies.Delete("quant_admin_username");
        }

        _logger.LogInformation("[Login] User '{Username}' authenticated successfully from {IpAddress}", account.Username, ipAddress);

        // LocalRedirect accepts only app-local URLs, and the target here is fixed.
        return LocalRedirect("/Admin/Dashboard");
    }
}
