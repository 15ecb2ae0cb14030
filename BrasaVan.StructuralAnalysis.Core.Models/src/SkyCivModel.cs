using Newtonsoft.Json;
using System.Collections.Generic;

namespace BrasaVan.StructuralAnalysis.Core.Models
{
    /// <summary>
    /// SkyCiv-compatible analytical model for FEA solver consumption.
    /// </summary>
    public class SkyCivModel
    {
        [JsonProperty("settings")]
        public SkyCivSettings Settings { get; set; } = new SkyCivSettings();

        [JsonProperty("nodes")]
        public Dictionary<string, SkyCivNode> Nodes { get; set; } = new Dictionary<string, SkyCivNode>();

        [JsonProperty("members")]
        public Dictionary<string, SkyCivMember> Members { get; set; } = new Dictionary<string, SkyCivMember>();

        /// <summary>
        /// Left null rather than empty so the "plates" key is left out of the JSON; an empty
        /// dictionary would be written as {}. The other Ignore-marked collections behave the same
        /// way.
        /// </summary>
        [JsonProperty("plates", NullValueHandling = NullValueHandling.Ignore)]
        public Dictionary<string, SkyCivPlate> Plates { get; set; }

        /// <summary>
        /// Object values serialise by their runtime type, so each entry's shape is decided by
        /// whatever is stored.
        /// </summary>
        [JsonProperty("sections")]
        public Dictionary<string, object> Sections { get; set; } = new Dictionary<string, object>();

        [JsonProperty("materials")]
        public Dictionary<string, SkyCivMaterial> Materials { get; set; } = new Dictionary<string, SkyCivMaterial>();

        [JsonProperty("supports")]
        public Dictionary<string, SkyCivSupport> Supports { get; set; } = new Dictionary<string, SkyCivSupport>();

        [JsonProperty("line_supports", NullValueHandling = NullValueHandling.Ignore)]
        public Dictionary<string, SkyCivLineSupport> LineSupports { get; set; }

        [JsonProperty("point_loads", NullValueHandling = NullValueHandling.Ignore)]
        public Dictionary<string, SkyCivPointLoad> PointLoads { get; set; }

        [JsonProperty("distributed_loads", NullValueHandling = NullValueHandling.Ignore)]
        public Dictionary<string, SkyCivDistributedLoad> DistributedLoads { get; set; }

        [JsonProperty("area_loads", NullValueHandling = NullValueHandling.Ignore)]
        public Dictionary<string, SkyCivAreaLoad> AreaLoads { get; set; }

        /// <summary>
        /// With no JsonProperty, this is written under its C# name unless the serializer settings
        /// rename it. The same holds for StairCount, ArchitecturalModelReason, NonStructural and
        /// the two id sets below.
        /// </summary>
        public bool ArchitecturalModel { get; set; }

        /// <summary>
        /// Null is written out as "StairCount": null, because no null handling is set here.
        /// </summary>
        public int? StairCount { get; set; }

        [JsonProperty("model_quality_notes", NullValueHandling = NullValueHandling.Ignore)]
        public List<string> ModelQualityNotes { get; set; }

        [JsonProperty("supports_above_footing_elements", NullValueHandling = NullValueHandling.Ignore)]
        public List<NotAssessedElement> SupportsAboveFootingElements { get; set; }

        public string ArchitecturalModelReason { get; set; }

        /// <summary>
        /// JsonIgnore members stay in memory and are never written to the model JSON.
        /// </summary>
        [JsonIgnore]
        public (int, int, int, int)? StructuralInfo { get; set; }

        [JsonIgnore]
        public bool KeepParallelMembers { get; set; }

        /// <summary>
        /// Null by default, unlike the other ignored collections, so readers must check for null.
        /// </summary>
        [JsonIgnore]
        public HashSet<int> FoundedSupportNodes { get; set; }

        [JsonProperty("load_combinations")]
        public Dictionary<string, SkyCivLoadCombination> LoadCombinations { get; set; } = new Dictionary<string, SkyCivLoadCombination>();

