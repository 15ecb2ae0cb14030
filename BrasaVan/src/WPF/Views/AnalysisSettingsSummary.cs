/*
 * Settable properties with no logic of their own. Whoever builds the summary supplies every value,
 * and nothing here validates or converts them.
 */
namespace BrasaVan.WPF.Views
{
    /// <summary>The couple of analysis settings the study panel shows read-only.</summary>
    public sealed class AnalysisSettingsSummary
    {
        public string Region { get; set; }
        public string ClimateCity { get; set; }

        // Building configuration
        public string BuildingType { get; set; }
        /// <summary>
        /// Nullable, so a missing floor area can be told apart from 0. The other numbers default to
        /// 0 when left unset.
        /// </summary>
        public double? GrossFloorAreaM2 { get; set; }
        public double LiveLoadKnPerM2 { get; set; }

        // Structural efficiency
        public bool StructuralEfficiencyEnabled { get; set; }
        public double OptimalCapacityRatio { get; set; }
        public double MinimumAcceptableRatio { get; set; }

        // LCA parameters
        public double ElectricityPriceEurPerKwh { get; set; }
        public int BuildingLifetimeYears { get; set; }

        public bool HmsComplianceEnabled { get; set; }

        public string RegionWarning { get; set; }
    }
}
