/*
 * Describes the saved form of one analysis as four sections: metadata, whole-building metrics,
 * per-category breakdowns and the thermal settings. Every type is a plain property bag. Each
 * section and collection is created at construction, so a newly built snapshot has no null parts
 * to check.
 */
using System;
using System.Collections.Generic;

namespace BrasaVan.Sustainability.Contracts.Domain
{
    /// <summary>An OPT (BrasaVan project) snapshot file: one saved analysis (see OptFileService).</summary>
    public class OptSnapshot
    {
        /// <summary>
        /// Initialized here so code filling a new snapshot can set fields without first creating
        /// the section.
        /// </summary>
        public MetadataModel Metadata { get; set; } = new MetadataModel();
        public MetricsModel Metrics { get; set; } = new MetricsModel();
        public BreakdownModel Breakdown { get; set; } = new BreakdownModel();
        public ThermalDataModel ThermalData { get; set; } = new ThermalDataModel();
    }

    public class MetadataModel
    {
        public DateTime Timestamp { get; set; }
        public string ProjectName { get; set; }
        public string RevitProjectPath { get; set; }
        public string BrasaVanVersion { get; set; }
        public Guid AnalysisId { get; set; }
    }

    public class MetricsModel
    {
        public double TotalCost { get; set; }
        public double MaterialCost { get; set; }
        public double TotalCarbon { get; set; }
        public double TotalCarbonCost { get; set; }
        public double TotalOperationalEnergy { get; set; }
        public double TotalOperationalCost { get; set; }
        public double HeatingEnergy { get; set; }
        public double CoolingEnergy { get; set; }
        public double HeatingCost { get; set; }
        public double CoolingCost { get; set; }
        public double GrossFloorArea { get; set; }
        public double TotalVolume { get; set; }
        public int TotalElements { get; set; }
        public double R_SSD { get; set; }
        public string R_SSD_Rating { get; set; }
        /// <summary>
        /// Nullable, unlike the per-category AverageConfidence, which defaults to 0.
        /// </summary>
        public double? AverageCapacityRatio { get; set; }
    }

    public class BreakdownModel
    {
        /// <summary>
        /// Keyed by category name with the default comparer, so keys differing only in case are
        /// separate entries.
        /// </summary>
        public Dictionary<string, double> CostByCategory { get; set; } = new Dictionary<string, double>();
        public List<CategoryBreakdownItem> CategoryBreakdowns { get; set; } = new List<CategoryBreakdownItem>();
        /// <summary>
        /// Keyed by life-cycle stage name and, like the cost map, case-sensitive.
        /// </summary>
        public Dictionary<string, double> CarbonByLifecycle { get; set; } = new Dictionary<string, double>();
    }

    public class CategoryBreakdownItem
    {
        public string Category { get; set; }
        public int ElementCount { get; set; }
        public double MaterialCost { get; set; }
        public double TotalCarbon { get; set; }
        public double TotalCarbonCost { get; set; }
        public double TotalCost { get; set; }
        public double OperationalEnergy { get; set; }
        public double OperationalEnergyCost { get; set; }
        public double AverageConfidence { get; set; }
    }

    public class ThermalDataModel
    {
        public string ClimateCity { get; set; }
        public double ElectricityPrice { get; set; }
    }
}
