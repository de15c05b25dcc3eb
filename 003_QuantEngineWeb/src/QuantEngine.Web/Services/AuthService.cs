/*
 * Authenticates a username and password against a repository account and counts each failure
 * against the caller's IP address. A locked IP is refused before any lookup, and a success clears
 * that IP's count. VerifyPassword checks the stored hash as BCrypt when it starts with "$2", and
 * otherwise as a SHA-256 hex digest of the UTF-8 password. IpLockoutService keeps counts in an
 * in-memory concurrent dictionary and locks an IP once it reaches five failures. After fifteen
 * minutes the next lockout check drops the entry.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using QuantEngine.Core.Interfaces;
using QuantEngine.Core.Models;

namespace QuantEngine.Web.Services;

/// <summary>
/// Checks admin credentials against quantengine.workspace_account, with per-IP lockout.
/// Accepts the three hash forms the account writers use or used: BCrypt, enhanced BCrypt and (older accounts) SHA-256 hex.
/// </summary>
public class AuthService
{
    private readonly IWorkspaceRepository _repository;
    private readonly IIpLockoutService _lockoutService;

    public AuthService(IWorkspaceRepository repository, IIpLockoutService lockoutService)
    {
        _repository = repository;
        _lockoutService = lockoutService;
    }

    public async Task<WorkspaceAccount?> AuthenticateAsync(string username, string password, string ipAddress)
    {
        // The lockout check comes first, so a locked IP gets null without an account lookup or
        // password check, and its failure count and lock time stay unchanged.
        if (_lockoutService.IsLockedOut(ipAddress))
        {
            return null;
        }

        var account = await _repository.GetAccountByUsernameAsync(username);
        // An unknown user, an inactive account and a wrong password all record one failure and
        // return the same null. IsActive is a string that must equal "true" ignoring case, so
        // "false", empty or any other text is treated as inactive.
        if (account == null
            || !string.Equals(account.IsActive, "true", StringComparison.OrdinalIgnoreCase)
            || !VerifyPassword(password, account.PasswordHash))
        {
            _lockoutService.RecordFailedAttempt(ipAddress);
            return null;
        }

        _lockoutService.ClearFailedAttempts(ipAddress);
        return account;
    }

    private static bool VerifyPassword(string password, string passwordHash)
    {
        if (passwordHash.StartsWith("$2"))
        {
            try
            {
                // A hash written by either the standard or the enhanced BCrypt method passes. A
                // "$2" value whose salt cannot be parsed gives false instead of an exception.
                return BCrypt.Net.BCrypt.Verify(password, passwordHash) || BCrypt.Net.BCrypt.EnhancedVerify(password, passwordHash);
            }
            catch (BCrypt.Net.SaltParseException)
            {
                return false;
            }
        }

        // Convert.ToHexString yields uppercase hex, so the comparison ignores case to accept
        // stored digests in either case.
        var sha256Hex = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(password)));
        return string.Equals(sha256Hex, passwordHash, StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>
/// In-process failed sign-in counter: 5 failures from one IP lock it for 15 minutes.
/// </summary>
public class IpLockoutService : IIpLockoutService
{
    private const int MaxFailedAttempts = 5;
    private static readonly TimeSpan LockoutDuration = TimeSpan.FromMinutes(15);

    /// <summary>
    /// LockedUntil stays null while an IP is only being counted; it gets a time once the count
    /// reaches MaxFailedAttempts.
    /// </summary>
    private readonly ConcurrentDictionary<string, (int Failures, DateTimeOffset? LockedUntil)> _attempts = new();

    public bool IsLockedOut(string ipAddress)
    {
        if (!_attempts.TryGetValue(ipAddress, out var entry) || entry.LockedUntil == null)
        {
            return false;
        }

        if (entry.LockedUntil > DateTimeOffset.UtcNow)
        {
            return true;
        }

        // An expired lock removes the whole entry, so the IP starts again from zero failures, not
        // from five.
        _attempts.TryRemove(ipAddress, out _);
        return false;
    }

    public void RecordFailedAttempt(string ipAddress)
    {
        _attempts.AddOrUpdate(
            ipAddress,
            _ => (1, null),
            (_, entry) =>
            {
                var failures = entry.Failures + 1;
                // Example: a fourth recorded failure becomes the fifth, which sets LockedUntil to
                // now plus 15 minutes; counts below five keep the previous value, which is null.
                // Any later failure recorded at five or more moves the lock end forward again.
                return (failures, failures >= MaxFailedAttempts ? DateTimeOffset.UtcNow.Add(LockoutDuration) : entry.LockedUntil);
            });
    }

    public void ClearFailedAttempts(string ipAddress) => _attempts.TryRemove(ipAddress, out _);
}
