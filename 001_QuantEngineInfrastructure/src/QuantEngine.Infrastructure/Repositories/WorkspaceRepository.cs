/*
 * Stores workspace state in quantengine tables through Dapper: accounts, sessions keyed by token
 * hash, settings, account snapshots, approvals and locks. Each method creates its own connection
 * from the factory and disposes it on return, so calls share nothing but the database. Single-row
 * lookups return null when no row matches. Writes report success as an affected-row count above
 * zero. Upserts use ON CONFLICT to replace the existing row on the table's natural key.
 * AcquireLockAsync inserts only when no lock exists, so the lock table acts as a first-writer-wins
 * claim for each domain and target pair.
 */
using Dapper;
using QuantEngine.Core.Interfaces;
using QuantEngine.Core.Models;
using QuantEngine.Infrastructure.Data;

namespace QuantEngine.Infrastructure.Repositories;

public class WorkspaceRepository : IWorkspaceRepository
{
    private readonly IDbConnectionFactory _connectionFactory;

    public WorkspaceRepository(IDbConnectionFactory connectionFactory)
    {
        _connectionFactory = connectionFactory;
    }

    // Auth & Accounts
    public async Task<IEnumerable<WorkspaceAccount>> GetAccountsAsync()
    {
        using var conn = _connectionFactory.CreateConnection();
        // Aliases map snake_case columns onto model property names. The unaliased ordinal column
        // relies on Dapper's case-insensitive name matching.
        var sql = @"
                SELECT ordinal, username as Username, password_hash as PasswordHash, role as Role,
                       is_active as IsActive, created_at as CreatedAt, updated_at as UpdatedAt
                FROM quantengine.workspace_account
                ORDER BY ordinal ASC";
        return await conn.QueryAsync<WorkspaceAccount>(sql);
    }

    /// <summary>
    /// Returns null when no account has the given username.
    /// </summary>
    public async Task<WorkspaceAccount?> GetAccountByUsernameAsync(string username)
    {
        using var conn = _connectionFactory.CreateConnection();
        var sql = @"
                SELECT ordinal, username as Username, password_hash as PasswordHash, role as Role,
                       is_active as IsActive, created_at as CreatedAt, updated_at as UpdatedAt
                FROM quantengine.workspace_account
                WHERE username = @Username";
        return await conn.QueryFirstOrDefaultAsync<WorkspaceAccount>(sql, new { Username = username });
    }

    /// <summary>
    /// On a username conflict, every column except created_at is replaced, so the original creation
    /// time survives later upserts.
    /// </summary>
    public async Task<bool> UpsertAccountAsync(WorkspaceAccount account)
    {
        using var conn = _connectionFactory.CreateConnection();
        var sql = @"
                INSERT INTO quantengine.workspace_account (ordinal, username, password_hash, role, is_active, created_at, updated_at)
                VALUES (@Ordinal, @Username, @PasswordHash, @Role, @IsActive, @CreatedAt, @UpdatedAt)
                ON CONFLICT (username) DO UPDATE SET
                    ordinal = EXCLUDED.ordinal,
                    password_hash = EXCLUDED.password_hash,
                    role = EXCLUDED.role,
                    is_active = EXCLUDED.is_active,
                    updated_at = EXCLUDED.updated_at";
        // True whenever the statement inserts or updates a row, so it cannot tell a new account
        // from an updated one.
        return await conn.ExecuteAsync(sql, account) > 0;
    }

    /// <summary>
    /// Returns the row even when it is revoked or past expiry; checking RevokedAt and ExpiresAt is
    /// left to the caller.
    /// </summary>
    public async Task<WorkspaceSession?> GetSessionByTokenHashAsync(string tokenHash)
    {
        using var conn = _connectionFactory.CreateConnection();
        var sql = @"
                SELECT session_token_hash as SessionTokenHash, username as Username, role as Role,
                       created_at as CreatedAt, expires_at as ExpiresAt, revoked_at as RevokedAt
                FROM quantengine.workspace_session
                WHERE session_token_hash = @TokenHash";
        return await conn.QueryFirstOrDefaultAsync<WorkspaceSession>(sql, new { TokenHash = tokenHash });
    }

    /// <summary>
    /// created_at is kept from the first insert. revoked_at is overwritten with whatever the
    /// session carries, including null.
    /// </summary>
    public async Task<bool> UpsertSessionAsync(WorkspaceSession session)
    {
        using var conn = _connectionFactory.CreateConnection();
        var sql = @"
                INSERT INTO quantengine.workspace_session
                    (session_token_hash, username, role, created_at, expires_at, revoked_at)
                VALUES
                    (@SessionTokenHash, @Username, @Role, @CreatedAt, @ExpiresAt, @RevokedAt)
                ON CONFLICT (session_token_hash) DO UPDATE SET
                    username = EXCLUDED.username,
                    role = EXCLUDED.role,
                    expires_at = EXCLUDED.expires_at,
                    revoked_at = EXCLUDED.revoked_at";
        return await conn.ExecuteAsync(sql, session) > 0;
    }

