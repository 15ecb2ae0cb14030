using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace BrasaVan.Sustainability.Matching
{
    /// <summary>
    /// Settles a material class from the source's class, the material name and the element
    /// category. Effective and ClassNameConflict read the same three tables, so editing a table
    /// changes both answers.
    /// </summary>
    public static class MaterialClassInference
    {
        private static readonly HashSet<string> Uninformative = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
        {
            "",
            "generic",
            "miscellaneous",
            "unassigned",
            "unclassified",
            "unknown",
            "default",
            "other",
            "none",
            "n/a",
        };

        // A name that matches one of these wins over the class the source gave. The first match wins.
        private static readonly (Regex Name, string MaterialClass)[] NameOverrides =
        {
            // Metal or steel, then a word or two between them and the stud. Bounded words, so it
            // cannot run across a sentence. Checked before the gypsum row because the first match wins.
            (new Regex(@"(?<![\p{L}])(?:metal|steel|light[- ]?gauge|blikk\p{L}*)\W{0,3}(?:\p{L}*\W{0,3})?stud", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant), "Steel"),
            (new Regex(@"plaster\s?board|gypsum|drywall|gips(?:karton|platte|plade|skiva|plata|plötur|plötu)?\b|fermacell|gifs", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant), "Gypsum"),

            // Roofing felt and bitumen sheets and membranes.
            (new Regex(@"þakpappi|tjörupappi|roofing\s?felt|bitum\w*\s?(?:sheet|membrane|felt)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant), "Plastic"),
        };

        // Checked in order below, and the first token found in the name wins.
        private static readonly (string Token, string Class)[] TokenClasses =
        {
            ("plywood", "Wood"),
            ("glulam", "Wood"),
            ("clt", "Wood"),
            ("osb", "Wood"),
            ("lvl", "Wood"),
            ("sawn", "Wood"),
            ("timber", "Wood"),
            ("wood", "Wood"),
            ("lumber", "Wood"),

            ("readymix", "Concrete"),
            ("castinplace", "Concrete"),
            ("concrete", "Concrete"),
            ("screed", "Concrete"),

            // A glass- or stone-wool slab is still insulation.
            ("wool", "Insulation"),
            ("insulation", "Insulation"),
            ("eps", "Insulation"),
            ("xps", "Insulation"),

            ("brick", "Masonry"),
            ("masonry", "Masonry"),

            ("aluminum", "Aluminum"),
            ("steel", "Steel"),
            ("metal", "Metal"),

            ("glass", "Glass"),
            ("glazing", "Glass"),

            ("ceramic", "Ceramic"),
            ("tile", "Ceramic"),

            // Checked before the stone vocabulary below, because it has to beat it.
            ("vapour", "Plastic"),
            ("membrane", "Plastic"),
            ("plastic", "Plastic"),
            ("polyethylene", "Plastic"),

            ("stone", "Stone"),
        };

        // Compound heads: the material is the last part of a compound word, so the head has to
        // follow a letter and end the word.
        private static readonly (Regex Head, string Class)[] CompoundHeads =
        {
            (new Regex(@"\p{L}(?:steypa|steypu|steypt|beton|betong|betoni)(?!\p{L})", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant), "Concrete"),
            (new Regex(@"\p{L}(?:stál|stål|stahl|teräs)(?!\p{L})", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant), "Steel"),
            (new Regex(@"\p{L}(?:timbur|tré|holz|puu)(?!\p{L})", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant), "Wood"),
        };

        /// <summary>
        /// Only classes listed here count as informative. Any other class, however specific it
        /// reads, is handled as if missing, and Effective goes on to read the name.
        /// </summary>
        private static readonly HashSet<string> Known = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
        {
            "Concrete", "Metal", "Steel", "Aluminum", "Aluminium", "Aluminized Steel - Painted",
            "Wood", "Insulation", "Masonry", "Glass", "Carpet", "Ceramic", "Stone", "Plastic",
            "Textile", "Paint", "PaintOrCoating", "Earth", "Soil", "Liquid",
            "Gas", "Gypsum", "Asphalt", "Window", "Door"
        };

        /// <summary>
        /// Whole words only: "Generic 200mm" matches, "Generics" does not.
        /// </summary>
        private static readonly Regex PlaceholderName = new Regex(
            @"\b(?:default|generic)\b",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// Matched as substrings of the lowercased category, so "Curtain Walls" and "Floors" count
        /// too.
        /// </summary>
        private static readonly string[] StructuralCategories = { "wall", "floor", "structural foundation", "structural column" };

        /// <summary>
        /// Null, blank and any class outside Known are uninformative. The class is trimmed and
        /// compared ignoring case, so " steel " is informative.
        /// </summary>
        public static bool IsUninformative(string materialClass)
        {
            var name = (materialClass ?? "").Trim();
            return Uninformative.Contains(name) || !Known.Contains(name);
        }

        /// <summary>
        /// A wall, floor, foundation or column whose material is named only as a default or generic
        /// placeholder.
        /// </summary>
        public static bool IsStructuralPlaceholder(string materialName, string category)
        {
            if (!PlaceholderName.IsMatch(materialName ?? ""))
            {
                return false;
            }

            var lower = (category ?? "").ToLowerInvariant();
            return StructuralCategories.Any(lower.Contains);
        }

        /// <summary>
        /// The class used for search and anywhere else a specific class is wanted. When the source
        /// did not name one, the class inferred from the name and the element category is used
        /// instead. Callers keep writing back the class the source actually gave: this is a
        /// derived value, not a correction of it.
        /// </summary>
        public static string CostClass(string materialClass, string materialName, string category = null)
        {
            // An informative class comes back exactly as given, untrimmed.
            return IsUninformative(materialClass) ? Effective(materialClass, materialName, category) : materialClass;
        }

        /// <summary>
        /// The one place that says which classes describe the same material, so a conflict between
        /// the class and the name has a single answer for what counts as contradicting it.
        /// "Metal", "Steel" and "Aluminium" are one family for this purpose; "Concrete" and
        /// "Masonry" are not.
        /// </summary>
        internal static string Family(string materialClass)
        {
            // A class outside these groups is its own family, trimmed and lowercased, so
            // "Concrete" and "Masonry" never agree.
            switch ((materialClass ?? "").Trim().ToLowerInvariant())
            {
                case "steel":
                case "metal":
                case "aluminum":
                case "aluminium":
                case "aluminized steel - painted":
                    return "metal";

                case "carpet":
                case "textile":
                    return "textile";

                case "earth":
                case "soil":
                    return "earth";

                case "paint":
                case "paintorcoating":
                    return "paint";

                default:
                    return (materialClass ?? "").Trim().ToLowerInvariant();
            }
        }

        /// <summary>
        /// Where the class the source gave and the words of the material's name point to different
        /// families, a sentence saying so; null otherwise.
        /// </summary>
        public static string ClassNameConflict(string materialClass, string materialName)
        {
            // No conflict is reported without an informative class to contradict or a name to
            // contradict it.
            if (IsUninformative(materialClass) || string.IsNullOrWhiteSpace(materialName))
            {
                return null;
            }

            // Everything that would settle the class differently, name overrides first because
            // Effective checks them before anything else.
            var settling = new HashSet<string>();
            // Unlike Effective, every table is read in full. A name hitting several families
            // agrees with the class if any one of them is the class's family.
            foreach (var (regex, cls) in NameOverrides)
            {
                if (regex.IsMatch(materialName))
                {
                    settling.Add(Family(cls));
                }
            }

            var tokens = MaterialAttributeParser.Parse(materialName).Tokens;
            foreach (var (token, cls) in TokenClasses)
            {
                if (tokens.Contains(token))
                {
                    settling.Add(Family(cls));
                }
            }

            foreach (var (head, cls) in CompoundHeads)
            {
                if (head.IsMatch(materialName))
                {
                    settling.Add(Family(cls));
                }
            }

            // No vocabulary at all means nothing to contradict inside the name.
            if (settling.Count == 0 || settling.Contains(Family(materialClass)))
            {
                // Example: class "Gypsum" with the name "steel stud gypsum board" collects metal
                // and gypsum, and the gypsum match clears it.
                return null;
            }

            // Families appear lowercased. Class "Wood" named "drywall" gives "The name says gypsum
            // but the class is Wood; check which one is right".
            return "The name says " + string.Join("/", settling)
                + " but the class is " + materialClass.Trim()
                + "; check which one is right";
        }

        /// <summary>
        /// What the material is, where the source said so and where it did not. A name override
        /// comes first, then the class the source gave when it is informative, then the family
        /// alias, the name's tokens and its compound heads. A generic placeholder in a structural
        /// category is read as concrete.
        /// </summary>
        public static string Effective(string materialClass, string materialName, string category = null)
        {
            // Regex.IsMatch throws on null, so a missing name is read as empty.
            var text = materialName ?? "";

            // Overrides run before the source's class, so a "metal stud" classed as Gypsum still
            // comes back Steel.
            foreach (var (regex, cls) in NameOverrides)
            {
                if (regex.IsMatch(text))
                {
                    return cls;
                }
            }

            if (!IsUninformative(materialClass))
            {
                // Returned as the source wrote it, untrimmed.
                return materialClass;
            }

            // A null result or an empty class falls through to the name's tokens.
            var family = BrasaVan.Sustainability.Services.FamilyAliasResolver.Default.Resolve(new[] { text })?.MaterialClass;
            if (!string.IsNullOrEmpty(family))
            {
                return family;
            }

            var attrs = MaterialAttributeParser.Parse(text);
            var tokens = attrs.Tokens;
            // Table order decides between tokens. A name holding both "wood" and "concrete" is
            // Wood, and "glass wool" is Insulation because "wool" is listed before "glass".
            foreach (var (token, cls) in TokenClasses)
            {
                if (tokens.Contains(token))
                {
                    return cls;
                }
            }

            // The head must follow a letter, so a head word standing alone does not match here.
            foreach (var (head, cls) in CompoundHeads)
            {
                if (head.IsMatch(text))
                {
                    return cls;
                }
            }

            // Only where the category is structural enough that the generic concrete reading is
            // not a leap.
            if (IsStructuralPlaceholder(text, category))
            {
                // Only reached when nothing in the name named a material.
                return "Concrete";
            }

            // Falls back to the source's class, which is still uninformative, so callers can tell
            // nothing was inferred.
            return materialClass;
        }
    }
}
