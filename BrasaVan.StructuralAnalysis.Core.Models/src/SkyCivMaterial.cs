/*
 * Defines the JSON shape of a material record and a name-based material classifier, plus a
 * self-weight entry. Optional provenance and strength fields are dropped from the output when
 * null. The class string from FromName can be passed straight to TypicalDensity, since both use
 * the same lowercase names.
 */
using System;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace BrasaVan.StructuralAnalysis.Core.Models
{
    public class SkyCivMaterial
    {
        [JsonProperty("id")] public int Id { get; set; }
        [JsonProperty("name")] public string Name { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to "steel", so a material built without setting Class serializes as steel.
        /// </summary>
        [JsonProperty("class")] public string Class { get; set; } = "steel";
        /// <summary>
        /// No default is set, so Density is 0 unless the caller fills it, for example from
        /// TypicalDensity.
        /// </summary>
        [JsonProperty("density")] public double Density { get; set; }
        // REV106-T2 — material provenance metadata, omitted when unset.
        [JsonProperty("material_source", NullValueHandling = NullValueHandling.Ignore)] public string MaterialSource { get; set; }
        [JsonProperty("density_source", NullValueHandling = NullValueHandling.Ignore)] public string DensitySource { get; set; }
        [JsonProperty("density_basis", NullValueHandling = NullValueHandling.Ignore)] public string DensityBasis { get; set; }
        [JsonProperty("mapped_record_id", NullValueHandling = NullValueHandling.Ignore)] public string MappedRecordId { get; set; }
        [JsonProperty("mapped_record_name", NullValueHandling = NullValueHandling.Ignore)] public string MappedRecordName { get; set; }
        /// <summary>
        /// Nullable, so the key is left out entirely unless the mapping was recorded as true or
        /// false.
        /// </summary>
        [JsonProperty("mapping_confirmed", NullValueHandling = NullValueHandling.Ignore)] public bool? MappingConfirmed { get; set; }
        [JsonProperty("elasticity_modulus")] public double ElasticityModulus { get; set; }
        [JsonProperty("poissons_ratio")] public double PoissonsRatio { get; set; }
        // REV114-T5: optional yield / ultimate stress, omitted when unset.
        [JsonProperty("yield_strength", NullValueHandling = NullValueHandling.Ignore)] public double? YieldStrength { get; set; }
        [JsonProperty("ultimate_strength", NullValueHandling = NullValueHandling.Ignore)] public double? UltimateStrength { get; set; }
    }

    /// <summary>
    /// Conservative material-class inference from a Revit type name.
    /// </summary>
    public static class StructuralMaterialClass
    {
        /// <summary>
        /// Matching is case-insensitive, so "STEEL" and "steel" classify the same way.
        /// </summary>
        private const RegexOptions Opts = RegexOptions.Compiled | RegexOptions.IgnoreCase;

        /// <summary>The class names FromName returns.</summary>
        public const string Steel = "steel", Concrete = "concrete", Aluminium = "aluminium", Wood = "wood", Masonry = "masonry", Other = "other";
        /// <summary>
        /// This is checked before any material pattern, so "Steel Stud" or "Concrete Panel" comes
        /// back as "other".
        /// </summary>
        private static readonly Regex NonStructural = new Regex("grass|turf|planting|sculpture|gypsum|plaster|asphalt|paving|tile|carpet|glass|insulation|membrane|furring|stud|cladding|panel", Opts);
        /// <summary>
        /// The final alternative matches strength-grade tokens such as "C30/37".
        /// </summary>
        private static readonly Regex ConcreteRx = new Regex("concrete|beton|steyp|cast[- ]?in[- ]?(place|situ)|precast|\\bC\\d{2,3}/\\d{2,3}\\b", Opts);
        private static readonly Regex AluminiumRx = new Regex("alumin", Opts);
        /// <summary>
        /// The grade alternatives need word boundaries, so "S355" matches but "S3550" does not.
        /// </summary>
        private static readonly Regex SteelRx = new Regex("steel|st[aå]l|\\bS(235|275|355|420|460)\\b|A992|A572|\\bA36\\b", Opts);
        private static readonly Regex WoodRx = new Regex("timber|wood|glulam|lumber|\\bCLT\\b|\\bGL\\d{2}", Opts);
        private static readonly Regex MasonryRx = new Regex("masonry|brick|block|stone", Opts);

        /// <summary>
        /// The first match wins in a fixed order. For example, "steel-reinforced concrete" returns
        /// "concrete" because the concrete test runs before the steel test, and a name matching
        /// both aluminium and steel returns "aluminium".
        /// </summary>
        public static string FromName(string name)
        {
            // Null, empty and whitespace-only names return "other" before any regex runs.
            if (String.IsNullOrWhiteSpace(name)) return "other";
            if (NonStructural.IsMatch(name)) return "other";
            if (ConcreteRx.IsMatch(name)) return "concrete";
            if (AluminiumRx.IsMatch(name)) return "aluminium";
            if (SteelRx.IsMatch(name)) return "steel";
            if (WoodRx.IsMatch(name)) return "wood";
            if (MasonryRx.IsMatch(name)) return "masonry";
            return "other";
        }

        /// <summary>
        /// The switch is case-sensitive and expects FromName's lowercase output. "steel", "other"
        /// and any unknown or null class all fall through to 7850.
        /// </summary>
        public static double TypicalDensity(string materialClass)
        {
            switch (materialClass)
            {
                case "concrete": return 2500.0;
                case "aluminium": return 2700.0;
                case "wood": return 500.0;
                case "masonry": return 1800.0;
                default: return 7850.0;
            }
        }
    }

    /// <summary>
    /// The default y of -1 points self-weight along negative Y, which matches the "Y" vertical axis
    /// that SkyCivSettings defaults to. The "SW1" group lines up with the SW1 factor in
    /// SkyCivLoadCombination.
    /// </summary>
    public class SkyCivSelfWeightItem
    {
        [JsonProperty("x")] public double X { get; set; }
        [JsonProperty("y")] public double Y { get; set; } = -1;
        [JsonProperty("z")] public double Z { get; set; }
        [JsonProperty("LG")] public string LoadGroup { get; set; } = "SW1";
    }
}
