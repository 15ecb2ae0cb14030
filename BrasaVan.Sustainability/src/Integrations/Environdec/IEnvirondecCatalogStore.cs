using System.Threading;
using System.Threading.Tasks;

namespace BrasaVan.Sustainability.Integrations.Environdec
{
    /// <summary>Where the Environdec catalogue is loaded from and saved to.</summary>
    public interface IEnvirondecCatalogStore
    {
        Task<EnvirondecCatalog> LoadAsync(CancellationToken ct);

        Task SaveAsync(EnvirondecCatalog catalog, CancellationToken ct);
    }
}
