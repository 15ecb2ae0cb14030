using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace BrasaVan.Sustainability.Matching
{
    /// <summary>
    /// Adds what an export wrote about the element's family and type to a material name that says
    /// no more than its class, so identification can run on it.
    /// </summary>
    public static class MaterialNameHint
    {
        /// <summary>
        /// Returns materialName with typeName appended when the material reads as a generic class
        /// (e.g. "Concrete") and the type names a specific product; otherwise materialName unchanged.
        /// </summary>
        public static string WithTypeContext(string materialName, string materialClass, string typeName)
        {
            // A blank type adds nothing, and a name that already says more than its class is left
            // alone.
            if (string.IsNullOrWhiteSpace(typeName) || !IsGeneric(materialName, materialClass))
            {
                return materialName;
            }

            // Example: name "Concrete" with type "Slab C30/37" gives "Concrete Slab C30/37" when
            // the type carries a product. A null name gives just the type.
            return CarriesProduct(typeName)
                ? ($"{materialName ?? string.Empty}".Trim() + " " + typeName.Trim()).Trim()
                : materialName;
        }

        /// <summary>
        /// Appends the steel shape the element's family and type name, so a plate or a hollow
        /// section routed through Steel resolves as one.
        /// </summary>
        public static string WithSteelShape(
            string materialName, string materialClass, string familyName, string typeName)
        {
            if (!IsSteelClass(materialClass))
            {
                return materialName;
            }

            // A null family or type concatenates as empty, so two nulls leave an empty node.
            var node = (familyName + " " + typeName).Trim();
            if (node.Length == 0)
            {
                return materialName;
            }

            var shape = MaterialAttributeParser.Parse(node).SteelForm;
            // If no shape is found, or the name already carries the same shape, nothing is added.
            // This keeps repeated calls from appending twice.
            if (shape == SteelForm.None || shape == MaterialAttributeParser.Parse(materialName).SteelForm)
            {
                return materialName;
            }

            // Any shape other than plate or hollow is written as "section".
            var word = shape == SteelForm.Plate ? "plate"
                     : shape == SteelForm.Hollow ? "hollow section"
                     : "section";
            return ($"{materialName ?? string.Empty}".Trim() + " " + word).Trim();
        }

        /// <summary>
        /// The family and type an exporter wrote. Prefers the family and type names given directly;
        /// otherwise splits an element name of the form "family:type:id".
        /// </summary>
        public static (string Family, string Type) FamilyAndType(
            string familyName, string typeName, string elementName)
        {
            // Either name is enough. A null partner becomes empty rather than being taken from the
            // element name.
            if (!string.IsNullOrWhiteSpace(familyName) || !string.IsNullOrWhiteSpace(typeName))
            {
                return (familyName ?? string.Empty, typeName ?? string.Empty);
            }

            // Example: "Basic Wall:Exterior 200:412" gives ("Basic Wall", "Exterior 200"). Fewer
            // than three parts gives two empty strings, and parts after the second are ignored.
            var parts = (elementName ?? string.Empty).Split(':');
            return parts.Length >= 3
                ? (parts[0].Trim(), parts[1].Trim())
                : (string.Empty, string.Empty);
        }

        private static bool IsSteelClass(string materialClass) =>
            string.Equals(materialClass, "Steel", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(materialClass, "Metal", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Appends the strength the model itself states to a concrete whose name carries no grade,
        /// so the search has a grade to hold on to.
        /// </summary>
        public static string WithStatedStrength(string materialName, string materialClass, double? statedMpa)
        {
            if (!statedMpa.HasValue
                || !string.Equals(materialClass, "Concrete", StringComparison.OrdinalIgnoreCase))
            {
                return materialName;
            }

            var mpa = statedMpa.Value;
            // NaN fails both range comparisons and would otherwise pass, so it is rejected
            // explicitly. Both bounds themselves are accepted.
            if (double.IsNaN(mpa) || mpa < MinPlausibleConcreteMpa || mpa > MaxPlausibleConcreteMpa)
            {
                return materialName;
            }

            // The name already carrying a grade wins.
            var own = MaterialAttributeParser.Parse(materialName);
            if (own.ConcreteGrade != null || own.StatedCylinderMPa != null)
            {
                return materialName;
            }

            // Example: 32.5 appends "32.5 MPa" and 40.0 appends "40 MPa". Invariant culture keeps
            // the dot as separator.
            return ($"{materialName ?? string.Empty}".Trim()
                + " " + mpa.ToString("0.#", CultureInfo.InvariantCulture) + " MPa").Trim();
        }

        // Plausible cylinder-strength bounds.
        public const double MinPlausibleConcreteMpa = 10.0;

        public const double MaxPlausibleConcreteMpa = 150.0;

        /// <summary>
        /// A blank name is generic. Otherwise only a name equal to a non-blank class counts,
        /// trimmed and ignoring case.
        /// </summary>
        public static bool IsGeneric(string materialName, string materialClass) =>
            string.IsNullOrWhiteSpace(materialName) ||
            (!string.IsNullOrWhiteSpace(materialClass) &&
             string.Equals(materialName.Trim(), materialClass.Trim(), StringComparison.OrdinalIgnoreCase));

        // A type name carries a product when it states a form, a grade, a timber class or a steel
        // shape, or holds a word the lexicon translates.
        private static bool CarriesProduct(string typeName)
        {
            var attrs = MaterialAttributeParser.Parse(typeName);
            if (attrs.Forms != ProductForm.None || attrs.ConcreteGrade != null ||
                attrs.SteelGrade != null || attrs.TimberClass != null || attrs.SteelForm != SteelForm.None)
            {
                return true;
            }

            // Example: "C30_37" yields only the word "C30", since "37" starts with a digit.
            foreach (Match w in Word.Matches(typeName))
            {
                var token = w.Value.ToLowerInvariant();
                // A word counts when the lexicon maps it to something other than itself.
                if (MaterialTermLexicon.ToEnglish(token).Any(root => root != token))
                {
                    return true;
                }
            }

            return false;
        }

        // Letters followed by letters or digits, so underscores, dots and other separators split
        // words.
        private static readonly Regex Word = new Regex(
            @"[\p{L}][\p{L}\p{N}]*", RegexOptions.Compiled);
    }
}
