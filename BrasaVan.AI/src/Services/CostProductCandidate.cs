using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BrasaVan.AI.Services
{
    /// <summary>
    /// A priced product that can be named as a cost source.
    /// </summary>
    public sealed class CostProductCandidate
    {
        /// <summary>
        /// Every string starts empty rather than null, so unset members need no null check.
        /// </summary>
        public string Sku { get; set; } = "";
        public string Name { get; set; } = "";
        public string MaterialClass { get; set; } = "";
        public double PriceEurM3 { get; set; }
        public string Source { get; set; } = "";
        public string SourceUrl { get; set; } = "";
    }
}
