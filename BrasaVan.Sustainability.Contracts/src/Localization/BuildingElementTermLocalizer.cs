using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace BrasaVan.Sustainability.Contracts.Localization
{
    /// <summary>
    /// Annotates Icelandic category and family names with an English gloss: the name keeps its Icelandic text, which the carbon and cost match depends on, and the English term is appended in parentheses.
    ///
    /// The rules match words rather than whole names, because Icelandic compounds are common, and any name that no rule recognises is left as written rather than translated from a guess.
    /// </summary>
    public static class BuildingElementTermLocalizer
    {
        /// <summary>
        /// Matches a term at the start of a word followed by any ending, so the declined forms of a word ("hurð", "hurðina", "hurðir") match the same rule.
        /// </summary>
        private static Regex Word(string term)
        {
            // \b anchors only the start of the word, so "hurð" does not match inside "útihurð";
            // for that reason the compounds are listed as their own rules. The trailing \w*
            // absorbs declined endings.
            return new Regex(@"\b" + Regex.Escape(term) + @"\w*", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        }

        /// <summary>Returns the element name with the English gloss of the first matching rule appended, or the name unchanged where nothing is recognised.</summary>
        public static string Annotate(string rawName)
        {
            // Null, empty and whitespace names are returned as they are.
            if (string.IsNullOrWhiteSpace(rawName)) return rawName;

            // The first rule in list order wins, so "Útihurð 2" gives "Útihurð 2 (external door)".
            // IgnoreCase lets "Ú" match "ú".
            foreach (var (pattern, gloss) in Rules)
            {
                if (pattern.IsMatch(rawName))
                {
                    return $"{rawName} ({gloss})";
                }
            }

            return rawName;
        }

        /// <summary>Ordered most specific first, so the first matching rule names the element.</summary>
        private static readonly List<(Regex Pattern, string Gloss)> Rules = new List<(Regex, string)>
        {
            (Word("innihurð"), "internal door"),
            (Word("útihurð"), "external door"),
            (Word("hurð"), "door"),
            (Word("útiglugg"), "external window"),
            (Word("glugg"), "window"),
            (Word("sökkull"), "foundation"),
            (Word("botnplata"), "base slab"),
            (Word("verönd"), "veranda/balcony"),
            (Word("þak"), "roof"),
            (Word("vegg"), "wall"),
        };
    }
}
