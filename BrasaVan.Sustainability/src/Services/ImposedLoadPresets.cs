using System;
using System.Collections.Generic;
using System.Linq;

namespace BrasaVan.Sustainability.Services
{
    /// <summary>
    /// Imposed-load (live load) category presets per EN 1991-1-1 Table 6.2 (Category A..D,
    /// Subcategory 1/2 for D), q_k recommended values [kN/m2]. National annexes may differ,
    /// so the recommendation is informational. Industrial has no recommended value, so the
    /// user enters the value; 10 kN/m2 is an assumed starting value, not an EN value.
    /// </summary>
    public static class ImposedLoadPresets
    {
        public const string Industrial = "Industrial";
        /// <summary>
        /// Compared by exact, case-sensitive string equality in every lookup.
        /// </summary>
        public const string UserDefined = "User Defined";

        /// <summary>Assumed starting value for the editable categories (NOT from EN 1991-1-1).</summary>
        public const double IndustrialStart_kNm2 = 10.0;

        /// <summary>
        /// Lookups take the first row with an equal name, so names must stay unique. Names compare
        /// case-sensitively.
        /// </summary>
        public static readonly IReadOnlyList<(string Name, string Category, double Value)> Table62 =
            new (string, string, double)[]
            {
                ("Residential",                  "A",  2),
                ("Office",                       "B",  3),
                ("C1 Tables (schools, cafés)",   "C1", 3),
                ("C2 Fixed seats (theatres, halls)", "C2", 4),
                ("C3 Public circulation (museums)",  "C3", 5),
                ("C4 Physical activity (gyms, stages)", "C4", 5),
                ("C5 Large crowds (concert, sports)",   "C5", 5),
                ("D1 Retail shops",              "D1", 4),
                ("D2 Department stores",         "D2", 5),
            };

        /// <summary>All preset names in display order: Table 6.2 categories, Industrial, User Defined.</summary>
        public static IReadOnlyList<string> Names { get; } =
            Table62.Select(p => p.Name).Concat(new[] { Industrial, UserDefined }).ToArray();

        /// <summary>Starting q_k value for a preset name, or null when the preset has none (User Defined).</summary>
        public static double? StartValue(string name)
        {
            // Industrial is not in Table62, so it is checked first.
            if (name == Industrial) return IndustrialStart_kNm2;
            // The cast to double? makes a missing name yield null instead of 0. User Defined and
            // unknown names both end up here.
            return Table62.Where(p => p.Name == name).Select(p => (double?)p.Value).FirstOrDefault();
        }

        /// <summary>True when the user may edit the q_k value (Industrial, User Defined).</summary>
        public static bool IsEditable(string name) => name == Industrial || name == UserDefined;

        /// <summary>Citation/basis text for the preset, or empty for User Defined.</summary>
        public static string Basis(string name)
        {
            if (name == Industrial)
                return FormattableString.Invariant($"EN 1991-1-1 gives no recommended value for industrial use: enter q_k. {IndustrialStart_kNm2:0.0} kN/m² is an assumed starting value, not from EN 1991-1-1.");
            foreach (var p in Table62)
                if (p.Name == name)
                    return FormattableString.Invariant($"EN 1991-1-1 Table 6.2, Category {p.Category} recommended value {p.Value:0.0} kN/m². National Annex may differ.");
            // User Defined and any unrecognised name both get an empty string.
            return "";
        }
    }
}
