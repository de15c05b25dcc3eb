/*
 * Plain row models for the workspace tables: accounts, sessions, settings, approvals and locks.
 * Every timestamp, and the account's active flag, is held as a string rather than a typed value,
 * so callers parse and format them. The types carry no behavior or validation.
 */
namespace QuantEngine.Core.Models
{
    /// <summary>Row of quantengine.workspace_account (timestamps as ISO-8601 text).</summary>
    public class WorkspaceAccount
    {
        public int Ordinal { get; set; }
        public string Username { get; set; } = string.Empty;
        public string PasswordHash { get; set; } = string.Empty;
        public string Role { get; set; } = string.Empty;

        /// <summary>"true" or "false".</summary>
        public string IsActive { get; set; } = "true";
        public string CreatedAt { get; set; } = string.Empty;
        public string UpdatedAt { get; set; } = string.Empty;
    }

    /// <summary>Row of quantengine.workspace_session.</summary>
    public class WorkspaceSession
    {
        /// <summary>
        /// The session is identified by a hash of its token, so the token itself is not part of
        /// this row.
        /// </summary>
        public string SessionTokenHash { get; set; } = string.Empty;
        public string Username { get; set; } = string.Empty;
        public string Role { get; set; } = string.Empty;
        public string CreatedAt { get; set; } = string.Empty;
        public string ExpiresAt { get; set; } = string.Empty;
        /// <summary>
        /// Unlike the other timestamps, this one is nullable, so a session that was never revoked
        /// has no value here.
        /// </summary>
        public string? RevokedAt { get; set; }
    }

    /// <summary>Row of quantengine.settings.</summary>
    public class Setting
    {
        public int Ordinal { get; set; }
        public string Key { get; set; } = string.Empty;
        /// <summary>
        /// The value is JSON text, and parsing it is left to the caller.
        /// </summary>
        public string ValueJson { get; set; } = string.Empty;
        public string? Note { get; set; }
        public string UpdatedAt { get; set; } = string.Empty;
    }

    /// <summary>Row of quantengine.workspace_approval_v2.</summary>
    public class WorkspaceApproval
    {
        public string Domain { get; set; } = string.Empty;
        public string TargetRef { get; set; } = string.Empty;
        public string Status { get; set; } = string.Empty;
        /// <summary>
        /// The approver and approval time are nullable, so a row can exist before anyone has
        /// approved it.
        /// </summary>
        public string? ApprovedBy { get; set; }
        public string? ApprovedAt { get; set; }
        public string? Note { get; set; }
        public string UpdatedAt { get; set; } = string.Empty;
    }

    /// <summary>Row of quantengine.workspace_lock.</summary>
    public class WorkspaceLock
    {
        public string Domain { get; set; } = string.Empty;
        public string TargetRef { get; set; } = string.Empty;
        public string LockedBy { get; set; } = string.Empty;
        public string? Reason { get; set; }
        public string LockedAt { get; set; } = string.Empty;
    }
}
