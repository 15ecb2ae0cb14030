using System;
using System.Windows.Input;
using BrasaVan.Sustainability.Services;

namespace BrasaVan.CarbonMapping.ViewModels
{
    /// <summary>
    /// One row of the mapping grid, whatever its level: a Family/Type row, an instance
    /// material row or a compound layer row. The grid, its filters, the totals and the
    /// export read every row through this.
    /// </summary>
    public interface IMappingRow
    {
        string FamilyName { get; }
        string FamilyTypeName { get; }
        string ParameterType { get; }
        string InstanceMaterialName { get; }
        string MaterialName { get; }
        string Category { get; }
        string MaterialClass { get; }
        string RevitMaterialName { get; }
        string SourceBadgeText { get; }
        string CarbonUnit { get; }
        string CarbonUnitLabel { get; }
        string EpdStage { get; }
        string MatchedRecordId { get; }
        string CarbonSourceName { get; }
        string CostSourceName { get; }
        string CostProductName { get; }
        string CostSku { get; }
        string CarbonReviewText { get; }
        string CarbonReferenceText { get; }
        string CostReferenceText { get; }
        string MappedAtText { get; }

        double ECI { get; }
        double CostEurM3 { get; }
        double Density { get; }
        double GwpFossil { get; }
        double GwpBiogenic { get; }
        double GwpLuluc { get; }
        double VolumeM3 { get; }
        double CarbonConfidenceValue { get; }
        double CostConfidenceValue { get; }
        int InstanceCount { get; }

        bool IsSelected { get; set; }
        bool IsCarbonEstimate { get; }
        bool IsCostEstimate { get; }
        bool IsStale { get; }
        bool IsUserOverride { get; }
        bool IsDatabaseMapping { get; }
        bool IsEciInherited { get; }
        bool SavedWithoutSource { get; }
        bool CarbonUserJudged { get; }
        bool CarbonCarried { get; }
        bool CostUserJudged { get; }
        DateTime MappedAt { get; }

        MappingState CarbonState { get; }
        MappingState CostState { get; }

        ICommand ResetMappingCommand { get; }

        /// <summary>Whether the row's elements count in the report. The scan hands over only
        /// elements that are reported.</summary>
        ReportingScope Reporting => ReportingScope.Reported;

        /// <summary>Where the row's match came from, as its source badge names it.</summary>
        string MatchSource => SourceBadgeText;

        /// <summary>Push every display property as changed.</summary>
        void RefreshAll();
    }

    /// <summary>Whether a row's elements are part of the reported building.</summary>
    public enum ReportingScope
    {
        Reported,
        NotReported
    }
}