    /// <summary>
    /// revokedAt is stored exactly as the string given. The result is false when no session has
    /// that hash.
    /// </summary>
    public async Task<bool> RevokeSessionAsync(string tokenHash, string revokedAt)
    {
        using var conn = _connectionFactory.CreateConnection();
        var sql = @"
                UPDATE quantengine.workspace_session
                SET revoked_at = @RevokedAt
                WHERE session_token_hash = @TokenHash";
        return await conn.ExecuteAsync(sql, new { TokenHash = tokenHash, RevokedAt = revokedAt }) > 0;
    }

    // Settings
    public async Task<IEnumerable<Setting>> GetSettingsAsync()
    {
        using var conn = _connectionFactory.CreateConnection();
        // Rows come back in ordinal order.
        return await conn.QueryAsync<Setting>("SELECT ordinal, key, value_json as ValueJson, note, updated_at as UpdatedAt FROM quantengine.settings ORDER BY ordinal ASC");
    }

    public async Task<Setting?> GetSettingByKeyAsync(string key)
    {
        using var conn = _connectionFactory.CreateConnection();
        return await conn.QueryFirstOrDefaultAsync<Setting>("SELECT ordinal, key, value_json as ValueJson, note, updated_at as UpdatedAt FROM quantengine.settings WHERE key = @Key", new { Key = key });
    }

    /// <summary>
    /// On a key conflict, the ordinal, value, note and timestamp are replaced.
    /// </summary>
    public async Task<bool> UpsertSettingAsync(Setting setting)
    {
        using var conn = _connectionFactory.CreateConnection();
        var sql = @"
                INSERT INTO quantengine.settings (ordinal, key, value_json, note, updated_at)
                VALUES (@Ordinal, @Key, @ValueJson, @Note, @UpdatedAt)
                ON CONFLICT (key) DO UPDATE SET
                    ordinal = EXCLUDED.ordinal,
                    value_json = EXCLUDED.value_json,
                    note = EXCLUDED.note,
                    updated_at = EXCLUDED.updated_at";
        return await conn.ExecuteAsync(sql, setting) > 0;
    }

    /// <summary>
    /// False when no setting had that key.
    /// </summary>
    public async Task<bool> DeleteSettingAsync(string key)
    {
        using var conn = _connectionFactory.CreateConnection();
        return await conn.ExecuteAsync("DELETE FROM quantengine.settings WHERE key = @Key", new { Key = key }) > 0;
    }

    // Account Snapshots
    public async Task<IEnumerable<AccountSnapshot>> GetAccountSnapshotsAsync()
    {
        using var conn = _connectionFactory.CreateConnection();
        var sql = @"
                SELECT ordinal, row_json as RowJson, captured_at as CapturedAt, account, account_type as AccountType, 
                       ticker, name, parse_status as ParseStatus, user_confirmed as UserConfirmed, updated_at as UpdatedAt 
                FROM quantengine.account_snapshot 
                ORDER BY ordinal ASC";
        return await conn.QueryAsync<AccountSnapshot>(sql);
    }

    /// <summary>
    /// Every row goes through one transaction. A failure on any row rolls back the rows already
    /// inserted and rethrows, so the table never keeps part of a batch. An empty sequence commits
    /// nothing and still returns true.
    /// </summary>
    public async Task<bool> InsertAccountSnapshotsAsync(IEnumerable<AccountSnapshot> snapshots)
    {
        using var conn = _connectionFactory.CreateConnection();
        // Opened explicitly because BeginTransaction needs an open connection.
        conn.Open();
        using var tx = conn.BeginTransaction();

        try
        {
            foreach (var s in snapshots)
            {
                // This is a plain INSERT with no conflict clause, so a constraint violation on any
                // row aborts the whole batch.
                var sql = @"
                        INSERT INTO quantengine.account_snapshot (ordinal, row_json, captured_at, account, account_type, ticker, name, parse_status, user_confirmed, updated_at)
                        VALUES (@Ordinal, @RowJson, @CapturedAt, @Account, @AccountType, @Ticker, @Name, @ParseStatus, @UserConfirmed, @UpdatedAt)";
                // Passing tx is required. Without it, the command would run outside the open
                // transaction.
                await conn.ExecuteAsync(sql, s, transaction: tx);
            }
            tx.Commit();
            return true;
        }
        catch
        {
            tx.Rollback();
            throw;
        }
    }

