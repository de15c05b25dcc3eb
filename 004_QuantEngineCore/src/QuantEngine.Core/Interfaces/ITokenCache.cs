/*
 * Stores a token per account with an expiry time, returns a nullable cached token and purges
 * expired entries.
 */
using System;
using System.Threading.Tasks;

namespace QuantEngine.Core.Interfaces
{
    public interface ITokenCache
    {
        Task<string?> GetCachedTokenAsync(string account);
        Task SaveTokenAsync(string account, string token, DateTime expiresAt);
        Task ClearExpiredTokensAsync();
    }
}
