/*
 * Checks arguments and forwards approval and lock requests to a workspace repository, with no
 * state or logic of its own. The domain and targetRef keys are rejected when blank and trimmed
 * before lookup, so " x " and "x" reach the same record. Whole approval and lock objects are only
 * null-checked and passed through unchanged.
 */
using QuantEngine.Core.Interfaces;
using QuantEngine.Core.Models;

namespace QuantEngine.Application.Services {
    public class ApprovalService {
        private readonly IWorkspaceRepository _repository;
        public ApprovalService(IWorkspaceRepository repository) {
            _repository = repository;
        }

        public Task<IEnumerable<WorkspaceApproval>> GetApprovalsAsync() => _repository.GetApprovalsAsync();
        public Task<WorkspaceApproval?> GetApprovalAsync(string domain, string targetRef) => _repository.GetApprovalAsync(RequireValue(domain, nameof(domain)), RequireValue(targetRef, nameof(targetRef)));
        public Task<bool> UpsertApprovalAsync(WorkspaceApproval approval) {
            ArgumentNullException.ThrowIfNull(approval);
            return _repository.UpsertApprovalAsync(approval);
        }

        public Task<IEnumerable<WorkspaceLock>> GetLocksAsync() => _repository.GetLocksAsync();
        public Task<WorkspaceLock?> GetLockAsync(string domain, string targetRef) => _repository.GetLockAsync(RequireValue(domain, nameof(domain)), RequireValue(targetRef, nameof(targetRef)));
        /// <summary>
        /// The true or false result comes straight from the repository; nothing here decides when a
        /// lock is granted.
        /// </summary>
        public Task<bool> AcquireLockAsync(WorkspaceLock @lock) {
            ArgumentNullException.ThrowIfNull(@lock);
            return _repository.AcquireLockAsync(@lock);
        }
        public Task<bool> ReleaseLockAsync(string domain, string targetRef) => _repository.ReleaseLockAsync(RequireValue(domain, nameof(domain)), RequireValue(targetRef, nameof(targetRef)));

        /// <summary>
        /// Throws ArgumentException carrying the caller's parameter name for null, empty or
        /// whitespace input; otherwise returns the trimmed value, so "  abc " becomes "abc".
        /// </summary>
        private static string RequireValue(string value, string parameterName) {
            if (string.IsNullOrWhiteSpace(value)) {
                throw new ArgumentException("Value is required.", parameterName);
            }

            return value.Trim();
        }
    }
}