    public async Task<bool> ClearAccountSnapshotsAsync()
    {
        using var conn = _connectionFactory.CreateConnection();
        // Deletes every snapshot. The affected count is zero or more, so the result is true once
        // the statement completes, even on an empty table.
        return await conn.ExecuteAsync("DELETE FROM quantengine.account_snapshot") >= 0;
    }

    // Approvals
    public async Task<IEnumerable<WorkspaceApproval>> GetApprovalsAsync()
    {
        using var conn = _connectionFactory.CreateConnection();
        // No ORDER BY, so rows come back in whatever order the database returns.
        var sql = @"
                SELECT domain, target_ref as TargetRef, status, approved_by as ApprovedBy, 
                       approved_at as ApprovedAt, note, updated_at as UpdatedAt 
                FROM quantengine.workspace_approval_v2";
        return await conn.QueryAsync<WorkspaceApproval>(sql);
    }

    public async Task<WorkspaceApproval?> GetApprovalAsync(string domain, string targetRef)
    {
        using var conn = _connectionFactory.CreateConnection();
        var sql = @"
                SELECT domain, target_ref as TargetRef, status, approved_by as ApprovedBy, 
                       approved_at as ApprovedAt, note, updated_at as UpdatedAt 
                FROM quantengine.workspace_approval_v2 
                WHERE domain = @Domain AND target_ref = @TargetRef";
        // The domain and target_ref pair identifies at most the row fetched here; null when
        // absent.
        return await conn.QueryFirstOrDefaultAsync<WorkspaceApproval>(sql, new { Domain = domain, TargetRef = targetRef });
    }

    public async Task<bool> UpsertApprovalAsync(WorkspaceApproval approval)
    {
        using var conn = _connectionFactory.CreateConnection();
        // On a conflict over the domain and target_ref pair, status, approver, approval time, note
        // and timestamp are replaced.
        var sql = @"
                INSERT INTO quantengine.workspace_approval_v2 (domain, target_ref, status, approved_by, approved_at, note, updated_at)
                VALUES (@Domain, @TargetRef, @Status, @ApprovedBy, @ApprovedAt, @Note, @UpdatedAt)
                ON CONFLICT (domain, target_ref) DO UPDATE SET
                    status = EXCLUDED.status,
                    approved_by = EXCLUDED.approved_by,
                    approved_at = EXCLUDED.approved_at,
                    note = EXCLUDED.note,
                    updated_at = EXCLUDED.updated_at";
        return await conn.ExecuteAsync(sql, approval) > 0;
    }

    // Locks
    public async Task<IEnumerable<WorkspaceLock>> GetLocksAsync()
    {
        using var conn = _connectionFactory.CreateConnection();
        var sql = @"
                SELECT domain, target_ref as TargetRef, locked_by as LockedBy, reason, locked_at as LockedAt 
                FROM quantengine.workspace_lock";
        // Returns all current locks, unordered.
        return await conn.QueryAsync<WorkspaceLock>(sql);
    }

    public async Task<WorkspaceLock?> GetLockAsync(string domain, string targetRef)
    {
        using var conn = _connectionFactory.CreateConnection();
        var sql = @"
                SELECT domain, target_ref as TargetRef, locked_by as LockedBy, reason, locked_at as LockedAt 
                FROM quantengine.workspace_lock 
                WHERE domain = @Domain AND target_ref = @TargetRef";
        return await conn.QueryFirstOrDefaultAsync<WorkspaceLock>(sql, new { Domain = domain, TargetRef = targetRef });
    }

    /// <summary>
    /// With DO NOTHING, an existing lock wins. A second caller for the same domain and target
    /// affects zero rows and gets false, and the first holder's locked_by, reason and locked_at
    /// stay unchanged.
    /// </summary>
    public async Task<bool> AcquireLockAsync(WorkspaceLock @lock)
    {
        using var conn = _connectionFactory.CreateConnection();
        var sql = @"
                INSERT INTO quantengine.workspace_lock (domain, target_ref, locked_by, reason, locked_at)
                VALUES (@Domain, @TargetRef, @LockedBy, @Reason, @LockedAt)
                ON CONFLICT (domain, target_ref) DO NOTHING";
        return await conn.ExecuteAsync(sql, @lock) > 0;
    }

    public async Task<bool> ReleaseLockAsync(string domain, string targetRef)
    {
        using var conn = _connectionFactory.CreateConnection();
        // Deletes by domain and target without comparing locked_by. The result is false when no
        // lock existed.
        return await conn.ExecuteAsync("DELETE FROM quantengine.workspace_lock WHERE domain = @Domain AND target_ref = @TargetRef", new { Domain = domain, TargetRef = targetRef }) > 0;
    }
}
