/*
 * Stores one access token per account in a PostgreSQL table through Dapper, opening a fresh
 * connection for each operation. Reads and writes first run EnsureTableAsync, so the table and its
 * expires_at index exist on first use. Expiry times are kept as ISO 8601 text, and a token is
 * handed back only while more than ten minutes of life remain, so callers refresh it early.
 */
using System;
using System.Threading.Tasks;
using Dapper;
using QuantEngine.Core.Interfaces;
using QuantEngine.Infrastructure.Data;

namespace QuantEngine.Infrastructure.Services;

public class PostgresTokenCache : ITokenCache
{
    private readonly IDbConnectionFactory _connectionFactory;
    /// <summary>
    /// E.g. a token expiring at 12:05 UTC is already treated as absent at 11:56, since 12:05 is not
    /// later than 12:06.
    /// </summary>
    private static readonly int TokenRefreshSkewMinutes = 10;

    public PostgresTokenCache(IDbConnectionFactory connectionFactory)
    {
        _connectionFactory = connectionFactory;
    }

    public async Task<string?> GetCachedTokenAsync(string account)
    {
        await EnsureTableAsync();
        using var conn = _connectionFactory.CreateConnection();
        var row = await conn.QueryFirstOrDefaultAsync(@"
                SELECT access_token as AccessToken, expires_at as ExpiresAt
                FROM quantengine.kis_tokens
                WHERE account = @Account", new { Account = account });

        // No row for the account means no token.
        if (row == null) return null;

        // The stored text is read as UTC; if it cannot be parsed, the token is treated as expired
        // and null is returned.
        if (DateTime.TryParse((string)row.ExpiresAt, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var expiresAt))
        {
            if (expiresAt > DateTime.UtcNow.AddMinutes(TokenRefreshSkewMinutes))
            {
                return row.AccessToken;
            }
        }

        return null;
    }

    public async Task SaveTokenAsync(string account, string token, DateTime expiresAt)
    {
        await EnsureTableAsync();
        using var conn = _connectionFactory.CreateConnection();
        // Upsert on the account key, so each account keeps one row and a new token replaces the
        // old one; timestamps are written in the round-trip "o" format.
        await conn.ExecuteAsync(@"
                INSERT INTO quantengine.kis_tokens (account, access_token, expires_at, updated_at)
                VALUES (@Account, @Token, @ExpiresAt, @UpdatedAt)
                ON CONFLICT (account) DO UPDATE SET
                    access_token = EXCLUDED.access_token,
                    expires_at = EXCLUDED.expires_at,
                    updated_at = EXCLUDED.updated_at", new 
                    { 
                        Account = account, 
                        Token = token, 
                        ExpiresAt = expiresAt.ToString("o"), 
                        UpdatedAt = DateTime.UtcNow.ToString("o") 
                    });
    }

    public async Task ClearExpiredTokensAsync()
    {
        using var conn = _connectionFactory.CreateConnection();
        // expires_at is TEXT, so this compares strings, which matches time order only while both
        // sides use the same UTC "o" format.
        await conn.ExecuteAsync(@"
                DELETE FROM quantengine.kis_tokens
                WHERE expires_at < @Now", new { Now = DateTime.UtcNow.ToString("o") });
    }

    /// <summary>
    /// CREATE ... IF NOT EXISTS makes this idempotent, at the cost of an extra round trip per read
    /// or write; the quantengine schema must already exist.
    /// </summary>
    private async Task EnsureTableAsync()
    {
        using var conn = _connectionFactory.CreateConnection();
        await conn.ExecuteAsync(@"
                CREATE TABLE IF NOT EXISTS quantengine.kis_tokens (
                    account TEXT PRIMARY KEY,
                    access_token TEXT NOT NULL,
                    expires_at TEXT NOT NULL,
                    updated_at TEXT NOT NULL
                );

                CREATE INDEX IF NOT EXISTS idx_kis_tokens_expires_at ON quantengine.kis_tokens(expires_at);
            ");
    }
}
