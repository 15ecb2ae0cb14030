namespace BrasaVan.Sustainability.Contracts.Domain
{
    /// <summary>
    /// One layer of an element's assembly: its material, thickness and volume, the record it was
    /// matched to, and the carbon it carries. The *Override fields hold the user's per-layer
    /// choice; null or blank where none was made.
    /// </summary>
    public class MaterialLayer
    {
        public int LayerIndex { get; set; }
        public long MaterialId { get; set; }
        public string MaterialName { get; set; }
        public string MaterialClass { get; set; }
        public bool IsStructural { get; set; }

        /// <summary>Thickness counted, in metres.</summary>
        public double ThicknessM { get; set; }
        /// <summary>Thickness as authored, in mm, kept when the counted thickness was capped.</summary>
        public double OriginalThicknessMm { get; set; }
        public bool ThicknessAutoCorrected { get; set; }
        public double VolumeM3 { get; set; }
        public double DensityKgM3 { get; set; }
        public string DensitySource { get; set; }
        public double? StatedStrengthMpa { get; set; }

        /// <summary>The matched record's factor, in <see cref="CarbonUnit"/>.</summary>
        public double EmbodiedCarbonFactor { get; set; }
        public string CarbonUnit { get; set; }
        public string DataSource { get; set; }
        public string MatchedRecordName { get; set; }
        public string EciChosenBy { get; set; }
        public double EciRecordDensity { get; set; }
        /// <summary>Layer carbon in kgCO2e.</summary>
        public double TotalCarbon { get; set; }
        /// <summary>Layer material cost, in the project's currency.</summary>
        public double TotalCost { get; set; }
        /// <summary>Biogenic carbon content in kgCO2e; NaN where the record does not report it.</summary>
        public double BiogenicCarbonKg { get; set; } = double.NaN;

        public double? EmbodiedCarbonKgCo2eM3Override { get; set; }
        public string CarbonUnitOverride { get; set; }
        public string RecordNameOverride { get; set; }
        public string DatabaseSourceOverride { get; set; }
        public double? CostEurM3Override { get; set; }
    }
}
