using System.Linq;

namespace BrasaVan.Sustainability.Contracts.Domain
{
    /// <summary>
    /// What the Input tab's GFA control does under the active method, and how much floor
    /// area the floor detection left out. Shared by the panel and the view tests so the
    /// sentence that explains the exclusions, and the explanation that belongs beside the
    /// HMS output, are written once.
    /// </summary>
    public sealed class GfaExclusionSummary
    {
        /// <summary>
        /// What the control means in the metric method: the floor area at each level.
        /// </summary>
        public const string UsableAreaLine = "GFA is the usable floor area at each level.";

        /// <summary>
        /// The same decision in the geometry method's own terms: GFA is the enclosed floor
        /// area, the floor under a roof and inside the external walls.
        /// </summary>
        public const string EnclosedAreaLine = "GFA is the enclosed floor area: floor under a roof and inside the external walls.";

        /// <summary>No summary at all, for a host with no active method to speak of.</summary>
        public static readonly GfaExclusionSummary None = new GfaExclusionSummary(0, 0, 0, 0);

        /// <summary>
        /// Every geometry figure defaults to zero, so passing only the first four arguments gives a
        /// metric-method summary.
        /// </summary>
        public GfaExclusionSummary(int roofDeckCount, double roofDeckAreaM2,
            int exteriorFloorCount, double exteriorFloorAreaM2, bool roofDecksCounted = false,
            double enclosedAreaM2 = 0, double shelteredAreaM2 = 0,
            double externalAreaM2 = 0, double otherOpenAreaM2 = 0,
            int notCheckedCount = 0, int enclosureNotCheckedCount = 0)
        {
            EnclosedAreaM2 = enclosedAreaM2;
            ShelteredAreaM2 = shelteredAreaM2;
            ExternalAreaM2 = externalAreaM2;
            OtherOpenAreaM2 = otherOpenAreaM2;
            NotCheckedCount = notCheckedCount;
            EnclosureNotCheckedCount = enclosureNotCheckedCount;
            RoofDeckCount = roofDeckCount;
            RoofDeckAreaM2 = roofDeckAreaM2;
            ExteriorFloorCount = exteriorFloorCount;
            ExteriorFloorAreaM2 = exteriorFloorAreaM2;
            RoofDecksCounted = roofDecksCounted;
        }

        /// <summary>
        /// The geometry method's enclosure results, filled from its GFA calculation. All zero
        /// on the metric method, where the polygons are not computed and the areas above speak
        /// instead.
        /// </summary>
        public double EnclosedAreaM2 { get; }
        public double ShelteredAreaM2 { get; }
        public double ExternalAreaM2 { get; }
        public double OtherOpenAreaM2 { get; }

        /// <summary>Level areas the enclosure test could not run against, so that slab is inside
        /// by assumption rather than measurement.</summary>
        public int NotCheckedCount { get; }

        /// <summary>Among the above, the levels that could not be enclosed at all, meaning no
        /// closed wall loop was found.</summary>
        public int EnclosureNotCheckedCount { get; }

        /// <summary>Whether the geometry method reported any enclosure numbers at all.</summary>
        public bool GeometryBased => EnclosedAreaM2 > 0 || ShelteredAreaM2 > 0
            || ExternalAreaM2 > 0 || OtherOpenAreaM2 > 0;

        /// <summary>How many levels carry a covered roof deck, and the floor area of those
        /// decks. Informational under either method.</summary>
        public int RoofDeckCount { get; }
        public double RoofDeckAreaM2 { get; }

        /// <summary>How many levels are a floor at grade that the exterior walls do not
        /// enclose, and the area the level detection reports for them. Exterior floors are
        /// shown apart from roof decks because they are not the same thing.</summary>
        public int ExteriorFloorCount { get; }
        public double ExteriorFloorAreaM2 { get; }

        /// <summary>Whether the active method counts the roof decks in GFA.</summary>
        public bool RoofDecksCounted { get; }

        /// <summary>Decks that would not count under the method that is on, which is the only
        /// set worth speaking of.</summary>
        private int RoofDecksLeftOut => RoofDecksCounted ? 0 : RoofDeckCount;

        /// <summary>
        /// The 0.5 m² floor matches ExclusionLine's, so HasAny is true exactly when that line has
        /// something to list. Below it a figure would print as "0 m²". Under the geometry method,
        /// nothing is reported as left out once roof decks are counted.
        /// </summary>
        public bool HasAny => GeometryBased
            ? !RoofDecksCounted && (ShelteredAreaM2 >= 0.5 || ExternalAreaM2 >= 0.5 || OtherOpenAreaM2 >= 0.5)
            : RoofDecksLeftOut > 0 || ExteriorFloorCount > 0;


