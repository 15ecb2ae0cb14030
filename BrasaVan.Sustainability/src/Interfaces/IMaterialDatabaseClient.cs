using System.Collections.Generic;
using System.Threading.Tasks;
using BrasaVan.Sustainability.Contracts.Domain;

namespace BrasaVan.Sustainability.Interfaces
{
    /// <summary>
    /// One searchable source of material records (EPD database, catalogue, proxy).
    /// </summary>
    public interface IMaterialDatabaseClient
    {
        string DatabaseName { get; }
        string[] SupportedRegions { get; }
        Task<List<MaterialData>> SearchMaterialAsync(string name = null, string category = null, int maxResults = 10);

        /// <summary>True when the source can price several names in one call.</summary>
        bool SupportsBatchCostLookup => false;

        /// <summary>Prices by name; sources without batch lookup price nothing.</summary>
        Task<Dictionary<string, decimal>> GetBatchCostsAsync(IEnumerable<string> names)
            => Task.FromResult(new Dictionary<string, decimal>());
    }
}
