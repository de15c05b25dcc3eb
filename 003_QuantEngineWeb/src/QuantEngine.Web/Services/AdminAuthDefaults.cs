/*
 * Names the admin cookie authentication scheme and its cookie, and declares a contract for
 * tracking failed attempts per IP address.
 */
namespace QuantEngine.Web.Services;

public static class AdminAuthDefaults
{
    public const string Scheme = "AdminCookie";
    public const string CookieName = "QuantEngine.Admin.Auth";
}

public interface IIpLockoutService
{
    bool IsLockedOut(string ipAddress);
    void RecordFailedAttempt(string ipAddress);
    void ClearFailedAttempts(string ipAddress);
}
