/*
 * Carries candidate alternatives for a material: a scored carbon-database record with its review
 * flag and reason, and a scored price-feed product.
 */
using BrasaVan.Sustainability.Contracts.Domain;

namespace BrasaVan.WPF.Services
{
    public sealed class CarbonAlternative
    {
        public MaterialData Record { get; set; }
        public double Score { get; set; }
        public bool NeedsReview { get; set; }
        public string ReviewReason { get; set; }
    }

    public sealed class CostAlternative
    {
        public SustainabilityEngineClient.PriceFeedProduct Product { get; set; }
        public double Score { get; set; }
    }
}
