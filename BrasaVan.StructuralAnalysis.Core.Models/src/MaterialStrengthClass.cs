/*
 * Turns free-text material or type names into design strength values for concrete, steel, timber
 * and masonry, and supplies timber kmod factors and concrete class labels. The concrete, steel and
 * masonry parsers each try a fixed series of case-insensitive regular expressions, from the most
 * specific naming down to a bare "n MPa" figure. Each returns the first hit as a StrengthFromName
 * holding the value, the matched text and a source label, or null when the name is blank or
 * nothing matches. Timber names resolve through a static grade table rather than a parsed number.
 * No public member writes to the static tables. NotAssessedElement records an imported element
 * that is left out of the analysis, together with the reason.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace BrasaVan.StructuralAnalysis.Core.Models
{
    /// <summary>
    /// Maps a project / material / type name to EN strength-class values and
    /// EN service-class timber kmod tables. Covers concrete classes (C30/37 style
    /// names and stated strengths), structural steel grades (EN S-grades and ASTM
    /// A36/A572/A992), timber grades (EN 338 solid timber and EN 14080 glulam) and
    /// masonry characteristic strength.
    /// </summary>
    public static class MaterialStrengthClass
    {
        /// <summary>
        /// These options are shared by every pattern here, including the inline Regex.IsMatch
        /// calls, so "s355", "a36" and "gl24h" match the same way as their upper-case forms.
        /// </summary>
        private const RegexOptions Opts = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;
        /// <summary>
        /// Source label stored on each solid-timber entry in Timber.
        /// </summary>
        private const string En338 =
            "EN 338:2016 Table 1 (as reproduced by studiomadera.it, Tabella 15.1 UNI EN 338:2016)";
        /// <summary>
        /// Source label stored on each glulam entry in Timber.
        /// </summary>
        private const string En14080 =
            "EN 14080:2013 Tables 4-5 (as reproduced by structuralbasics.com)";

        /// <summary>
        /// Source of the kmod values used by <see cref="TimberKmod"/>.
        /// </summary>
        public const string KmodSource =
            "Swedish Wood, Design of timber structures Vol. 2 (2022), Table 3.2 (EN 1995-1-1 Table 3.1)";

        public static double TimberKmod(int serviceClass, char loadDuration)
        {
            // Only service class 3 selects the reduced table; 1, 2 and any other number read the
            // class 1/2 table.
            var table = serviceClass == 3 ? KmodServiceClass3 : KmodServiceClass12;
            return table[loadDuration];
        }

        /// <summary>
        /// Returns the shared GL24h instance from Timber, not a fresh copy.
        /// </summary>
        public static TimberClass DefaultTimber => Timber["GL24h"];

        // Cylinder/cube naming (f_ck (MPa) / cube strength (MPa));
        // cube strengths from EN 1992-1-1:2004 Table 3.1.
        public static string ConcreteClassLabel(double fck)
        {
            // The key is matched exactly, so fck 30 gives "C30/37", while 32 or 30.5 fall through
            // to "f_k 32 MPa"-style text such as "f_ck 30.5 MPa".
            if (En1992CubeStrength.TryGetValue(fck, out var cube))
                return $"C{fck:0}/{cube}";
            return $"f_ck {fck:0.##} MPa";
        }

        /// <summary>
        /// Order matters: the class code is checked first, then an explicit f_c statement, then a
        /// bare MPa figure.
        /// </summary>
        public static StrengthFromName ConcreteFck(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;
            var m = ConcreteClass.Match(name);
            // A well-formed code whose strength is not a Table 3.1 value, such as C32/40, is not
            // rejected here; it falls through to the later patterns.
            if (m.Success && En1992Fck.Contains(Num(m.Groups[1].Value)))
                // Standard class naming: C30/37 → f_ck 30
                return new StrengthFromName(Num(m.Groups[1].Value), m.Value, "EN 1992-1-1 Table 3.1");
            // An explicit cylinder-strength statement is taken at any value, with no range check.
            m = Cylinder.Match(name);
            if (m.Success)
                return new StrengthFromName(Num(m.Groups[1].Value), m.Value, "material name (cylinder strength f_c = f_ck)");
            m = Mpa.Match(name);
            // A bare figure counts only from 12 to 90 MPa, so "25 MPa" gives 25 while "8 MPa" or
            // "200 MPa" give null.
            if (m.Success && Num(m.Groups[1].Value) is >= 12 and <= 90)
                return new StrengthFromName(Num(m.Groups[1].Value), m.Value, "material name (stated strength taken as f_ck)");
            return null;
        }

        /// <summary>
        /// S-grades take precedence over ASTM names, and both take precedence over a stated MPa
        /// figure.
        /// </summary>
        public static StrengthFromName SteelFy(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;
            Match m;
            m = SteelGrade.Match(name);
            if (m.Success)
                return new StrengthFromName(En1993Fy[m.Groups[1].Value], m.Value, "EN 1993-1-1 Table 3.1 (t ≤ 40 mm)");
            // There is no word boundary here, so these grade codes also match inside longer
            // tokens.
            if (Regex.IsMatch(name, "A992|A572", Opts))
                // US yield 50 ksi = 345 MPa
                return new StrengthFromName(345, "ASTM A992/A572 Gr 50", "ASTM A992 / A572 minimum F_y 50 ksi");
            if (Regex.IsMatch(name, @"\bA36\b", Opts))
                // US yield 36 ksi = 250 MPa
                return new StrengthFromName(250, "ASTM A36", "ASTM A36 minimum F_y 36 ksi");
            m = Mpa.Match(name);
            // A bare figure is accepted as a yield strength only from 200 to 700 MPa.
            if (m.Success && Num(m.Groups[1].Value) is >= 200 and <= 700)
                return new StrengthFromName(Num(m.Groups[1].Value), m.Value, "material name (stated yield strength)");
            return null;
        }

        public static TimberClass TimberFromName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;
            var m = TimberGrade.Match(name);
            // Only the first grade-like token is looked up, so "C24 GL28h" gives C24. A token that
            // matches the pattern but is absent from the table, such as GL26h, gives null.
            return m.Success && Timber.TryGetValue(m.Value, out var t) ? t : null;
        }

        /// <summary>
        /// Tries an explicit f_k statement first and then any MPa figure, with no range limit on
        /// either.
        /// </summary>
        public static StrengthFromName MasonryFk(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;
            Match m;
            m = MasonryFkRx.Match(name);
            if (m.Success) return new StrengthFromName(Num(m.Groups[1].Value), m.Value, "material name (f_k)");
            m = Mpa.Match(name);
            if (m.Success) return new StrengthFromName(Num(m.Groups[1].Value), m.Value, "material name (stated strength taken as f_k)");
            return null;
        }

        /// <summary>
        /// Invariant culture keeps "2.5" parsing as 2.5 on comma-decimal machines. The captured
        /// groups hold only digits and dots, so the parse does not throw.
        /// </summary>
        private static double Num(string s) => double.Parse(s, CultureInfo.InvariantCulture);

        // Concrete class naming (C30/37)
        private static readonly Regex ConcreteClass = new Regex(@"\bC(\d{2,3})/(\d{2,3})\b", Opts);
        /// <summary>
        /// One optional non-word character is allowed after f and after c, so "f'c = 30 MPa" and
        /// "fc=30MPa" both give 30.
        /// </summary>
        private static readonly Regex Cylinder = new Regex(@"f\W?c\W?\s*=\s*(\d+(?:\.\d+)?)\s*MPa", Opts);
        private static readonly Regex Mpa = new Regex(@"\b(\d{1,3}(?:\.\d+)?)\s*MPa\b", Opts);
        /// <summary>
        /// There is no trailing boundary, so suffixed grades such as "S355JR" still give 355.
        /// </summary>
        private static readonly Regex SteelGrade = new Regex(@"\bS(235|275|355|420|450|460)", Opts);
        /// <summary>
        /// Grade keys in Timber are compared ignoring case, so a match written in any case finds
        /// its entry.
        /// </summary>
        private static readonly Regex TimberGrade = new Regex(@"\b(GL\d{2}[hc]|C\d{2})\b", Opts);
        /// <summary>
        /// No unit is required, so "f'k = 4.5" gives 4.5.
        /// </summary>
        private static readonly Regex MasonryFkRx = new Regex(@"\bf\W?k\W?\s*=\s*(\d+(?:\.\d+)?)", Opts);

        /// <summary>EN 1992-1-1:2004 Table 3.1 fck values.</summary>
        private static readonly HashSet<double> En1992Fck = new HashSet<double>
        {
            12, 16, 20, 25, 30, 35, 40, 45, 50, 55, 60, 70, 80, 90
        };

        /// <summary>EN 1993-1-1 Table 3.1 (t ≤ 40 mm).</summary>
        private static readonly Dictionary<string, double> En1993Fy = new Dictionary<string, double>
        {
            ["235"] = 235, ["275"] = 275, ["355"] = 355, ["420"] = 420, ["450"] = 440, ["460"] = 460
        };

        /// <summary>
        /// Each key equals the first constructor argument, and lookups ignore case.
        /// </summary>
        private static readonly Dictionary<string, TimberClass> Timber = new Dictionary<string, TimberClass>(StringComparer.OrdinalIgnoreCase)
        {
            ["C14"] = new TimberClass("C14", 14, 16, 4700, false, En338, 7.2, 3.0),
            ["C16"] = new TimberClass("C16", 16, 17, 5400, false, En338, 8.5, 3.2),
            ["C18"] = new TimberClass("C18", 18, 18, 6000, false, En338, 10, 3.4),
            ["C20"] = new TimberClass("C20", 20, 19, 6400, false, En338, 11.5, 3.6),
            ["C22"] = new TimberClass("C22", 22, 20, 6700, false, En338, 13, 3.8),
            ["C24"] = new TimberClass("C24", 24, 21, 7400, false, En338, 14.5, 4.0),
            ["C27"] = new TimberClass("C27", 27, 22, 7700, false, En338, 16.5, 4.0),
            ["C30"] = new TimberClass("C30", 30, 24, 8000, false, En338, 19, 4.0),
            ["C35"] = new TimberClass("C35", 35, 25, 8700, false, En338, 22.5, 4.0),
            ["C40"] = new TimberClass("C40", 40, 27, 9400, false, En338, 26, 4.0),
            ["GL20h"] = new TimberClass("GL20h", 20, 20, 7000, true, En14080, 16, 3.5),
            ["GL24h"] = new TimberClass("GL24h", 24, 24, 9600, true, En14080, 19.2, 3.5),
            ["GL28h"] = new TimberClass("GL28h", 28, 28, 10500, true, En14080, 22.3, 3.5),
            ["GL30h"] = new TimberClass("GL30h", 30, 30, 11300, true, En14080, 24, 3.5),
            ["GL32h"] = new TimberClass("GL32h", 32, 32, 11800, true, En14080, 25.6, 3.5),
            ["GL20c"] = new TimberClass("GL20c", 20, 18.5, 8600, true, En14080, 15, 3.5),
            ["GL24c"] = new TimberClass("GL24c", 24, 21.5, 9100, true, En14080, 17, 3.5),
            ["GL28c"] = new TimberClass("GL28c", 28, 24, 10400, true, En14080, 19.5, 3.5),
            ["GL30c"] = new TimberClass("GL30c", 30, 24.5, 10800, true, En14080, 19.5, 3.5),
            ["GL32c"] = new TimberClass("GL32c", 32, 24.5, 11200, true, En14080, 19.5, 3.5),
        };

        // Load-duration letters: P=permanent, L=long-term,
        // M=medium-term, S=short-term, I=instantaneous.

        private static readonly Dictionary<char, double> KmodServiceClass12 = new Dictionary<char, double>
        {
            ['P'] = 0.6,
            ['L'] = 0.7,
            ['M'] = 0.8,
            ['S'] = 0.9,
            ['I'] = 1.1
        };

        /// <summary>
        /// For every duration letter, the value is below the service class 1/2 value, for example P
        /// gives 0.5 against 0.6.
        /// </summary>
        private static readonly Dictionary<char, double> KmodServiceClass3 = new Dictionary<char, double>
        {
            ['P'] = 0.5,
            ['L'] = 0.55,
            ['M'] = 0.65,
            ['S'] = 0.7,
            ['I'] = 0.9
        };

        // fck (cylinder, MPa) -> EN 1992-1-1 Table 3.1 cube strength (MPa).
        private static readonly Dictionary<double, int> En1992CubeStrength = new Dictionary<double, int>
        {
            [12] = 15,
            [16] = 20,
            [20] = 25,
            [25] = 30,
            [30] = 37,
            [35] = 45,
            [40] = 50,
            [45] = 55,
            [50] = 60,
            [55] = 67,
            [60] = 75,
            [70] = 85,
            [80] = 95,
            [90] = 105,
        };
    }

    /// <summary>
    /// An imported element that is left out of the analysis model because the engine
    /// cannot assess it, recorded with the reason so it does not silently disappear.
    /// </summary>
    public class NotAssessedElement
    {
        /// <summary>Revit ElementId.</summary>
        public long RevitElementId { get; set; }
        /// <summary>
        /// Has no default, so it stays null unless set.
        /// </summary>
        public string SourceGuid { get; set; }
        /// <summary>Readable label the designer sees, e.g. "Stair", "unlisted material".</summary>
        public string Kind { get; set; } = "member";
        /// <summary>
        /// Starts empty rather than null.
        /// </summary>
        public string Reason { get; set; } = string.Empty;
    }
}