        /// <summary>What is added beyond the enclosed area when roof decks are counted.</summary>
        private double AddedAreaM2 => ShelteredAreaM2 + ExternalAreaM2 + OtherOpenAreaM2;

        /// <summary>
        /// Example: with roof decks counted, 120 m² sheltered and 30 m² external read "... open
        /// areas (150 m²)."
        /// </summary>
        public string AreaLine
            => GeometryBased
                ? (RoofDecksCounted && AddedAreaM2 > 0
                    ? "GFA is the enclosed floor area plus the sheltered, external and open areas (" + Area(AddedAreaM2) + ")."
                    : EnclosedAreaLine)
            : RoofDecksCounted && RoofDeckCount > 0
                ? "GFA is the usable floor area at each level plus " + Plural(RoofDeckCount, "roof deck") +
                    " (" + Area(RoofDeckAreaM2) + ")."
            : UsableAreaLine;

        public string HmsAreaNote
            => GeometryBased
                ? RoofDecksCounted
                    ? "Floor area used: the enclosed floor area plus the sheltered, external and open areas."
                    : "Floor area used: the enclosed floor area (under a roof, inside the external walls). " +
                      "Sheltered, external and open areas are not counted."
            : RoofDecksCounted
                ? "Floor area used: the usable floor area at each level plus roof decks" +
                    (RoofDeckCount > 0 ? " (" + Plural(RoofDeckCount, "roof deck") + ", " + Area(RoofDeckAreaM2) + ")." : ".")
            : "Floor area used: the usable floor area at each level. Roof decks are not counted.";

        /// <summary>
        /// Null rather than empty when there is nothing to say.
        /// </summary>
        public string ExclusionLine
        {
            get
            {
                if (!HasAny) return null;
                if (GeometryBased)
                {
                    // bits is never empty here, because HasAny already required one of these areas
                    // to reach 0.5 m². The thresholds must stay in step, or bits[0] throws.
                    var bits = new System.Collections.Generic.List<string>();
                    if (ShelteredAreaM2 >= 0.5) bits.Add("sheltered area (" + Area(ShelteredAreaM2) + ")");
                    if (ExternalAreaM2 >= 0.5) bits.Add("external floor area (" + Area(ExternalAreaM2) + ")");
                    if (OtherOpenAreaM2 >= 0.5) bits.Add("open decks, roofs and parking (" + Area(OtherOpenAreaM2) + ")");
                    // Example: three entries join as "a, b and c"; two join as "a and b".
                    var listed = bits.Count > 1
                        ? string.Join(", ", bits.Take(bits.Count - 1)) + " and " + bits[bits.Count - 1]
                        : bits[0];
                    return "Not counted: " + listed + ".";
                }

                // Counted roof decks drop out here, while exterior floors are always listed under
                // the metric method.
                int roofDecks = RoofDecksLeftOut;
                var parts = new System.Collections.Generic.List<string>();
                if (roofDecks > 0) parts.Add(Plural(roofDecks, "roof deck") + " (" + Area(RoofDeckAreaM2) + ")");
                if (ExteriorFloorCount > 0) parts.Add(Plural(ExteriorFloorCount, "exterior floor") + " (" + Area(ExteriorFloorAreaM2) + ")");
                // The sentence depends on which of the two were listed. parts is non-empty because
                // HasAny required at least one of them.
                string keeps = roofDecks > 0 && ExteriorFloorCount > 0
                    ? "Roof decks keep their carbon and volume in the results; exterior floors are excluded from carbon and volume as well."
                    : roofDecks > 0
                        ? roofDecks == 1 ? "Its carbon and volume are included." : "Their carbon and volume are included."
                        : ExteriorFloorCount == 1 ? "It is excluded from carbon and volume as well." : "They are excluded from carbon and volume as well.";
                return "Not counted: " + string.Join(" and ", parts) + ". " + keeps;
            }
        }

        /// <summary>
        /// Example: 1 gives "1 roof deck" and 3 gives "3 roof decks"; zero takes the plural.
        /// </summary>
        private static string Plural(int count, string noun) =>
            count.ToString(System.Globalization.CultureInfo.InvariantCulture) + " " + noun + (count == 1 ? "" : "s");

        /// <summary>
        /// Whole square metres, comma-grouped; 1234.6 gives "1,235 m²".
        /// </summary>
        private static string Area(double m2) =>
            m2.ToString("N0", System.Globalization.CultureInfo.InvariantCulture) + " m²";
    }
}
