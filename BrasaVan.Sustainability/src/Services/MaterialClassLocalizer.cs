using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using BrasaVan.Sustainability.Matching;

namespace BrasaVan.Sustainability.Services
{
    // The sustainability module's pinned material-class vocabulary is English
    // ("Concrete"/"Steel"/"Masonry" …) and it keys the class-reference table.
    // Authored material classes may arrive in Icelandic, Nordic languages or German
    // ("Steinsteypa"/"Stál"/"Múrsteinn"), which an exact-match lookup would miss.
    //
    // This maps the localised surface vocabulary onto the pinned English class at
    // the boundary, before lookup, so the class-reference data keeps its English
    // keys and the rendered language stays a presentation concern.
    public static class MaterialClassLocalizer
    {
        // (match, English class) in PRIORITY ORDER, first match wins. Every term is
        // matched as a whole word (see Word), case-insensitively.
        public static readonly IReadOnlyList<(string Term, string ClassName)> Vocabulary = new List<(string Term, string ClassName)>
        {
            // Icelandic
            ("stað" + "steypt|steinsteypa|steypa|steyptur|steypu|steypt", "Concrete"),
            ("timbur|við" + "ur|viðar|borða" + "klæðning|timbur" + "klæðning", "Wood"),
            ("stál", "Steel"),
            ("málmur|málm|bárujárn", "Metal"),
            ("gler", "Glass"),
            ("flísar|flís", "Ceramic"),
            ("plast|rakasperra", "Plastic"),
            ("einangrun|steinull", "Insulation"),
            ("múrsteinn|tígulsteinn", "Masonry"),
            ("grjót|náttúrusteinn", "Stone"),
            ("teppi", "Carpet"),
            ("málun|málning", "Paint"),
            ("gipsplata|gipsplötur", "Gypsum"),

            // Finnish and Scandinavian
            ("betoni|betong|beton", "Concrete"),
            ("puu|trävirke|trelast|tømmer|træ", "Wood"),
            ("teräs|stål", "Steel"),
            ("lasi|glas", "Glass"),
            ("eriste|isolering", "Insulation"),
            ("tiili|tegel|tegl|murstein", "Masonry"),

            // German
            ("holz|bauholz|schnittholz|brettschichtholz|leimholz", "Wood"),
            ("stahl|baustahl", "Steel"),
            ("stahlbeton|ortbeton|transportbeton|fertigbeton", "Concrete"),
            ("metall", "Metal"),
            ("dämmung|dämmstoff|wärmedämmung|daemmung|daemmstoff|waermedaemmung|mineralwolle|steinwolle|glaswolle", "Insulation"),
            ("ziegel|mauerwerk|mauerstein", "Masonry"),
            ("naturstein|sandstein|granit", "Stone"),
            ("teppich|teppichboden", "Carpet"),
            ("farbe|anstrich", "Paint"),
            ("fliese|fliesen|keramik", "Ceramic"),
            ("kunststoff", "Plastic"),
        };

        /// <summary>
        /// One rule per Vocabulary row, kept in row order, so the list order stays the match
        /// priority.
        /// </summary>
        private static List<(Regex Rx, string ClassName)> BuildRules()
        {
            var all = new List<(Regex Rx, string ClassName)>();
            foreach (var (term, className) in Vocabulary) all.Add((Word(term), className));
            return all;
        }

        // Whole-word match: the alternation may be neither preceded nor followed by a
        // word character or a Latin-1 letter.
        private static Regex Word(string alternation) =>
            new Regex(
                @"(?<![\wÀ-ÿ])(?:" + alternation + @")(?![\wÀ-ÿ])",
                RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

        /// <summary>
        /// Static initializers run in textual order. This must stay below Vocabulary, or BuildRules
        /// would read it while it is still null.
        /// </summary>
        private static readonly List<(Regex Rx, string ClassName)> Rules = BuildRules();

        // FOLDED spellings, matched against Fold(lower(text)).
        private static readonly List<(Regex Rx, string ClassName)> FoldedRules =
            Vocabulary.Select(e => (Word(MaterialTermLexicon.Fold(e.Term.ToLowerInvariant())), e.ClassName)).ToList();

        // Steel terms in the material name that turn a "Metal" class into "Steel".
        private static readonly Regex SteelWord = Word("steel|stål|stahl|teräs|stál|stáli");

        /// <summary>
        /// Normalises an authored material class to the pinned English vocabulary,
        /// refining "Metal" to "Steel" when the material name names steel.
        /// An unrecognised class passes through UNCHANGED.
        /// </summary>
        public static string Normalize(string rawClass, string materialName)
        {
            // Only a class that resolves to "Metal" is refined. An English "metal" passes through
            // unchanged and still qualifies, since the check ignores case. Example: ("málmur",
            // "galvanised steel sheet") gives "Steel", but "Stahlträger" does not, since "stahl"
            // must stand as a whole word.
            var normalized = Normalize(rawClass);
            if (string.Equals(normalized, "Metal", StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(materialName)
                && SteelWord.IsMatch(materialName))
            {
                return "Steel";
            }
            return normalized;
        }

        /// <summary>
        /// Normalises an authored <c>energyCarbonData.materialClass</c> to the pinned
        /// English vocabulary. An unrecognised class passes through UNCHANGED — the
        /// pass-through never lowercases.
        /// </summary>
        public static string Normalize(string rawClass)
        {
            // Null and blank input come back as given, so null stays null.
            if (string.IsNullOrWhiteSpace(rawClass)) return rawClass;

            // Rows are tried in list order, not by position in the text. "Stahlbeton mit Holz"
            // gives "Wood" because the German wood row precedes the concrete row. Whole-word
            // matching keeps "stahl" from firing inside "stahlbeton".
            foreach (var (rx, className) in Rules)
            {
                if (rx.IsMatch(rawClass)) return className;
            }

            // Fall back to the shared Latin-script fold.
            var seps = MaterialTermLexicon.Fold(rawClass.ToLowerInvariant());
            foreach (var (rx, className) in FoldedRules)
            {
                if (rx.IsMatch(seps)) return className;
            }

            // Unmatched input is returned as authored, neither lower-cased nor folded.
            return rawClass;
        }
    }
}
