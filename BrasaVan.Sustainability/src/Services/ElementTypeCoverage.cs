using System;

namespace BrasaVan.Sustainability.Services
{
    /// <summary>
    /// Type coverage of one element set: totals, volumes by pricing path, and the
    /// per-step type counts for the carbon and the cost axis.
    /// </summary>
    public sealed class ElementTypeCoverage
    {
        /// <summary>
        /// The volume split below has no check that it adds up to TotalVolumeM3.
        /// </summary>
        public int TotalTypes { get; set; }
        public double TotalVolumeM3 { get; set; }

        /// <summary>
        /// Volumes are split by pricing path, so one element set's volume is spread over these four
        /// figures.
        /// </summary>
        public double CarbonEstimateVolumeM3 { get; set; }
        public double CostEstimateVolumeM3 { get; set; }
        public double ClassAverageVolumeM3 { get; set; }
        public double UnpricedVolumeM3 { get; set; }

        /// <summary>The Carbon axis counts.</summary>
        public StepTypeCoverage Carbon { get; } = new StepTypeCoverage();
        /// <summary>The Cost axis counts (EUR).</summary>
        public StepTypeCoverage Cost { get; } = new StepTypeCoverage();
    }

    /// <summary>
    /// One type row: its counts, volume and the per-step mapping state.
    /// </summary>
    public sealed class TypeRowFacts
    {
        public string TypeKey { get; set; }
        public int InstanceCount { get; set; }
        public double VolumeM3 { get; set; }
        public MappingState Carbon { get; set; }
        public MappingState Cost { get; set; }
    }

    /// <summary>
    /// One instance row: its type's facts plus whether each step's state is inherited.
    /// </summary>
    public sealed class InstanceRowFacts
    {
        /// <summary>
        /// Repeats the type row's fields so an instance row can be read on its own; the two
        /// Inherited flags are the only additions.
        /// </summary>
        public string TypeKey { get; set; }
        public int InstanceCount { get; set; }
        public double VolumeM3 { get; set; }
        public MappingState Carbon { get; set; }
        public MappingState Cost { get; set; }
        /// <summary>
        /// True when the Carbon state above is taken from the type rather than set on the instance.
        /// </summary>
        public bool CarbonInherited { get; set; }
        public bool CostInherited { get; set; }
    }
}
