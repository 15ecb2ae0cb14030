using BrasaVan.Sustainability.Contracts.Domain;

namespace BrasaVan.Sustainability.Integrations.Environdec
{
    /// <summary>
    /// The outcome of mapping one EPD record: the material, or the reason it was skipped.
    /// </summary>
    public sealed class EnvirondecMapResult
    {
        public MaterialData Material { get; set; }
        public string SkipReason { get; set; }
        /// <summary>
        /// True exactly when Material is set; SkipReason plays no part.
        /// </summary>
        public bool Mapped => Material != null;
    }
}
