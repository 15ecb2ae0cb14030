using System;
using System.Collections.Generic;

namespace BrasaVan.Sustainability.Contracts.Domain
{
    /// <summary>
    /// A user's selection for ONE element instance, keyed by the semantic
    /// family + type + instance-material identity (FamilyName, FamilyTypeName,
    /// InstanceMaterialName) rather than the host's material id: a type
    /// material and any "by category" material share that id, so it cannot
    /// address a single instance. The instance-material name is the portable
    /// half of the key; family and type are the full key. Where no instance
    /// material exists the material name stands in, since an instance can only
    /// differ from its type by carrying its own name.
    /// </summary>
    public class InstanceMaterialOverride
    {
        public string FamilyName { get; set; }
        public string FamilyTypeName { get; set; }
        public string InstanceMaterialName { get; set; }

        /// <summary>Composite key: "Family|Type|InstanceMaterial".</summary>
        public string MappingKey
        {
            // Computed on every read, so editing any of the three names changes the key. An entry
            // already stored under the old key is not moved.
            get => BuildKey(FamilyName, FamilyTypeName, InstanceMaterialName);
        }

        /// <summary>
        /// Each part is trimmed, and a null becomes an empty segment. Example: (" Wall ", "Basic
        /// 200", null) gives "Wall|Basic 200|". Case is kept, so keys differing only in case stay
        /// distinct in a default dictionary.
        /// </summary>
        public static string BuildKey(string familyName, string typeName, string instanceMaterial)
            => $"{familyName?.Trim()}|{typeName?.Trim()}|{instanceMaterial?.Trim()}";

        public string Category { get; set; }
        public string MaterialClass { get; set; }

        /// <summary>
        /// The displayed record's own name, equal to the prefilled name on an
        /// untouched save (the user only renames by editing).
        /// </summary>
        public string MaterialDataName { get; set; }

        /// <summary>database_source attribution the matching engine uses.</summary>
        public string DatabaseSource { get; set; }
        /// <summary>
        /// Per m3 under the default CarbonUnit below; that field records any other unit.
        /// </summary>
        public double EmbodiedCarbonKgCo2eM3 { get; set; }

        /// <summary>Per-stage GWP split (EN 15804+A2, A1-A3), present only when
        /// the displayed record carries stage attributions in its source file.
        /// Null when unknown.</summary>
        public double? GwpFossil { get; set; }
        public double? GwpBiogenic { get; set; }

        /// <summary>The matched record's id, where one exists, so runtime
        /// diagnostics can state which record a mapping chose.</summary>
        public string MatchedRecordId { get; set; }
        /// <summary>
        /// Like the other stage values, null means unknown, not zero.
        /// </summary>
        public double? GwpLuluc { get; set; }
        public double Density { get; set; }
        public double CostEurM3 { get; set; }
        public string CostSource { get; set; }

        /// <summary>
        /// The retail identity cited for a live-priced unit cost (the named SKU
        /// or product and the store the price came from), present only when the
        /// override carried a live cost with a citation. The cost source alone is
        /// a bare category; this keeps the cost record's named identity in
        /// machine-readable form.
        /// </summary>
        public string CostProductName { get; set; }
        public string CostSku { get; set; }
        public double CostConfidence { get; set; }
        public string CostReasoning { get; set; }
        public double CarbonConfidence { get; set; }
        /// <summary>local-decision, critic-derated or needs-review for the carbon match.</summary>
        public string CarbonScoreBasis { get; set; }
        public bool CarbonNeedsReview { get; set; }
        public string CarbonReviewReason { get; set; }
        public string CarbonReasoning { get; set; }
        public string Notes { get; set; }
        public bool CostOverridden { get; set; }
        public int InstanceCount { get; set; }
        public double TotalVolumeM3 { get; set; }
        /// <summary>
        /// Initialised to UTC now when the object is built, so an unset value still records when it
        /// was made.
        /// </summary>
        public DateTime MappedAt { get; set; } = DateTime.UtcNow;
        public string CarbonUnit { get; set; } = "kgCO2e/m3";
        public string EpdStage { get; set; } = "Unknown";
        public MappingSource Source { get; set; } = MappingSource.Default;
        /// <summary>
        /// Starts at 0.5 with MappingSource.Default until the mapping sets its own values.
        /// </summary>
        public double Confidence { get; set; } = 0.5;
    }

    /// <summary>
    /// The per-instance counterpart of CarbonMappingStore, with the same "1.0" schema envelope.
    /// </summary>
    public class InstanceMaterialOverrideStore
    {
        public string SchemaVersion { get; set; } = "1.0";
        public DateTime LastSaved { get; set; }

        /// <summary>Keyed by InstanceMaterialOverride.MappingKey.</summary>
        public Dictionary<string, InstanceMaterialOverride> Overrides { get; set; }
            = new Dictionary<string, InstanceMaterialOverride>();
    }
}
