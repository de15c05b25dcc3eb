/*
 * Groups storage for workspace accounts, sessions, settings, account snapshots, approvals and
 * locks. Most mutations return a bool, and approvals and locks share a key of domain plus
 * targetRef.
 */
using QuantEngine.Core.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace QuantEngine.Core.Interfaces
{
    public interface IWorkspaceRepository
    {
        // Accounts
        Task<IEnumerable<WorkspaceAccount>> GetAccountsAsync();
        /// <summary>
        /// Accounts are looked up by username, with null when none is found.
        /// </summary>
        Task<WorkspaceAccount?> GetAccountByUsernameAsync(string username);
        Task<bool> UpsertAccountAsync(WorkspaceAccount account);

        // Sessions
        Task<WorkspaceSession?> GetSessionByTokenHashAsync(string tokenHash);
        Task<bool> UpsertSessionAsync(WorkspaceSession session);
        /// <summary>
        /// Sessions are found and revoked by token hash rather than by the token itself, and
        /// revokedAt is passed as a string.
        /// </summary>
        Task<bool> RevokeSessionAsync(string tokenHash, string revokedAt);

        // Settings
        Task<IEnumerable<Setting>> GetSettingsAsync();
        Task<Setting?> GetSettingByKeyAsync(string key);
        Task<bool> UpsertSettingAsync(Setting setting);
        /// <summary>
        /// Settings are keyed by a string key, which serves the get, upsert and delete calls alike.
        /// </summary>
        Task<bool> DeleteSettingAsync(string key);

        // Account Snapshots
        Task<IEnumerable<AccountSnapshot>> GetAccountSnapshotsAsync();
        /// <summary>
        /// Snapshots are inserted as a batch and cleared all together, with no call for a single
        /// item.
        /// </summary>
        Task<bool> InsertAccountSnapshotsAsync(IEnumerable<AccountSnapshot> snapshots);
        Task<bool> ClearAccountSnapshotsAsync();

        // Governance & Approvals
        Task<IEnumerable<WorkspaceApproval>> GetApprovalsAsync();
        Task<WorkspaceApproval?> GetApprovalAsync(string domain, string targetRef);
        Task<bool> UpsertApprovalAsync(WorkspaceApproval approval);

        // Governance & Locks
        Task<IEnumerable<WorkspaceLock>> GetLocksAsync();
        Task<WorkspaceLock?> GetLockAsync(string domain, string targetRef);
        /// <summary>
        /// Acquire and release use the same domain/targetRef key as GetLockAsync, and each reports
        /// its outcome as a bool.
        /// </summary>
        Task<bool> AcquireLockAsync(WorkspaceLock @lock);
        Task<bool> ReleaseLockAsync(string domain, string targetRef);
    }
}
