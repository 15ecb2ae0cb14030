using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using BrasaVan.Sustainability.Contracts.Domain;

namespace BrasaVan.Sustainability.Matching
{
    /// <summary>What a record's own context (its classification) says it is.</summary>
    public static class RecordContext
    {
        /// <summary>
        /// The material-term tokens of the record's classification path, the most specific level
        /// only (e.g. "Mineral insulation" of "Insulation / Mineral insulation"). Empty when the
        /// record has no path. Always a new set.
        /// </summary>
        public static HashSet<string> KindTokens(MaterialData record)
        {
            var path = record?.ClassificationPath;
            if (string.IsNullOrWhiteSpace(path)) return new HashSet<string>(StringComparer.Ordinal);
            var levels = path.Split('/');
            var last = levels[levels.Length - 1].Trim();
            return new HashSet<string>(MaterialAttributeParser.ParseRecord(last).Tokens, StringComparer.Ordinal);
        }
    }

    /// <summary>The reference thickness a record states in its name.</summary>
    public static class RecordThickness
    {
        private static readonly Regex Mm = new Regex(@"(?<![\d.,])(\d+(?:[.,]\d+)?)\s*mm\b",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);

        /// <summary>The first "&lt;number&gt; mm" in the name, in mm; null when none or not positive.</summary>
        public static double? ReferenceMm(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            var m = Mm.Match(name);
            if (!m.Success) return null;
            var value = double.Parse(m.Groups[1].Value.Replace(',', '.'), CultureInfo.InvariantCulture);
            return value > 0 ? value : (double?)null;
        }
    }
}
