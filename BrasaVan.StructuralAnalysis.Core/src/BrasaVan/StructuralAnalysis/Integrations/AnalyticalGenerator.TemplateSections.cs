/*
 * Turns a structural section into a SkyCiv template section, which is a shape keyword plus a
 * dictionary of named dimensions. It works from the section's designation name where it can, and
 * from its stored geometry where it can't. TryBuildTemplateSection tries a fixed chain of sources,
 * and the first one that yields dimensions wins: the section catalog, the HP, WT and channel
 * dictionaries, the interpolated IPE and HE tables, parsed angle, HSS, pipe and plate
 * designations, and finally BuildFromRevitGeometry. InterpolateDims serves the European tables,
 * and MakeTemplate assembles most results. The remaining helpers normalise names and give rough
 * property estimates for joists.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using BrasaVan.StructuralAnalysis.Core.Models;

namespace BrasaVan.StructuralAnalysis.Integrations
{
    public partial class AnalyticalGenerator
    {
        /// <summary>
        /// Reads a row-per-depth table sorted by ascending depth and returns the row for the given
        /// depth, linearly interpolating the three dimension columns between the two bracketing
        /// rows. Callers use the third column as web thickness and the fourth as flange thickness.
        /// Example: IPE depth 110 lies between the 100 and 120 rows, so fraction = 0.5, giving
        /// (110, 59.5, 4.25, 6.0).
        /// </summary>
        private static (double h, double tfw, double tft, double wt) InterpolateDims(int depth, (int h, double tfw, double tft, double wt)[] table)
        {
            // With no rows, it falls back to proportions of the depth itself: depth 200 gives
            // (200, 100, 4, 6).
            if (table.Length == 0) return ((double)depth, depth * 0.5, depth * 0.02, depth * 0.03);
            var last = table[table.Length - 1];
            // Depths outside the table clamp to the end rows, and the returned depth is the row's
            // depth, not the requested one. For example, IPE 80 reports h = 100.
            if (depth <= table[0].h) return ((double)table[0].h, table[0].tfw, table[0].tft, table[0].wt);
            if (depth >= last.h) return ((double)last.h, last.tfw, last.tft, last.wt);

            for (int i = 0; i < table.Length - 1; i++)
            {
                if (depth <= table[i + 1].h)
                {
                    // Integer subtraction, cast to double before dividing, so the fraction lies
                    // between 0 and 1 and is not truncated to zero.
                    double fraction = (double)(depth - table[i].h) / (table[i + 1].h - table[i].h);
                    return (
                        (double)depth,
                        table[i].tfw + fraction * (table[i + 1].tfw - table[i].tfw),
                        table[i].tft + fraction * (table[i + 1].tft - table[i].tft),
                        table[i].wt + fraction * (table[i + 1].wt - table[i].wt)
                    );
                }
            }
            // Reached only if no row brackets the depth; the last row is returned unchanged.
            return ((double)last.h, last.tfw, last.tft, last.wt);
        }

        /// <summary>
        /// Normalises the dimension separator in a section name to a lowercase 'x'.
        /// </summary>
        private static string NormaliseToSkyCivCase(string name)
            => Regex.Replace(name, "[Xx]", "x");

        /// <summary>
        /// Converts a trailing fraction in a section name to a decimal: e.g. 'HSS16x16x1/2' -> 'HSS16x16x0.5'.
        /// </summary>
        private static string ConvertHssFractionToDecimal(string name)
        {
            // Only a fraction at the very end of the name is replaced; a fraction earlier in the
            // name is left as written.
            return Regex.Replace(name, @"(\d+)/(\d+)$", m =>
            {
                // Non-numeric or overflowing parts, and a zero denominator, leave the matched text
                // unchanged. 1/3 becomes 0.333333 because of the six-significant-digit format.
                if (int.TryParse(m.Groups[1].Value, out int n) && int.TryParse(m.Groups[2].Value, out int d) && d != 0)
                {
                    double val = (double)n / d;
                    return val.ToString("G6");
                }
                return m.Value;
            });
        }

        /// <summary>
        /// Builds a SkyCiv v1.1 <c>templateSections</c> entry from a <see cref="Section"/>.
        /// Returns <c>null</c> if the section dimensions are insufficient for property generation.
        /// </summary>
        private static SkyCivTemplateSection? TryBuildTemplateSection(Section s, int materialId)
        {
            // A null section becomes an empty name and returns null here, so later dereferences of
            // s in this method only run with a non-null section.
            string originalName = s?.Name ?? string.Empty;
            if (string.IsNullOrWhiteSpace(originalName)) return null;

            // Skip joist designations — they are not extruded profiles
            if (SjiJoistDesignation.IsJoistName(originalName)) return null;

            // The stripped name drives all pattern matching below, while the original name is kept
            // as the template's Name.
            string lookupName = StripFamilyPrefix(originalName);
            string name = lookupName.ToUpperInvariant();

            // Catalog dimensions (H, B, tf, tw) take precedence over the element's own geometry.
            var catalogMatch = SectionCatalog.Find(lookupName) ?? SectionCatalog.Find(originalName);
            if (catalogMatch != null && IsRolledIFamily(catalogMatch.Family)
                && catalogMatch.H is double catH && catalogMatch.B is double catB
                && catalogMatch.Tf is double catTf && catalogMatch.Tw is double catTw)
            {
                // Catalog B and tf are written to both flanges, giving a doubly symmetric
                // I-section.
                return new SkyCivTemplateSection
                {
                    MaterialId = materialId,
                    Name = originalName,
                    Info = new SkyCivTemplateSectionInfo
                    {
                        Shape = "ibeam",
                        Dimensions = new Dictionary<string, double>
                        {
                            ["h"]   = catH,
                            ["TFw"] = catB,
                            ["TFt"] = catTf,
                            ["BFw"] = catB,
                            ["BFt"] = catTf,
                            ["Wt"]  = catTw,
                        },
                    },
                };
            }

            // Warn when a W-shape lookup fails, because the fallback properties will be wrong
            if (Regex.IsMatch(lookupName, @"^W(\d+)[xX](\d+(?:\.\d+)?)", RegexOptions.IgnoreCase))
            {
                DalmeZa.DortaRex.Instance.Warn($"[TryBuildTemplateSection] W-shape '{lookupName}' not in the AISC v16.0 table; trying geometry fallback");
            }

            // ── HP (H-pile) shape dimensions lookup ──
            var hpMatch = Regex.Match(lookupName, @"^HP(\d+)[xX](\d+(?:\.\d+)?)", RegexOptions.IgnoreCase);
            if (hpMatch.Success)
            {
                // The key is rebuilt in lowercase with a lowercase x, so HP12X53 and hp12x53 both
                // look up "hp12x53"; the weight text is kept exactly as written.
                string hpKey = $"hp{hpMatch.Groups[1].Value}x{hpMatch.Groups[2].Value}".ToLowerInvariant();
                if (HPShapeDims.TryGetValue(hpKey, out var hpDims))
                {
                    // Flange width and thickness are written to both top and bottom flanges,
                    // because HPShapeDims holds a single flange entry per shape.
                    return MakeTemplate(materialId, "ibeam", originalName,
                        ("h", hpDims.Item1), ("TFw", hpDims.Item2), ("TFt", hpDims.Item3),
                        ("BFw", hpDims.Item2), ("BFt", hpDims.Item3), ("Wt", hpDims.Item4));
                }
                DalmeZa.DortaRex.Instance.Warn($"[TryBuildTemplateSection] HP-shape '{lookupName}' not in AISC table; trying geometry fallback");
            }

            // ── WT (structural tee) shape dimensions lookup ──
            var wtMatch = Regex.Match(lookupName, @"^WT(\d+(?:\.\d+)?)[xX](\d+(?:\.\d+)?)", RegexOptions.IgnoreCase);
            if (wtMatch.Success)
            {
                string wtKey = $"wt{wtMatch.Groups[1].Value}x{wtMatch.Groups[2].Value}".ToLowerInvariant();
                if (WTShapeDims.TryGetValue(wtKey, out var wtDims))
                {
                    // A tee has a single flange, so only the top-flange keys and the stem
                    // thickness are written.
                    return MakeTemplate(materialId, "tbeam", originalName,
                        ("h", wtDims.Item1), ("TFw", wtDims.Item2), ("TFt", wtDims.Item3), ("Wt", wtDims.Item4));
                }
                DalmeZa.DortaRex.Instance.Warn($"[TryBuildTemplateSection] WT-shape '{lookupName}' not in AISC table; trying geometry fallback");
            }

            // ── IPE shapes (European) ──
            var ipeMatch = Regex.Match(lookupName, @"^IPE\s*(\d+)", RegexOptions.IgnoreCase);
            // Any IPE name with a parseable depth returns here, so nothing below ever sees an IPE
            // designation.
            if (ipeMatch.Success && int.TryParse(ipeMatch.Groups[1].Value, out int ipeH))
            {
                var ipeTable = new[] {
                    (100, 55.0, 4.1, 5.7), (120, 64.0, 4.4, 6.3), (140, 73.0, 4.7, 6.9),
                    (160, 82.0, 5.0, 7.4), (180, 91.0, 5.3, 8.0), (200, 100.0, 5.6, 8.5),
                    (220, 110.0, 5.9, 9.2), (240, 120.0, 6.2, 9.8), (270, 135.0, 6.6, 10.2),
                    (300, 150.0, 7.1, 10.7), (330, 160.0, 7.5, 11.5), (360, 170.0, 8.0, 12.7),
                    (400, 180.0, 8.6, 13.5), (450, 190.0, 9.4, 14.6), (500, 200.0, 10.2, 16.0),
                    (550, 210.0, 11.1, 17.2), (600, 220.0, 12.0, 19.0),
                };
                // Deconstructed by position: the third column becomes web thickness and the fourth
                // becomes flange thickness, matching their use in the dictionary below.
                var (iH, iTfw, iTw, iTf) = InterpolateDims(ipeH, ipeTable);
                return new SkyCivTemplateSection
                {
                    MaterialId = materialId, Name = originalName,
                    Info = new SkyCivTemplateSectionInfo
                    {
                        Shape = "ibeam",
                        Dimensions = new Dictionary<string, double>
                        {
                            ["h"] = iH, ["TFw"] = iTfw, ["TFt"] = iTf,
                            ["BFw"] = iTfw, ["BFt"] = iTf, ["Wt"] = iTw
                        }
                    }
                };
            }

            // ── HE/HEA/HEB/HEM shapes (European) ──
            var heMatch = Regex.Match(lookupName, @"^HE([ABM]?)\s*(\d+)\s*([ABM]?)", RegexOptions.IgnoreCase);
            if (heMatch.Success && int.TryParse(heMatch.Groups[2].Value, out int heH))
            {
                // The series letter may come before or after the depth, so HEB 300 and HE 300 B
                // both give variant "B".
                string heVariant = (heMatch.Groups[1].Value + heMatch.Groups[3].Value).ToUpperInvariant();
                // M takes precedence over B when both letters appear.
                bool isHEM = heVariant.Contains("M");
                bool isHEB = !isHEM && heVariant.Contains("B");

                (int h, double tfw, double tft, double wt)[] heATable = {
                    (100, 100.0, 5.0, 8.0), (120, 120.0, 5.0, 8.0), (140, 140.0, 5.5, 8.5),
                    (160, 160.0, 6.0, 9.0), (180, 180.0, 6.0, 9.5), (200, 200.0, 6.5, 10.0),
                    (220, 220.0, 7.0, 11.0), (240, 240.0, 7.5, 12.0), (260, 260.0, 7.5, 12.5),
                    (280, 280.0, 8.0, 13.0), (300, 300.0, 8.5, 14.0), (320, 300.0, 9.0, 15.5),
                    (340, 300.0, 9.5, 16.5), (360, 300.0, 10.0, 17.5), (400, 300.0, 11.0, 19.0),
                    (450, 300.0, 11.5, 21.0), (500, 300.0, 12.0, 23.0), (600, 300.0, 13.0, 25.0),
                    (700, 300.0, 14.5, 27.0), (800, 300.0, 15.0, 28.0), (900, 300.0, 16.0, 30.0),
                    (1000, 300.0, 16.5, 31.0),
                };
                (int h, double tfw, double tft, double wt)[] heBTable = {
                    (100, 100.0, 6.0, 10.0), (120, 120.0, 6.5, 11.0), (140, 140.0, 7.0, 12.0),
                    (160, 160.0, 8.0, 13.0), (180, 180.0, 8.5, 14.0), (200, 200.0, 9.0, 15.0),
                    (220, 220.0, 9.5, 16.0), (240, 240.0, 10.0, 17.0), (260, 260.0, 10.0, 17.5),
                    (280, 280.0, 10.5, 18.0), (300, 300.0, 11.0, 19.0), (320, 300.0, 11.5, 20.5),
                    (340, 300.0, 12.0, 21.5), (360, 300.0, 12.5, 22.5), (400, 300.0, 13.5, 24.0),
                    (450, 300.0, 14.0, 26.0), (500, 300.0, 14.5, 28.0), (600, 300.0, 15.5, 30.0),
                    (700, 300.0, 17.0, 32.0), (800, 300.0, 17.5, 33.0), (900, 300.0, 18.5, 35.0),
                    (1000, 300.0, 19.0, 36.0),
                };

                // HEM has no table of its own; it reuses the HEB rows and scales the thicknesses
                // by 1.35. Example: HE 300 M gives TFt 19.0 × 1.35 = 25.65 and Wt 11.0 × 1.35 =
                // 14.85.
                var heTable = isHEM ? heBTable : (isHEB ? heBTable : heATable);
                double mult = isHEM ? 1.35 : 1.0;
                // The table's depth is discarded and h below uses the parsed depth, so
                // out-of-range depths keep their own h while the widths and thicknesses are
                // clamped.
                var (_, heTfw, heTw, heTf) = InterpolateDims(heH, heTable);

                return new SkyCivTemplateSection
                {
                    MaterialId = materialId, Name = originalName,
                    Info = new SkyCivTemplateSectionInfo
                    {
                        Shape = "ibeam",
                        Dimensions = new Dictionary<string, double>
                        {
                            ["h"] = (double)heH, ["TFw"] = heTfw, ["TFt"] = heTf * mult,
                            ["BFw"] = heTfw, ["BFt"] = heTf * mult, ["Wt"] = heTw * mult
                        }
                    }
                };
            }

            // ── AISC Channel (C / MC) ──
            var chMatch = Regex.Match(lookupName, @"^(M?C)(?![BC])(\d+(?:\.\d+)?)[xX](\d+(?:\.\d+)?)", RegexOptions.IgnoreCase);
            if (chMatch.Success)
            {
                // Builds keys such as "mc6x18" or "c10x15.3", lowercase and with the prefix kept.
                string lookup = (chMatch.Groups[1].Value + chMatch.Groups[2].Value + "x" + chMatch.Groups[3].Value).ToLowerInvariant();
                if (ChannelDims.TryGetValue(lookup, out var dims))
                {
                    return new SkyCivTemplateSection
                    {
                        MaterialId = materialId, Name = originalName,
                        Info = new SkyCivTemplateSectionInfo
                        {
                            Shape = "channel",
                            Dimensions = new Dictionary<string, double>
                            {
                                ["h"] = dims.Item1, ["TFw"] = dims.Item2, ["TFt"] = dims.Item3,
                                ["BFw"] = dims.Item2, ["BFt"] = dims.Item3, ["Wt"] = dims.Item4
                            }
                        }
                    };
                }
                // After this warning the name still passes through the remaining parsers before
                // reaching the geometry fallback.
                DalmeZa.DortaRex.Instance.Warn($"[TryBuildTemplateSection] Channel '{lookupName}' not in AISC dimension table; falling back to custom-section property estimation");
            }

            // ── L (Angle) ──
            var lMatch = Regex.Match(lookupName, @"^L\s*(\d+(?:\.\d+)?)\s*[xX]\s*(\d+(?:\.\d+)?)\s*[xX]\s*(\d+/\d+|\d+(?:\.\d+)?)", RegexOptions.IgnoreCase);
            // Angle legs are always read as inches and converted with 25.4. Example: L4x3x1/4
            // gives h = 101.6, BFw = 76.2 and a thickness of 6.35 mm.
            if (lMatch.Success && double.TryParse(lMatch.Groups[1].Value, out double angleLeg1Inch) && double.TryParse(lMatch.Groups[2].Value, out double angleLeg2Inch))
            {
                string tStr = lMatch.Groups[3].Value;
                double angleThickInch = 0;
                if (tStr.Contains("/"))
                {
                    var parts = tStr.Split('/');
                    if (parts.Length == 2 && double.TryParse(parts[0], out double num) && double.TryParse(parts[1], out double den) && den != 0)
                        angleThickInch = num / den;
                }
                else
                {
                    double.TryParse(tStr, out angleThickInch);
                }

                // If any value fails to parse or is zero, no angle is built and the name continues
                // down the chain.
                if (angleLeg1Inch > 0 && angleLeg2Inch > 0 && angleThickInch > 0)
                {
                    double leg1Mm  = angleLeg1Inch * 25.4;
                    double leg2Mm  = angleLeg2Inch * 25.4;
                    double thickMm = angleThickInch * 25.4;
                    return new SkyCivTemplateSection
                    {
                        MaterialId = materialId, Name = originalName,
                        Info = new SkyCivTemplateSectionInfo
                        {
                            Shape = "angle",
                            Dimensions = new Dictionary<string, double>
                            {
                                ["h"] = leg1Mm,
                                ["BFw"] = leg2Mm,
                                ["BFt"] = thickMm,
                                ["LFt"] = thickMm
                            }
                        }
                    };
                }
            }

            // ── HSS / Tube ──
            var hssMatch = Regex.Match(lookupName, @"^HSS\s*(\d+(?:\.\d+)?)\s*[xX]\s*(\d+(?:\.\d+)?)\s*[xX]\s*(\d+/\d+|\d*\.?\d+)", RegexOptions.IgnoreCase);
            if (hssMatch.Success)
            {
                double hssH = 0, hssB = 0, hssT = 0;
                double.TryParse(hssMatch.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out hssH);
                double.TryParse(hssMatch.Groups[2].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out hssB);
                string tStr = hssMatch.Groups[3].Value;
                if (tStr.Contains("/"))
                {
                    var parts = tStr.Split('/');
                    if (parts.Length == 2 && double.TryParse(parts[0], out double num) && double.TryParse(parts[1], out double den) && den != 0)
                        hssT = num / den;
                }
                else
                {
                    double.TryParse(tStr, NumberStyles.Float, CultureInfo.InvariantCulture, out hssT);
                }

                // A fractional wall thickness means inches; otherwise the designation
                // and the element's own geometry decide the unit.
                bool isHssInches = tStr.Contains("/") || (Math.Max(hssH, hssB) <= 24 && hssT <= 1);
                double hssUnitF = isHssInches ? 25.4 : 1.0;
                if (!tStr.Contains("/"))
                {
                    // For decimal thicknesses, the initial factor is handed to
                    // DesignationUnits.ToMm together with the designation size and the larger of
                    // the element's width and height, and the returned value is used as the
                    // multiplier.
                    hssUnitF = DesignationUnits.ToMm(Math.Max(hssH, hssB),
                        Math.Max(s.Width.GetValueOrDefault(), s.Height.GetValueOrDefault()), hssUnitF);
                }
                if (hssH > 0 && hssB > 0 && hssT > 0)
                {
                    return MakeTemplate(materialId, "hollow rectangle", originalName,
                        ("h", hssH * hssUnitF), ("b", hssB * hssUnitF), ("t", hssT * hssUnitF));
                }
            }

            // ── CHS / PIPE ──
            var chsMatch = Regex.Match(lookupName, @"^(?:CHS|PIPE)\s*(\d+(?:\.\d+)?)\s*[xX]\s*(\d+(?:\.\d+)?)", RegexOptions.IgnoreCase);
            if (chsMatch.Success && double.TryParse(chsMatch.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double chsDia) && double.TryParse(chsMatch.Groups[2].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double chsWt))
            {
                if (chsDia > 0 && chsWt > 0)
                {
                    // Diameters above 25 start as millimetres and smaller ones as inches.
                    // PIPE6x0.28 starts with 25.4, which would give D = 152.4 and t = 7.112 unless
                    // ToMm changes the factor.
                    double chsUnitF = chsDia > 25 ? 1.0 : 25.4; // AISC PIPE names use inches
                    // The element's diameter, or failing that its larger width or height, is
                    // compared against the designation to settle the factor.
                    chsUnitF = DesignationUnits.ToMm(chsDia,
                        Math.Max(s.Diameter.GetValueOrDefault(), Math.Max(s.Width.GetValueOrDefault(), s.Height.GetValueOrDefault())),
                        chsUnitF);
                    // The same factor scales both diameter and wall thickness, so the two always
                    // share one unit.
                    double absDia = chsDia * chsUnitF;
                    double absWt  = chsWt  * chsUnitF;
                    return MakeTemplate(materialId, "hollow circle", originalName,
                        ("D", absDia), ("t", absWt));
                }
            }

            // ── AISC Plate (B/C with width & height) ──
            var plateMatch = Regex.Match(lookupName, @"^C[BC]\s*(\d+(?:\.\d+)?)\s*[xX]\s*(\d+(?:\.\d+)?)", RegexOptions.IgnoreCase);
            if (plateMatch.Success && double.TryParse(plateMatch.Groups[1].Value, out double plW) && double.TryParse(plateMatch.Groups[2].Value, out double plH))
            {
                // The designation is only used when the element lacks a positive width or height;
                // otherwise the element's own geometry is preferred through the fallback. A null
                // width compares as false, which counts as lacking.
                if (!(s?.Width > 0 && s?.Height > 0))
                {
                    // The first number is the width b and the second the height h. Both are read
                    // as inches only when each is below 100.
                    double plUnitF = plW < 100 && plH < 100 ? 25.4 : 1.0;
                    return MakeTemplate(materialId, "rectangle", originalName, ("h", plH * plUnitF), ("b", plW * plUnitF));
                }
            }

            // ── Fall through to rich Revit parameter mapping ──
            return BuildFromRevitGeometry(s, originalName, materialId);
        }

        // ── Template parameter names per shape ──
        //   ibeam                 → h, TFw, TFt, BFw, BFt, Wt
        //   tbeam                 → h, TFw, TFt, Wt
        //   hollow rectangle      → h, b, t
        //   hollow circle         → D, t
        //   angle                 → h, BFw, BFt, LFt
        //   channel               → h, TFw, TFt, BFw, BFt, Wt
        //   rectangle             → h, b
        //   circle                → D
        private static SkyCivTemplateSection MakeTemplate(int materialId, string shape, string name,
            params (string key, double value)[] dims) => new()
        {
            MaterialId = materialId, Name = name,
            Info = new SkyCivTemplateSectionInfo
            {
                Shape = shape,
                Dimensions = dims.ToDictionary(d => d.key, d => d.value)
            }
        };

        /// <summary>
        /// Maps generic Revit Section parameters onto a SkyCiv template. Used as the last
        /// fallback when the section name does not match any of the parametric shape parsers.
        ///
        /// Mapping rules:
        /// <list type="bullet">
        ///   <item><c>D &gt; 0</c> with wall thickness below D/2 → hollow circle (D, t)</item>
        ///   <item><c>D &gt; 0</c> larger than width and height → circle (D)</item>
        ///   <item>tube-like type or name with wall thickness → hollow rectangle (h, b, t)</item>
        ///   <item>angle type or name with width → angle (h, BFw, BFt, LFt)</item>
        ///   <item>width and thickness → ibeam / channel (h, TFw, TFt, BFw, BFt, Wt)</item>
        ///   <item>width only → rectangle (h, b); depth only → rectangle (h, h)</item>
        /// </list>
        /// </summary>
        private static SkyCivTemplateSection? BuildFromRevitGeometry(Section? s, string name, int materialId)
        {
            // Values are read as-is, with missing ones treated as 0, and are logged as
            // millimetres. The checks run in order and the first match wins.
            if (s == null) return null;

            double h  = s.Height.GetValueOrDefault();
            double w  = s.Width.GetValueOrDefault();
            double D  = s.Diameter.GetValueOrDefault();
            double t  = s.Thickness.GetValueOrDefault();
            double tf = s.FlangeThickness.GetValueOrDefault();
            string stype = s.SectionType ?? string.Empty;
            string upperName = name.ToUpperInvariant();
            string logPrefix = $"[BuildFromRevitGeometry] '{name}'";

            // Hollow circle — tubes with wall thickness (PIPE/CHS/HSS round)
            if (D > 0 && t > 0 && t < D / 2)
            {
                DalmeZa.DortaRex.Instance.Info($"{logPrefix} → hollow circle D={D:F1} t={t:F1}mm");
                return MakeTemplate(materialId, "hollow circle", name, ("D", D), ("t", t));
            }

            // Solid circle — round bars
            if (D > 0 && D > Math.Max(w, h))
            {
                DalmeZa.DortaRex.Instance.Info($"{logPrefix} → circle D={D:F1}mm");
                return MakeTemplate(materialId, "circle", name, ("D", D));
            }

            // All remaining shapes need a depth, so a section with no positive height and no
            // qualifying diameter yields null.
            if (h <= 0) return null;

            // Tube / hollow rectangular section
            bool isTube = stype.Equals("tube", StringComparison.OrdinalIgnoreCase) ||
                          upperName.Contains("HSS") ||
                          upperName.Contains("RHS") ||
                          upperName.Contains("SHS") ||
                          (upperName.Contains("HOLLOW") && t > 0);
            // A tube needs a wall thickness. A missing width makes it square (b = h).
            if (isTube && t > 0)
            {
                DalmeZa.DortaRex.Instance.Info($"{logPrefix} → hollow rectangle {h:F0}×{(w > 0 ? w : h):F0} t={t:F1}mm");
                return MakeTemplate(materialId, "hollow rectangle", name,
                    ("h", h), ("b", w > 0 ? w : h), ("t", t));
            }

            // Angle — equal or unequal legs
            bool isAngle = stype.Equals("angle", StringComparison.OrdinalIgnoreCase) || upperName.Contains("ANGLE");
            if (isAngle && w > 0)
            {
                // Without a thickness, the leg thickness is one eighth of the shorter leg: h = 100
                // and w = 75 give 9.375.
                double legT = t > 0 ? t : Math.Min(h, w) * 0.125;
                DalmeZa.DortaRex.Instance.Info($"{logPrefix} → angle {h:F0}×{w:F0} t={legT:F1}mm");
                return MakeTemplate(materialId, "angle", name,
                    ("h", h), ("BFw", w), ("BFt", legT), ("LFt", legT));
            }

            // I-beam / channel
            if (w > 0 && t > 0)
            {
                // Without a flange thickness, 1.6 times the web thickness is used: t = 8 gives
                // 12.8.
                double flangeT = tf > 0 ? tf : t * 1.6;
                string flangeShape = (stype.Equals("channel", StringComparison.OrdinalIgnoreCase) ||
                                      upperName.Contains("CHANNEL"))
                    ? "channel"
                    : "ibeam";
                DalmeZa.DortaRex.Instance.Info($"{logPrefix} → {flangeShape} {h:F0}×{w:F0} tw={t:F1} tf={flangeT:F1}mm");
                return MakeTemplate(materialId, flangeShape, name,
                    ("h", h), ("TFw", w), ("TFt", flangeT),
                    ("BFw", w), ("BFt", flangeT), ("Wt", t));
            }

            // Rectangular / plate fallback
            if (w > 0)
            {
                DalmeZa.DortaRex.Instance.Info($"{logPrefix} → rectangle {h:F0}×{w:F0}mm");
                return MakeTemplate(materialId, "rectangle", name, ("h", h), ("b", w));
            }

            // Last resort: square of depth × depth
            DalmeZa.DortaRex.Instance.Info($"{logPrefix} → rectangle (depth-only) {h:F0}×{h:F0}mm");
            // With depth only, a square of side h is used.
            return MakeTemplate(materialId, "rectangle", name, ("h", h), ("b", h));
        }

        /// <summary>
        /// Rough section property estimates for SJI joists, scaled from the
        /// series weight and the section depth.
        /// </summary>
        private static (double area, double iy, double iz, double j) EstimateJoistProperties(int depthInches, string series)
        {
            // The match is exact and case-sensitive, so any series other than "LH" or "DLH",
            // including lowercase, gets weight 1.0.
            double wtPerFt = series switch
            {
                "LH" => 2.5,
                "DLH" => 5.0,
                _ => 1.0
            };

            double sw = wtPerFt;
            // Depth is divided by 16 before cubing. Example: depth 32 with series "K" gives hIn =
            // 2, i = 8e-5, s = 0.002, z = 4e-6 and sxy = 4e-7.
            double hIn = depthInches / 16.0;
            double i = sw * Math.Pow(hIn, 3) * 1e-5;
            double s = sw * hIn * 1e-3;
            double z = i / 20.0;
            double sxy = z / 10.0;

            // Returned by position: s fills area, i fills iy, z fills iz and sxy fills j.
            return (s, i, z, sxy);
        }
    }
}
