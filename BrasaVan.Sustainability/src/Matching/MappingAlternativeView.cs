namespace BrasaVan.Sustainability.Matching
{
    /// <summary>
    /// What the UI needs to explain what reclassifying a mapping row would change: the
    /// quantities the row is calculated from, and the product it is mapped to now.
    /// </summary>
    public sealed class MappingRowBasis
    {
        public string MaterialClass { get; set; }
        public double VolumeM3 { get; set; }
        public double AreaM2 { get; set; }
        public double LengthM { get; set; }

        /// <summary>The product the row is mapped to now.</summary>
        public string CurrentName { get; set; }
        public double CurrentFactor { get; set; }
        public string CurrentUnit { get; set; }
        /// <summary>kg/m3 of the current product.</summary>
        public double CurrentDensity { get; set; }
    }

    /// <summary>
    /// One alternative together with the kg the row would carry with it.
    /// </summary>
    public sealed class MappingAlternativeView
    {
        public MappingAlternative Alternative { get; set; }
        /// <summary>The row's kg with that product.</summary>
        public double CarbonKg { get; set; }
        /// <summary>kg the chosen product would remove (negative) or add.</summary>
        public double? DeltaKg { get; set; }
    }
}
