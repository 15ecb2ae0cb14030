using System;
using BrasaVan.Sustainability.Contracts.Units;

namespace BrasaVan.Sustainability.Contracts.Domain
{
    /// <summary>
    /// One row of a carbon audit: what changed, where it was decided, and the before and after values.
    /// </summary>
    public class CarbonMappingChange
    {
        /// <summary>
        /// Carbon or Cost.
        /// </summary>
        public string Kind { get; set; }

        /// <summary>
        /// Where the change was decided, such as Project, Classification or Fallback.
        /// </summary>
        public string Origin { get; set; }

        public string MappingKey { get; set; }
        public string MaterialClass { get; set; }
        public string MaterialName { get; set; }
        public string Category { get; set; }

        /// <summary>
        /// The carbon declaration before this event (empty for a first-time match).
        /// </summary>
        public string FromRecordName { get; set; }

        public double? FromEmbodiedCarbon { get; set; }

        /// <summary>
        /// The carbon declaration after this event (empty when a previously matched type is cleared).
        /// </summary>
        public string ToRecordName { get; set; }

        public string ToSource { get; set; }
        public double? ToEmbodiedCarbon { get; set; }
        public string CarbonUnit { get; set; }
        public string FromCostSku { get; set; }
        public string ToCostSku { get; set; }
        public double? Confidence { get; set; }
        /// <summary>
        /// This defaults to the UTC time at which the row is created.
        /// </summary>
        public DateTime OccurredAt { get; set; } = DateTime.UtcNow;
    }

    /// <summary>
    /// One family type of the model paired with the carbon data and the cost source it resolves to, with its quantity totals.
    /// </summary>
    public class CarbonMaterialMapping
    {
        public string FamilyName { get; set; }
        public string FamilyTypeName { get; set; }
        /// <summary>
        /// Unlike BuildKey, this does not trim, so a FamilyName of "Wall " gives "Wall |Basic"
        /// while BuildKey gives "Wall|Basic". Null names leave an empty side, such as "|Basic".
        /// </summary>
        public string MappingKey => $"{FamilyName}|{FamilyTypeName}";
        public string Category { get; set; }
        public string MaterialClass { get; set; }
        public string OriginalRevitMaterialName { get; set; }
        public string CarbonHint { get; set; }
        public string MaterialDataName { get; set; }
        public string DatabaseSource { get; set; }
        public double EmbodiedCarbonKgCo2eM3 { get; set; }

        /// <summary>
        /// The GWP components of the carbon value, kept beside the total. Taken from the resolved carbon record; null where the record states none.
        /// </summary>
        public double? GwpFossil { get; set; }

        public double? GwpBiogenic { get; set; }
        public string MatchedRecordId { get; set; }

        public void TakeRecordProvenance(MaterialData record)
        {
            // A null record leaves the mapping untouched.
            if (record == null) return;
            // A blank source or stage keeps the current value. The GWP parts and the record id are
            // always replaced, so a record that lacks them clears the earlier values.
            if (!string.IsNullOrWhiteSpace(record.Source)) DatabaseSource = record.Source;
            if (!string.IsNullOrWhiteSpace(record.EpdStage)) EpdStage = record.EpdStage;
            // NaN and infinite components are stored as null, not as numbers.
            GwpFossil = Finite(record.GwpFossil);
            GwpBiogenic = Finite(record.GwpBiogenic);
            GwpLuluc = Finite(record.GwpLuluc);
            MatchedRecordId = string.IsNullOrWhiteSpace(record.RecordIdentifier) ? null : record.RecordIdentifier.Trim();
        }

        /// <summary>
        /// This turns NaN and infinities into null and passes every other value through.
        /// </summary>
        public static double? Finite(double value) => double.IsNaN(value) || double.IsInfinity(value) ? (double?)null : value;

        /// <summary>
        /// Both names are trimmed. A null name contributes nothing, so (null, "A") gives "|A".
        /// </summary>
        public static string BuildKey(string familyName, string typeName) => familyName?.Trim() + "|" + typeName?.Trim();

        /// <summary>
        /// Land use and land use change, the third GWP component next to fossil and biogenic.
        /// </summary>
        public double? GwpLuluc { get; set; }

        public double Density { get; set; }

        public string CarbonUnit { get; set; } = CarbonUnits.PerM3;

        public string EpdStage { get; set; } = "Unknown";
        public double CostEurM3 { get; set; }
        public string Notes { get; set; }
        public MappingSource Source { get; set; } = MappingSource.Default;
        /// <summary>
        /// This is an alias of Confidence, and the two share one stored value.
        /// </summary>
        public double CarbonConfidence { get => Confidence; set => Confidence = value; }

        /// <summary>
        /// What the carbon score rests on, in plain words; empty where the designer picked the record.
        /// </summary>
        public string CarbonScoreBasis { get; set; }

        public bool CarbonNeedsReview { get; set; }
        public string CarbonReviewReason { get; set; }
        /// <summary>
        /// This is an alias of Notes, so writing either one changes both.
        /// </summary>
        public string CarbonReasoning { get => Notes; set => Notes = value; }
        public string CostSku { get; set; }
        public string CostProductName { get; set; }
        public string CostSource { get; set; }
        public string CostReasoning { get; set; }
        /// <summary>
        /// This is a write-only alias that sets MappedAt.
        /// </summary>
        public DateTime LastUpdated { set => MappedAt = value; }
        public DateTime MappedAt { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// Both confidences start at 0.5 until a match sets them.
        /// </summary>
        public double Confidence { get; set; } = 0.5;
        public double CostConfidence { get; set; } = 0.5;

        /// <summary>
        /// Who made the choice: "engine" where a score basis is recorded and the source is not a user override, otherwise "user".
        /// </summary>
        public static string ChosenBy(string scoreBasis, MappingSource source)
            => !string.IsNullOrEmpty(scoreBasis) && source != MappingSource.UserOverride ? "engine" : SavedPickSentAs;

        /// <summary>How a manual selection is recorded.</summary>
        public const string SavedPickSentAs = "user";

        /// <summary>
        /// The source name of an embodied carbon value estimated from the material class.
        /// </summary>
        public const string ClassEstimateCarbonSource = "Class estimate";

        /// <summary>
        /// The source name of a cost taken from the built-in class table.
        /// </summary>
        public const string ClassDefaultCostSource = "Class default";

        /// <summary>
        /// The source name of a cost the designer typed by hand.
        /// </summary>
        public const string YourPriceCostSource = "Your price";

        /// <summary>
        /// The label of a choice carried over from an earlier project.
        /// </summary>
        public const string CarriedChoiceLabel = "Your earlier choice";

        public string ProjectKey { get; set; }
        public string ProjectKeyKind { get; set; }
        public string Market { get; set; }

        /// <summary>
        /// Where a carried-over mapping came from; null where the mapping was matched directly.
        /// </summary>
        public string CarriedFrom { get; set; }

        public bool EmbodiedCarbonOverridden { get; set; }
        public bool DensityOverridden { get; set; }
        public bool CostOverridden { get; set; }
        public int InstanceCount { get; set; }
        public double TotalVolumeM3 { get; set; }
        public double TotalAreaM2 { get; set; }
        public double TotalLengthM { get; set; }
        public double TotalMassKg { get; set; }
    }
}
