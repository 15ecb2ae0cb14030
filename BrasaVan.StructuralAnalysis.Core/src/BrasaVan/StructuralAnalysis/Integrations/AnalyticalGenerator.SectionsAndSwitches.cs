/*
 * Turns steel and concrete section names into approximate SI properties and merges duplicate
 * sections in a model. EstimateSectionPropertiesM2 tries the IPE, HE, HSS, channel, concrete and
 * joist patterns in a fixed order; the first family that matches and yields usable numbers
 * supplies the result, and a fixed default covers everything else. The IPE and HE families read
 * nominal tables through InterpolateSection. DeduplicateSections keys each section by
 * SectionSignature, which relies on RoundDimensions, then re-points members to one kept id per
 * key. IsSteelSectionName uses StripFamilyPrefix to classify names by their leading letters; the
 * generator's option flags and support trail list also live here.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using DalmeZa;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;
using BrasaVan.StructuralAnalysis.Core.Geometry;
using BrasaVan.StructuralAnalysis.Core.Models;

namespace BrasaVan.StructuralAnalysis.Integrations
{
    public partial class AnalyticalGenerator
    {
        /// <summary>
        /// Estimates (area, Iy, Iz, J) in SI units (m², m⁴) from a section designation.
        /// Recognises IPE, HEA/HEB/HEM, HSS, C/MC/S, concrete CB/CC and SJI joists.
        /// </summary>
        private static (double Area, double Iy, double Iz, double J) EstimateSectionPropertiesM2(string name)
        {
            // A blank or null name skips every pattern and gets the fixed default at the end.
            if (!string.IsNullOrWhiteSpace(name))
            {
                // IPE: table values in cm² / cm⁴
                Match ipeMatch = Regex.Match(name, @"^IPE\s*(\d+)", RegexOptions.IgnoreCase);
                // The regex allows a space after "IPE", so both "IPE240" and "ipe 240" give a
                // depth of 240.
                if (ipeMatch.Success && int.TryParse(ipeMatch.Groups[1].Value, out int ipeDepth))
                {
                    // Rows must stay sorted by ascending depth, because InterpolateSection walks
                    // adjacent pairs.
                    var ipeTable = new (int Depth, double Area, double Iy, double Iz)[]
                    {
                        (100, 10.3, 171, 15.9), (120, 13.2, 318, 27.7), (140, 16.4, 541, 44.9),
                        (160, 20.1, 869, 68.3), (180, 23.9, 1317, 101), (200, 28.5, 1943, 142),
                        (220, 33.4, 2772, 205), (240, 39.1, 3892, 284), (270, 45.9, 5790, 420),
                        (300, 53.8, 8356, 603), (330, 62.6, 11770, 788), (360, 72.7, 16270, 1040),
                        (400, 84.5, 23130, 1318), (450, 98.8, 33740, 1676), (500, 116, 48200, 2142),
                        (550, 134, 67120, 2668), (600, 156, 92080, 3387)
                    };
                    // Example: IPE 250 falls between the 240 and 270 rows with fraction 10/30.
                    // Area is 39.1 + 6.8/3 ≈ 41.37 cm² and Iy is 3892 + 1898/3 ≈ 4525 cm⁴.
                    var (area, iy, iz) = InterpolateSection(ipeDepth, ipeTable);
                    Log.Debug("IPE section '{Name}': depth={D}mm A={A:F4}m² Iy={Iy:E3}m⁴",
                        name, ipeDepth, area * 1e-4, iy * 1e-8);
                    // Area is converted from cm² (×1e-4) and the second moments from cm⁴ (×1e-8).
                    // J is taken as a fixed multiple of the table Iz, not read from a table.
                    return (area * 1e-4, iy * 1e-8, iz * 1e-8, iz * 2.7e-10);
                }

                // HEA / HEB / HEM (HEM approximated as HEB scaled by 1.6)
                Match heMatch = Regex.Match(name, @"^HE([ABM]?)\s*(\d+)\s*([ABM]?)", RegexOptions.IgnoreCase);
                // The series letter may come before or after the depth, so "HEB300", "HE300B" and
                // "HE 300 B" all parse to depth 300.
                if (heMatch.Success && int.TryParse(heMatch.Groups[2].Value, out int heDepth))
                {
                    // Joining both optional letter groups means the series is found wherever it
                    // was written. A name with no letter, such as "HE200", leaves the suffix empty
                    // and is treated as HEA.
                    string suffix = (heMatch.Groups[1].Value + heMatch.Groups[3].Value).ToUpperInvariant();
                    // M is checked first, so a suffix holding both M and B counts as HEM.
                    bool isHem = suffix.Contains("M");
                    bool isHeb = !isHem && suffix.Contains("B");
                    var heaTable = new (int Depth, double Area, double Iy, double Iz)[]
                    {
                        (100, 21.2, 349, 134), (120, 25.3, 606, 231), (140, 31.4, 1033, 389),
                        (160, 38.8, 1673, 616), (180, 45.3, 2510, 924), (200, 53.8, 3692, 1336),
                        (220, 64.3, 5410, 1955), (240, 76.8, 7763, 2769), (260, 86.8, 10450, 3668),
                        (280, 97.3, 13670, 4763), (300, 112, 18260, 6310), (320, 124, 22930, 6985),
                        (340, 133, 27690, 7436), (360, 143, 33090, 7887), (400, 159, 45070, 8564),
                        (450, 178, 63720, 9465), (500, 198, 86970, 10370), (600, 226, 141200, 11270),
                        (700, 260, 215300, 12180), (800, 286, 303400, 13080), (900, 321, 422100, 13990),
                        (1000, 347, 553800, 14900)
                    };
                    var hebTable = new (int Depth, double Area, double Iy, double Iz)[]
                    {
                        (100, 26, 450, 167), (120, 34, 864, 318), (140, 43, 1509, 550),
                        (160, 54.3, 2492, 889), (180, 65.3, 3831, 1363), (200, 78.1, 5696, 2003),
                        (220, 91, 8091, 2843), (240, 106, 11260, 3923), (260, 118, 14920, 5135),
                        (280, 131, 19270, 6595), (300, 149, 25170, 8563), (320, 161, 30820, 9239),
                        (340, 171, 36660, 9690), (360, 181, 43190, 10140), (400, 198, 57680, 10820),
                        (450, 218, 79890, 11720), (500, 239, 107200, 12620), (600, 270, 171000, 13530),
                        (700, 306, 256900, 14440), (800, 334, 359100, 14900), (900, 371, 494100, 15820),
                        (1000, 400, 644700, 16730)
                    };
                    // HEM has no table of its own and reads the HEB rows, which are then scaled.
                    var table = isHem ? hebTable : isHeb ? hebTable : heaTable;
                    // The 1.6 factor is applied to all four returned values, including the torsion
                    // term derived from Iz.
                    double scale = isHem ? 1.6 : 1.0;
                    var (area, iy, iz) = InterpolateSection(heDepth, table);
                    string series = isHem ? "HEM" : isHeb ? "HEB" : "HEA";
                    Log.Debug("{Series} section '{Name}': depth={D}mm A={A:F4}m² Iy={Iy:E3}m⁴",
                        series, name, heDepth, area * scale * 1e-4, iy * scale * 1e-8);
                    // Example: HEM 300 reads the HEB 300 row (149 cm²), giving an area of 149 ×
                    // 1.6 × 1e-4 = 0.02384 m².
                    return (area * scale * 1e-4, iy * scale * 1e-8, iz * scale * 1e-8, iz * scale * 4e-10);
                }

                // HSS h x b x t (inches), thin-walled rectangular tube
                Match hssMatch = Regex.Match(name,
                    @"^HSS\s*(\d+(?:\.\d+)?)\s*[xX]\s*(\d+(?:\.\d+)?)\s*[xX]\s*(\d*\.\d+|\d+(?:/\d+)?)",
                    RegexOptions.IgnoreCase);
                // A match whose height, width or thickness parses to zero or not at all goes on to
                // the later patterns instead of returning.
                if (hssMatch.Success)
                {
                    double heightIn = 0;
                    double widthIn = 0;
                    double thicknessIn = 0;
                    double.TryParse(hssMatch.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out heightIn);
                    double.TryParse(hssMatch.Groups[2].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out widthIn);
                    string thicknessText = hssMatch.Groups[3].Value;
                    // Thickness may be written as a fraction such as "1/4", a decimal such as
                    // ".25", or a whole number. A fraction with a zero denominator leaves
                    // thickness at 0, which fails the check below.
                    if (thicknessText.Contains('/'))
                    {
                        string[] parts = thicknessText.Split('/');
                        if (parts.Length == 2
                            && double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double numerator)
                            && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double denominator)
                            && denominator != 0)
                        {
                            thicknessIn = numerator / denominator;
                        }
                    }
                    else
                    {
                        double.TryParse(thicknessText, NumberStyles.Float, CultureInfo.InvariantCulture, out thicknessIn);
                    }

                    // Example: HSS 6x4x1/4 gives h = 0.1524 m, b = 0.1016 m and t = 0.00635 m.
                    if (heightIn > 0 && widthIn > 0 && thicknessIn > 0)
                    {
                        double h = heightIn * 0.0254;
                        double b = widthIn * 0.0254;
                        double t = thicknessIn * 0.0254;
                        // The tube is treated as four walls with the corner overlaps removed. For
                        // 6x4x1/4 this gives 2 × 0.00635 × (0.254 − 0.0127) ≈ 0.00306 m².
                        double area = 2 * t * (b + h - 2 * t);
                        // Iy is the outer solid rectangle minus the inner hollow, about the axis
                        // along the width b.
                        double iy = (b * h * h * h - (b - 2 * t) * Math.Pow(h - 2 * t, 3)) / 12;
                        double iz = (h * b * b * b - (h - 2 * t) * Math.Pow(b - 2 * t, 3)) / 12;
                        // J uses the thin-walled closed-section form 4A²t/p. Both the enclosed
                        // area and the perimeter are measured along the wall centreline, so each
                        // side is shortened by one thickness.
                        double enclosedArea = (b - t) * (h - t);
                        double midPerimeter = 2 * ((b - t) + (h - t));
                        // The perimeter is positive whenever b and h are positive. The Min(Iy,
                        // Iz)/3 branch only matters if that ever fails to hold.
                        double j = midPerimeter > 0
                            ? 4 * enclosedArea * enclosedArea * t / midPerimeter
                            : Math.Min(iy, iz) / 3;
                        Log.Debug("HSS section '{Name}' (fallback): h={H:F3}m b={B:F3}m t={T:F4}m A={A:F5}m² Iy={Iy:E3}m⁴",
                            name, h, b, t, area, iy);
                        return (area, iy, iz, j);
                    }
                }

                // C / MC / S  d x weight (in x lb/ft)
                Match channelMatch = Regex.Match(name,
                    @"^M?C(?![BC])(\d+(?:\.\d+)?)[xX](\d+(?:\.\d+)?)|^S(\d+(?:\.\d+)?)[xX](\d+(?:\.\d+)?)",
                    RegexOptions.IgnoreCase);
                if (channelMatch.Success)
                {
                    // Whichever alternative matched supplies depth and weight, so the code picks
                    // the groups that actually succeeded.
                    string depthText = channelMatch.Groups[1].Success ? channelMatch.Groups[1].Value : channelMatch.Groups[3].Value;
                    string weightText = channelMatch.Groups[2].Success ? channelMatch.Groups[2].Value : channelMatch.Groups[4].Value;
                    if (double.TryParse(depthText, NumberStyles.Float, CultureInfo.InvariantCulture, out double depthIn)
                        && double.TryParse(weightText, NumberStyles.Float, CultureInfo.InvariantCulture, out double weightLbPerFt)
                        && depthIn > 0 && weightLbPerFt > 0)
                    {
                        double depth = depthIn * 0.0254;
                        // The weight per foot is scaled into a mass per metre and divided by 7850
                        // to give a steel area in m². Example: 20 lb/ft × 1.4882 / 7850 ≈ 3.79e-3
                        // m².
                        double area = weightLbPerFt * 1.4882 / 7850;
                        // Iy is a rough estimate proportional to area × depth². Iz and J are then
                        // fixed fractions of it, with S shapes getting a larger Iz ratio than
                        // channels.
                        double iy = 0.15 * area * depth * depth;
                        double iz = Regex.IsMatch(name.TrimStart(), @"^S\d", RegexOptions.IgnoreCase)
                            ? iy / 10
                            : iy / 20;
                        double j = iy / 50;
                        Log.Debug("C/S section '{Name}': d={D:F3}m w={W:F1}lb/ft A={A:E2}m² Iy={Iy:E2}m⁴",
                            name, depth, weightLbPerFt, area, iy);
                        return (area, iy, iz, j);
                    }
                }

                // Concrete CB / CC  width x depth (inches)
                Match concreteMatch = Regex.Match(name, @"^C[BC]\s*(\d+(?:\.\d+)?)\s*[xX]\s*(\d+(?:\.\d+)?)", RegexOptions.IgnoreCase);
                // These parses use no explicit culture, unlike the HSS and channel branches.
                if (concreteMatch.Success
                    && double.TryParse(concreteMatch.Groups[1].Value, out double widthInches)
                    && double.TryParse(concreteMatch.Groups[2].Value, out double depthInches))
                {
                    // The section is a solid rectangle of width w and depth d given in inches.
                    // Example: CB12x24 gives 0.3048 m × 0.6096 m, so an area of about 0.1858 m².
                    double w = widthInches * 0.0254;
                    double d = depthInches * 0.0254;
                    double area = w * d;
                    double iy = w * d * d * d / 12;
                    double iz = d * w * w * w / 12;
                    // For the solid rectangle, J is estimated as one third of the smaller second
                    // moment.
                    double j = Math.Min(iy, iz) / 3;
                    Log.Debug("Concrete section '{Name}': w={W:F3}m d={D:F3}m A={A:F4}m² Iy={Iy:F6}m⁴",
                        name, w, d, area, iy);
                    return (area, iy, iz, j);
                }

                // SJI open-web joists
                Match joistMatch = SjiJoistDesignation.Pattern.Match(name);
                // The joist pattern is defined elsewhere. This code reads group 1 as an integer
                // depth and group 2 as the series, and int.Parse relies on group 1 being digits.
                if (joistMatch.Success)
                {
                    int joistDepth = int.Parse(joistMatch.Groups[1].Value);
                    string joistSeries = joistMatch.Groups[2].Value.ToUpperInvariant();
                    var (area, iy, iz, j) = EstimateJoistProperties(joistDepth, joistSeries);
                    Log.Debug("Joist '{Name}': {Series} depth={D}in A={A:E2}m² Iy={Iy:E2}m⁴",
                        name, joistSeries, joistDepth, area, iy);
                    return (area, iy, iz, j);
                }
            }

            // This fixed tuple is returned for a blank name, an unrecognised name, or an HSS or
            // channel match whose numbers were not usable.
            return (0.0095, 0.00014, 4.5e-05, 3e-07);
        }

        /// <summary>
        /// Linear interpolation of (area, Iy, Iz) by nominal depth; clamps to the table ends.
        /// </summary>
        private static (double Area, double Iy, double Iz) InterpolateSection(int depth, (int Depth, double Area, double Iy, double Iz)[] table)
        {
            // An empty table returns fixed defaults instead of indexing into the array.
            if (table.Length == 0)
                return (0.01, 1e-4, 1e-05);

            // Depths outside the table clamp to the end rows with no extrapolation. For example,
            // IPE 80 returns the IPE 100 row and IPE 750 returns the IPE 600 row.
            if (depth <= table[0].Depth)
                return (table[0].Area, table[0].Iy, table[0].Iz);

            var last = table[table.Length - 1];
            if (depth >= last.Depth)
                return (last.Area, last.Iy, last.Iz);

            // After the clamps, depth lies strictly between the first and last depths. For an
            // ascending table, the first pair whose upper depth is at least the depth brackets it,
            // and an exact hit on a row gives fraction 1 for that row.
            for (int i = 0; i < table.Length - 1; i++)
            {
                if (depth <= table[i + 1].Depth)
                {
                    var lower = table[i];
                    var upper = table[i + 1];
                    // The cast to double keeps the fraction from being truncated to 0 by integer
                    // division.
                    double fraction = (double)(depth - lower.Depth) / (upper.Depth - lower.Depth);
                    return (lower.Area + fraction * (upper.Area - lower.Area),
                            lower.Iy + fraction * (upper.Iy - lower.Iy),
                            lower.Iz + fraction * (upper.Iz - lower.Iz));
                }
            }

            // Reached only if no bracketing pair was found, and then returns the last row.
            return (last.Area, last.Iy, last.Iz);
        }

        private static string StripFamilyPrefix(string name)
        {
            // One leading "SC_", "SA_" or "SF_" is removed, without regard to case, and the
            // remainder is trimmed again. "SC_ W12x26" becomes "W12x26", while "SC_SA_X" keeps its
            // second prefix.
            string trimmed = name.Trim();
            if (trimmed.StartsWith("SC_", StringComparison.OrdinalIgnoreCase)
                || trimmed.StartsWith("SA_", StringComparison.OrdinalIgnoreCase)
                || trimmed.StartsWith("SF_", StringComparison.OrdinalIgnoreCase))
            {
                trimmed = trimmed.Substring(3).Trim();
            }
            return trimmed;
        }

        /// <summary>
        /// Merges sections with identical signatures, re-points members to the kept
        /// section id and removes the duplicates from the model.
        /// </summary>
        private static void DeduplicateSections(SkyCivModel model, HashSet<int> unresolvedSeqIds)
        {
            // An empty section map leaves members untouched.
            if (model.Sections.Count == 0)
                return;

            var remap = new Dictionary<int, int>();
            var firstIdBySignature = new Dictionary<string, int>(StringComparer.Ordinal);

            // Sections are visited in ascending numeric key order, so the lowest id in each group
            // of identical sections survives. Keys that are not numbers sort last and are then
            // skipped, so they are never merged or removed.
            var orderedSections = model.Sections.OrderBy(entry => int.TryParse(entry.Key, out int key) ? key : int.MaxValue);
            foreach (KeyValuePair<string, object> entry in orderedSections)
            {
                if (!int.TryParse(entry.Key, out int sectionId))
                    continue;

                string signature = SectionSignature(entry.Value);
                // Example: if sections 3 and 7 have the same signature, 7 maps to 3, members using
                // 7 move to 3, and key "7" is deleted.
                if (firstIdBySignature.TryGetValue(signature, out int keptId))
                {
                    remap[sectionId] = keptId;
                    // If a merged-away id was marked unresolved, the kept id is marked too so the
                    // flag carries over to the survivor. The dropped id stays in the set.
                    if (unresolvedSeqIds.Contains(sectionId))
                        unresolvedSeqIds.Add(keptId);
                }
                else
                {
                    firstIdBySignature[signature] = sectionId;
                    // Kept ids map to themselves so the removal loop can tell them from
                    // duplicates.
                    remap[sectionId] = sectionId;
                }
            }

            // Members are re-pointed before any sections are removed. A member whose section id is
            // not in the map keeps its id.
            foreach (SkyCivMember member in model.Members.Values)
            {
                if (remap.TryGetValue(member.SectionId, out int newId))
                    member.SectionId = newId;
            }

            int removed = 0;
            foreach (KeyValuePair<int, int> mapping in remap)
            {
                if (mapping.Key == mapping.Value)
                    continue;
                if (model.Sections.Remove(mapping.Key.ToString(CultureInfo.InvariantCulture)))
                    removed++;
            }

            if (removed > 0)
            {
                Log.Information("[SectionDedup] {Removed} duplicate section(s) merged, {Kept} remain", removed, model.Sections.Count);
                DortaRex.Instance.Info($"[SectionDedup] {removed} duplicate section(s) merged, {model.Sections.Count} remain");
            }
        }

        /// <summary>
        /// The section is turned into JSON with its dimensions rounded. The name is dropped unless
        /// it is a joist name, so differently named sections with the same geometry compare equal,
        /// while joists with the same dimensions stay distinct by name.
        /// </summary>
        private static string SectionSignature(object section)
        {
            JToken token = JToken.FromObject(section);
            RoundDimensions(token);
            if (token is JObject obj
                && obj["name"] is JValue nameValue
                && !SjiJoistDesignation.IsJoistName(nameValue.Value?.ToString()))
            {
                obj.Remove("name");
            }
            // The signature is the serialized JSON text, compared ordinally by the caller.
            return JsonConvert.SerializeObject(token);
        }

        /// <summary>
        /// Walks the token tree, and inside every property named "dimensions" rounds each numeric
        /// value to the nearest whole number. Math.Round's default midpoint-to-even rule applies,
        /// so 12.5 becomes 12 and 13.5 becomes 14.
        /// </summary>
        private static void RoundDimensions(JToken token)
        {
            if (token is JObject obj)
            {
                foreach (JProperty property in obj.Properties())
                {
                    // Values inside a "dimensions" object are rounded in place but not descended
                    // into. Every other property is searched recursively.
                    if (property.Name == "dimensions" && property.Value is JObject dimensions)
                    {
                        foreach (JProperty dimension in dimensions.Properties())
                        {
                            if (dimension.Value.Type == JTokenType.Float || dimension.Value.Type == JTokenType.Integer)
                                dimension.Value = Math.Round(dimension.Value.Value<double>());
                        }
                    }
                    else
                    {
                        RoundDimensions(property.Value);
                    }
                }
            }
            else if (token is JArray array)
            {
                foreach (JToken item in array)
                    RoundDimensions(item);
            }
        }

        /// <summary>
        /// Returns false for blank input. Otherwise the prefix-stripped name is upper-cased and
        /// tested against the listed leading letters.
        /// </summary>
        private static bool IsSteelSectionName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return false;

            string upper = StripFamilyPrefix(name).ToUpperInvariant();
            return upper.StartsWith("W") || upper.StartsWith("S") || upper.StartsWith("M")
                || upper.StartsWith("HP") || upper.StartsWith("HSS") || upper.StartsWith("TS")
                || upper.StartsWith("C") || upper.StartsWith("MC") || upper.StartsWith("L")
                || upper.StartsWith("WT") || upper.StartsWith("PIPE") || upper.StartsWith("RHS")
                || upper.StartsWith("SHS") || upper.StartsWith("CHS") || upper.StartsWith("UB")
                || upper.StartsWith("UC") || upper.StartsWith("IPE") || upper.StartsWith("HE")
                || upper.StartsWith("HEB") || upper.StartsWith("HEA") || upper.StartsWith("HEM")
                || upper.StartsWith("LH") || upper.StartsWith("DLH") || upper.StartsWith("K")
                || Regex.IsMatch(upper, @"\b\d+(K|LH|DLH)\d+\b");
        }

        /// <summary>
        /// Starts as a new instance, so it is non-null unless a caller assigns null.
        /// </summary>
        public WallPierOptions WallPiers { get; set; } = new WallPierOptions();

        /// <summary>
        /// Among the flags below, ConnectWallBearing, ConnectWallBearingForRevit,
        /// FoundationEdgeTolerance, StripFootingLineSupports and CrossingBearings default to true,
        /// and the rest to false.
        /// </summary>
        public bool ConnectWallBearing { get; set; } = true;

        public bool ConnectWallBearingForRevit { get; set; } = true;

        public bool DerivedTolerances { get; set; } = false;

        public bool RigidJointRegions { get; set; } = false;

        public bool LinkWallsToFrame { get; set; } = false;

        public bool PlateAwareProps { get; set; } = false;

        public bool StabiliseReleases { get; set; } = false;

        public bool UseLattice { get; set; } = false;

        public bool KeepNarrowPlates { get; set; } = false;

        public bool KeepParallelMembers { get; set; } = false;

        public bool UseFoundationEvidence { get; set; } = false;

        public bool FoundationEdgeTolerance { get; set; } = true;

        public bool StripFootingLineSupports { get; set; } = true;

        public bool WallEdgeNodes { get; set; } = false;

        public bool StructuralLayerThickness { get; set; } = false;

        public bool ReportFoundationsNotChecked { get; set; } = false;

        public bool CompositeDeckOneWay { get; set; } = false;

        public bool PlateMaterialFromLayers { get; set; } = false;

        public bool InteriorPlateJoints { get; set; } = false;

        public bool GroundSlabSupports { get; set; } = false;

        public bool MemberMaterialFromSource { get; set; } = false;

        public bool NonStructuralFromSource { get; set; } = false;

        public bool SimpleSteelBeamEnds { get; set; } = false;

        public bool BeamsAtTopOfSteel { get; set; } = false;

        public bool MaterialFromMapping { get; set; } = false;

        public bool CrossingBearings { get; set; } = true;

        /// <summary>
        /// The property has only a getter, so callers can add to or clear the list but cannot
        /// replace it.
        /// </summary>
        public List<(string, int, int, int)> LastSupportTrail
        {
            get;
        } = new List<(string, int, int, int)>();
    }
}