        /// <summary>
        /// Starts with one entry keyed "1", so self_weight is always written unless the dictionary
        /// is replaced or emptied.
        /// </summary>
        [JsonProperty("self_weight")]
        public Dictionary<string, SkyCivSelfWeightItem> SelfWeight { get; set; } = new Dictionary<string, SkyCivSelfWeightItem>
        {
            { "1", new SkyCivSelfWeightItem() }
        };

        [JsonIgnore]
        public Dictionary<int, long> SkyCivMemberToRevitId { get; set; } = new Dictionary<int, long>();

        [JsonIgnore]
        public Dictionary<int, long> SkyCivPlateToRevitId { get; set; } = new Dictionary<int, long>();

        [JsonIgnore]
        public Dictionary<int, int> MemberMaterialIds { get; set; } = new Dictionary<int, int>();

        [JsonIgnore]
        public Dictionary<int, int> PlateMaterialIds { get; set; } = new Dictionary<int, int>();
        [JsonIgnore]
        public Dictionary<int, string> PlateCategoryMap { get; set; } = new Dictionary<int, string>();
        [JsonIgnore]
        public Dictionary<int, double> CompositeDeckPlates { get; set; } = new Dictionary<int, double>();
        [JsonIgnore]
        public Dictionary<int, (double qk, double g1k)> FloorLoadMaterials { get; set; } = new Dictionary<int, (double qk, double g1k)>();
        [JsonIgnore]
        public System.Collections.Generic.Dictionary<int, string> MemberCategoryMap { get; set; } = new System.Collections.Generic.Dictionary<int, string>();
        [JsonIgnore]
        public Dictionary<int, string> PlateSourceGuidMap { get; set; } = new Dictionary<int, string>();
        [JsonIgnore]
        public Dictionary<int, string> MemberSourceGuidMap { get; set; } = new Dictionary<int, string>();
        [JsonIgnore]
        public Dictionary<long, long> DuplicateRevitIdToCanonicalRevitId { get; set; } = new Dictionary<long, long>();

        /// <summary>Revit element ids of synthetic elements that are kept as nodes and supports
        /// but carry no member, plate or load.</summary>
        [JsonIgnore]
        public HashSet<long> SyntheticRevitIds { get; set; } = new HashSet<long>();

        /// <summary>Model material ids whose density is a class default rather than a value
        /// read from the source model.</summary>
        [JsonIgnore]
        public HashSet<int> DensityAssumedMaterialIds { get; set; } = new HashSet<int>();

        /// <summary>Non-structural elements, reported separately from the structural members.</summary>
        public List<NotAssessedElement> NonStructural { get; set; } = new List<NotAssessedElement>();

        /// <summary>Revit element ids of elements whose load-bearing value was not stated by the source model.</summary>
        public HashSet<long> LoadBearingNotStatedSourceIds { get; set; } = new HashSet<long>();

        /// <summary>Revit element ids of non-bearing elements that are still modelled.</summary>
        public HashSet<long> NonBearingKeptSourceIds { get; set; } = new HashSet<long>();

        /// <summary>Elements imported but not assessed by the analysis, with the reason.</summary>
        [JsonIgnore]
        public List<NotAssessedElement> NotAssessed { get; set; } = new List<NotAssessedElement>();

        [JsonIgnore]
        public List<FoundationElement> Foundations { get; set; } = new List<FoundationElement>();
        /// <summary>Foundation id -> support nodes founded beneath the foundation.</summary>
        [JsonIgnore]
        public Dictionary<string, List<int>> FootingSupports { get; set; } = new Dictionary<string, List<int>>();

        /// <summary>Revit ids of members excluded from the solver because they are not connected
        /// to the rest of the model.</summary>
        [JsonIgnore]
        public HashSet<long> IsolatedMemberRevitIds { get; set; } = new HashSet<long>();

        /// <summary>Revit ids of members left on the model's default section because the section
        /// could not be resolved.</summary>
        [JsonIgnore]
        public HashSet<long> UnresolvedSectionRevitIds { get; set; } = new HashSet<long>();
    }
}
