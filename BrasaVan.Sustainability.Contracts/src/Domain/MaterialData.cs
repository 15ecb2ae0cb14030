using System;

namespace BrasaVan.Sustainability.Contracts.Domain
{
    /// <summary>
    /// One record of a material database: its carbon factor with unit and stage, the GWP parts,
    /// density, cost and where it came from. No JSON renames, so it reads under snake_case and
    /// default naming alike. The GWP parts are NaN where the record does not report them.
    /// </summary>
    public class MaterialData
    {
        public int MaterialId { get; set; }
        public string RecordIdentifier { get; set; }
        public string Name { get; set; }
        public string NormalizedName { get; set; }
        public string Category { get; set; }
        public double EmbodiedCarbon { get; set; }
        public string CarbonUnit { get; set; }
        public string EpdStage { get; set; }
        public double GwpFossil { get; set; } = double.NaN;
        public double GwpBiogenic { get; set; } = double.NaN;
        public double GwpLuluc { get; set; } = double.NaN;
        public double Density { get; set; }
        public double Cost { get; set; }
        public double Confidence { get; set; }
        public double? SourceQuality { get; set; }
        public string Source { get; set; }
        public DateTime SourceDate { get; set; }
        public string Notes { get; set; }
        public bool IsIcelandMultiplied { get; set; }
        public string DatasetKind { get; set; }
        public string Description { get; set; }
        public string Applicability { get; set; }
        public string Composition { get; set; }
        public string ClassificationPath { get; set; }
    }
}
