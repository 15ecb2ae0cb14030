using System;
using System.Collections.Generic;
using BrasaVan.Sustainability.Contracts.Domain;

namespace BrasaVan.Sustainability.Services
{
    /// <summary>
    /// A user's selection for ONE layer row of a layered family type, keyed by
    /// family + type + layer index. The layer-level twin of
    /// <see cref="InstanceMaterialOverride"/>, with the same record fields.
    /// </summary>
    public class LayerMaterialOverride
    {
        public string FamilyName { get; set; }
        public string FamilyTypeName { get; set; }
        public int LayerIndex { get; set; }

        /// <summary>Composite key: "Family|Type|LayerIndex".</summary>
        public string MappingKey => BuildKey(FamilyName, FamilyTypeName, LayerIndex);

        /// <summary>Each name is trimmed, and a null becomes an empty segment.</summary>
        public static string BuildKey(string familyName, string typeName, int layerIndex)
            => $"{familyName?.Trim()}|{typeName?.Trim()}|{layerIndex}";

        /// <summary>The layer's own material name in the model.</summary>
        public string OriginalLayerMaterialName { get; set; }
        /// <summary>A row the user added by hand rather than one read from the model.</summary>
        public bool UserAdded { get; set; }
        /// <summary>The assembly a user-added row came from, when it was built from one.</summary>
        public string AssemblyName { get; set; }
        public double ThicknessM { get; set; }
        public double TotalAreaM2 { get; set; }
        public double TotalLengthM { get; set; }
        public double TotalMassKg { get; set; }

        public string Category { get; set; }
        public string MaterialClass { get; set; }
        public string MaterialDataName { get; set; }
        public string DatabaseSource { get; set; }
        public double EmbodiedCarbonKgCo2eM3 { get; set; }
        public double? GwpFossil { get; set; }
        public double? GwpBiogenic { get; set; }
        public double? GwpLuluc { get; set; }
        public string MatchedRecordId { get; set; }
        public double Density { get; set; }
        public double CostEurM3 { get; set; }
        public string CostSource { get; set; }
        public string CostProductName { get; set; }
        public string CostSku { get; set; }
        public double CostConfidence { get; set; }
        public string CostReasoning { get; set; }
        public double CarbonConfidence { get; set; }
        public string CarbonScoreBasis { get; set; }
        public bool CarbonNeedsReview { get; set; }
        public string CarbonReviewReason { get; set; }
        public string CarbonReasoning { get; set; }
        public string Notes { get; set; }
        public bool CostOverridden { get; set; }
        public int InstanceCount { get; set; }
        public double TotalVolumeM3 { get; set; }
        public DateTime MappedAt { get; set; } = DateTime.UtcNow;
        public string CarbonUnit { get; set; } = "kgCO2e/m3";
        public string EpdStage { get; set; } = "Unknown";
        public MappingSource Source { get; set; } = MappingSource.Default;
        public double Confidence { get; set; } = 0.5;
    }

    /// <summary>The file envelope of the layer overrides (carbon_layer_overrides.json).</summary>
    public class LayerMaterialOverrideStore
    {
        public string SchemaVersion { get; set; } = "1.0";
        public DateTime LastSaved { get; set; }

        /// <summary>Keyed by LayerMaterialOverride.MappingKey.</summary>
        public Dictionary<string, LayerMaterialOverride> Overrides { get; set; }
            = new Dictionary<string, LayerMaterialOverride>();
    }
}
