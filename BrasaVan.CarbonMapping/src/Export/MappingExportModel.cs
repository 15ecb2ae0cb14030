/*
 * Holds everything the mapping workbook prints, as plain data: project totals and counts, one
 * summary per status group, and category blocks that each carry their own rows. The only computed
 * value is CarbonPerGfa. The collections are get-only and start empty, so they are never null and
 * are filled by adding to them.
 */
using System;
using System.Collections.Generic;
using BrasaVan.Sustainability.Services;

namespace BrasaVan.CarbonMapping.Export
{
    /// <summary>
    /// Everything the mapping workbook shows, built by <see cref="MappingExportBuilder"/> from
    /// the mapping rows; the writer only lays it out.
    /// </summary>
    public sealed class MappingExportModel
    {
        public string ProjectName { get; set; }
        public DateTime ExportedAt { get; set; }
        public string CurrencySymbol { get; set; }
        public int TotalRows { get; set; }
        public int TypeRows { get; set; }
        public int InstanceRows { get; set; }
        public int LayerRows { get; set; }
        public string HeaderCountText { get; set; }
        public int TotalElements { get; set; }
        public double TotalVolumeM3 { get; set; }
        public double TotalCarbonKgCo2e { get; set; }
        public double TotalCost { get; set; }
        public int CarbonIdentifiedElements { get; set; }
        public int CostIdentifiedElements { get; set; }
        public int RowsNeedingReview { get; set; }
        public double? AverageConfidence { get; set; }
        public ElementTypeCoverage TypeCoverage { get; set; }
        public string IdentifiedSummaryText { get; set; }
        public string EstimateVolumeText { get; set; }
        public string PriceCoverageText { get; set; }

        /// <summary>Set by the host; null when the model has no floor area.</summary>
        public double? GrossFloorAreaM2 { get; set; }
        public bool GfaCountsExternal { get; set; }
        /// <summary>
        /// A lifted comparison with a null area is false, so a null, zero or negative area yields
        /// null instead of dividing. For example, 120 000 kgCO₂e over 1 500 m² gives 80.
        /// </summary>
        public double? CarbonPerGfa => GrossFloorAreaM2 > 0 ? TotalCarbonKgCo2e / GrossFloorAreaM2 : null;

        /// <summary>
        /// Get-only lists: the builder fills them in place and cannot replace them.
        /// </summary>
        public List<MappingSourceSummary> Sources { get; } = new List<MappingSourceSummary>();
        public List<MappingExportCategory> Categories { get; } = new List<MappingExportCategory>();
    }

    /// <summary>One status group's share of the rows, volume, carbon and cost.</summary>
    public sealed class MappingSourceSummary
    {
        public MappingStatusKind Kind { get; set; }
        public string Label { get; set; }
        public int Rows { get; set; }
        public double RowPercent { get; set; }
        public int Elements { get; set; }
        public double VolumeM3 { get; set; }
        public double VolumePercent { get; set; }
        public double CarbonKgCo2e { get; set; }
        public double CarbonPercent { get; set; }
        public double Cost { get; set; }
        public double CostPercent { get; set; }
        public double? AverageConfidence { get; set; }
    }

    /// <summary>One category block: its totals and its rows.</summary>
    public sealed class MappingExportCategory
    {
        public string Name { get; set; }
        public int Elements { get; set; }
        public int CarbonIdentifiedElements { get; set; }
        public int CostIdentifiedElements { get; set; }
        public double VolumeM3 { get; set; }
        public double CarbonKgCo2e { get; set; }
        public double CarbonPercent { get; set; }
        public double Cost { get; set; }
        public double CostPercent { get; set; }
        public double UnassignedCarbonVolumeM3 { get; set; }
        public double UnassignedCostVolumeM3 { get; set; }
        /// <summary>
        /// The category's rows in the order they are added; the writer prints each block from this
        /// list.
        /// </summary>
        public List<MappingExportRow> Rows { get; } = new List<MappingExportRow>();
    }

    /// <summary>One mapping row as the workbook prints it.</summary>
    public sealed class MappingExportRow
    {
        public MappingStatusKind Status { get; set; }
        public string StatusText { get; set; }
        public string Category { get; set; }
        public string Family { get; set; }
        public string TypeName { get; set; }
        public string Level { get; set; }
        public string LayerLabel { get; set; }
        public string Material { get; set; }
        public string InstanceMaterial { get; set; }
        public string RevitMaterial { get; set; }
        public string MaterialClass { get; set; }
        public string Source { get; set; }
        public string EstimateText { get; set; }
        public string NeedsReview { get; set; }
        public string Notes { get; set; }
        /// <summary>
        /// Held as text, although its column's kind is Date.
        /// </summary>
        public string MappedOn { get; set; }
        public string CarbonSource { get; set; }
        public double Eci { get; set; }
        public string Unit { get; set; }
        public string QuantityBasis { get; set; }
        public string EpdStage { get; set; }
        public double? GwpFossil { get; set; }
        public double? GwpBiogenic { get; set; }
        public double? GwpLuluc { get; set; }
        public string RecordId { get; set; }
        public double Density { get; set; }
        public double? CarbonConfidence { get; set; }
        public bool CarbonJudged { get; set; }
        public bool CarbonCarried { get; set; }
        public string CarbonReference { get; set; }
        public int Elements { get; set; }
        public double VolumeM3 { get; set; }
        /// <summary>
        /// Nullable, and the carbon column passes null through unchanged.
        /// </summary>
        public double? CarbonKgCo2e { get; set; }
        /// <summary>
        /// On a 0–100 scale; the share column divides it by 100 before the Percent format is
        /// applied.
        /// </summary>
        public double? CarbonPercent { get; set; }
        /// <summary>
        /// The cost column labels this value as a price per m³ in the model's currency.
        /// </summary>
        public double Cost { get; set; }
        public string CostProduct { get; set; }
        public string CostSource { get; set; }
        public string CostSku { get; set; }
        public double? CostConfidence { get; set; }
        public bool CostJudged { get; set; }
        public string CostReference { get; set; }
        public bool IsEciInherited { get; set; }
        /// <summary>
        /// Read by the Outdated column, which prints the outdated tag only when this is true.
        /// </summary>
        public bool IsStale { get; set; }
        public bool IsCarbonEstimate { get; set; }
        public bool IsCostEstimate { get; set; }
    }
}
