using QuantEngine.Core.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace QuantEngine.Core.Repositories
{
    /// <summary>
    /// Thin repository contract for the <c>stock_master</c> table.
    /// </summary>
    public interface IStockRepository
    {
        // ------------------------------------------------------------------ Read

        /// <summary>Returns a single stock by its ticker symbol, or null.</summary>
        Task<Stock?> GetByTickerAsync(string ticker);

        /// <summary>Returns a single stock by its surrogate primary key, or null.</summary>
        Task<Stock?> GetByIdAsync(int stockId);

        /// <summary>Returns all active stocks.</summary>
        Task<IReadOnlyList<Stock>> GetAllActiveAsync();

        /// <summary>Returns active stocks in the given sector.</summary>
        Task<IReadOnlyList<Stock>> GetBySectorAsync(string sector);

        // ------------------------------------------------------------------ Write

        /// <summary>Inserts a new stock row. Returns the generated stock_id.</summary>
        Task<int> InsertAsync(Stock stock);

        /// <summary>Replaces an existing stock row by id.</summary>
        Task<bool> UpdateAsync(int stockId, Stock updated);

        /// <summary>Soft-deletes a stock by setting is_active = FALSE.</summary>
        Task<bool> DeactivateAsync(int stockId);
    }
}
