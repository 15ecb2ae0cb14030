namespace BrasaVan.Sustainability.Services
{
    /// <summary>
    /// Provider-agnostic material query.
    /// </summary>
    public class MaterialQuery
    {
        /// <summary>Material class token from the model (e.g., "CONC_C30_37", "STEEL_S355", "GYPSUM").</summary>
        public string MaterialClass { get; set; }

        /// <summary>Human-readable material name / label.</summary>
        public string MaterialName { get; set; }

        /// <summary>Construction category — Concrete, Steel, Timber, Masonry, Gypsum, Metal, Other.</summary>
        public string Category { get; set; }

        /// <summary>Normalised key from the L1 cache (e.g., "Concrete_C30/37").</summary>
        public string Key { get; set; }

        /// <summary>Concrete grade parsed from the class (e.g., "C30/37"). Null for non-concrete materials.</summary>
        public string ConcreteGrade { get; set; }

        /// <summary>Structural element type (Column / Beam / Wall / Slab), when known.</summary>
        public string ElementType { get; set; }

        /// <summary>Whether the element is structural (true) or infill/finishing (false).</summary>
        public bool IsStructural { get; set; }

        /// <summary>ISO 3166-1 alpha-2 region code (e.g., "NO", "SE").</summary>
        public string RegionCode { get; set; }
    }
}
