/*
 * Builds a record of tracked elements that hold more than one material, for a carbon run. Callers
 * fill MaterialBreakdownRow objects with their MaterialBreakdownMaterial lists and pass them in
 * with the engine's raw response JSON. IsTracked checks a category against a fixed set. Format and
 * FormatLogLines both keep only rows with more than one material. Both look up each row's priced
 * material through PricedMaterials, which indexes the response's elements by id, and Priced, which
 * matches a row to that index. Format returns indented JSON or null. FormatLogLines yields a
 * summary line followed by one line per mixed element.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BrasaVan.Core.Services
{
    /// <summary>One tracked element and every material Revit assigns to that instance.</summary>
    public sealed class MaterialBreakdownRow
    {
        /// <summary>
        /// Tried first when matching the response's element_id. RevitElementId, as decimal text, is
        /// the fallback key (see Priced).
        /// </summary>
        public string ElementId { get; set; } = string.Empty;
        public long RevitElementId { get; set; }
        public string Category { get; set; } = string.Empty;
        public string FamilyName { get; set; } = string.Empty;
        public string FamilyTypeName { get; set; } = string.Empty;
        /// <summary>
        /// Rounded to four decimals in the JSON record.
        /// </summary>
        public double InstanceVolumeM3 { get; set; }
        public string PrimaryMaterialName { get; set; } = string.Empty;
        public string PrimaryMaterialClass { get; set; } = string.Empty;
        /// <summary>
        /// Getter-only, so the list instance is fixed and callers add to it. A count above one is
        /// what marks the row as mixed in both Format and FormatLogLines.
        /// </summary>
        public List<MaterialBreakdownMaterial> Materials { get; } = new();
    }

    /// <summary>One material of an element instance, with its volume and area in that instance.</summary>
    public sealed class MaterialBreakdownMaterial
    {
        public string MaterialName { get; set; } = string.Empty;
        public string MaterialClass { get; set; } = string.Empty;
        public double VolumeM3 { get; set; }
        public double AreaM2 { get; set; }
    }

    /// <summary>
    /// The material breakdown record written beside a carbon run: for each tracked element that holds more
    /// than one material, the materials Revit assigns and the single material the engine priced it as
    /// (from the run's response). Elements with one material say nothing the response does not.
    /// </summary>
    public static class MaterialBreakdownReport
    {
        /// <summary>
        /// Ordinal ignore-case, so "walls" and "WALLS" match as well.
        /// </summary>
        private static readonly HashSet<string> Tracked = new(StringComparer.OrdinalIgnoreCase)
        {
            "Walls", "Floors", "Roofs", "Ceilings", "Structural Columns", "Structural Framing", "Structural Foundations", "Stairs"
        };

        /// <summary>
        /// Null or empty categories are never tracked.
        /// </summary>
        public static bool IsTracked(string category) => !string.IsNullOrEmpty(category) && Tracked.Contains(category);

        /// <summary>Null when no element holds more than one material.</summary>
        public static string? Format(IEnumerable<MaterialBreakdownRow> rows, string responseJson, string projectName, DateTime generated)
        {
            // Only this subset goes into "elements"; trackedElements still counts every row passed
            // in.
            var mixed = rows.Where(r => r.Materials.Count > 1).ToList();
            // Returning before PricedMaterials means the response is never parsed when there is
            // nothing to write.
            if (mixed.Count == 0) return null;
            var priced = PricedMaterials(responseJson);
            // The "s" format is the sortable yyyy-MM-ddTHH:mm:ss pattern with no time-zone offset.
            // pricedAs is null when the response has no entry for the row.
            var doc = new JObject
            {
                ["project"] = projectName,
                ["generated"] = generated.ToString("s"),
                ["trackedElements"] = rows.Count(),
                ["multiMaterialElements"] = mixed.Count,
                ["elements"] = new JArray(mixed.Select(r => new JObject
                {
                    ["elementId"] = r.ElementId,
                    ["revitElementId"] = r.RevitElementId,
                    ["category"] = r.Category,
                    ["family"] = r.FamilyName,
                    ["type"] = r.FamilyTypeName,
                    ["instanceVolumeM3"] = Math.Round(r.InstanceVolumeM3, 4),
                    ["primaryMaterial"] = r.PrimaryMaterialName,
                    ["primaryMaterialClass"] = r.PrimaryMaterialClass,
                    ["pricedAs"] = Priced(priced, r),
                    ["materials"] = new JArray(r.Materials.Select(m => new JObject
                    {
                        ["name"] = m.MaterialName,
                        ["class"] = m.MaterialClass,
                        ["volumeM3"] = Math.Round(m.VolumeM3, 4),
                        ["areaM2"] = Math.Round(m.AreaM2, 3),
                    })),
                })),
            };
            return doc.ToString(Formatting.Indented);
        }

        public static IEnumerable<string> FormatLogLines(IEnumerable<MaterialBreakdownRow> rows, string responseJson)
        {
            // Materialised once because the rows are walked twice, for the total and for the mixed
            // filter.
            var list = rows.ToList();
            var mixed = list.Where(r => r.Materials.Count > 1).ToList();
            var priced = PricedMaterials(responseJson);
            // The summary line is always yielded, even when no row is mixed, whereas Format
            // returns null in that case.
            yield return $"[MaterialBreakdown] {list.Count} tracked element(s), {mixed.Count} with more than one material";
            // With no priced entry, the line falls back to the row's own primary material, where
            // the JSON record writes null instead.
            foreach (var r in mixed)
                yield return $"[MaterialBreakdown] {r.Category} {r.RevitElementId} '{r.FamilyTypeName}': priced as '{Priced(priced, r) ?? r.PrimaryMaterialName}', holds "
                             + string.Join(", ", r.Materials.Select(m => $"{m.MaterialName} {m.VolumeM3:F3} m³"));
        }

        /// <summary>
        /// Looks up ElementId first, then RevitElementId as text, both under the map's
        /// case-insensitive comparer. For example, ElementId "" with RevitElementId 12345 tries ""
        /// and then "12345", and yields null if neither is present.
        /// </summary>
        private static string? Priced(Dictionary<string, string> priced, MaterialBreakdownRow r) =>
            priced.TryGetValue(r.ElementId, out var m) || priced.TryGetValue(r.RevitElementId.ToString(), out m) ? m : null;

        /// <summary>Element id → the material the engine priced, from the response's elements list.</summary>
        private static Dictionary<string, string> PricedMaterials(string responseJson)
        {
            // Ids compare case-insensitively, matching the lookups in Priced.
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Malformed JSON makes JToken.Parse throw before the loop starts, so the caught case
            // returns an empty map and every pricedAs becomes null.
            try
            {
                // An empty or whitespace response gives an empty map without attempting a parse.
                if (string.IsNullOrWhiteSpace(responseJson)) return map;
                var root = JToken.Parse(responseJson);
                // The engine answers in snake_case (SustainabilityEngineClient.AnalyzeAsync).
                if (root["elements"] is not JArray arr) return map;
                foreach (var e in arr)
                {
                    var id = (string?)e["element_id"];
                    // matched_record_name wins over material_name when both are present.
                    var name = (string?)(e["matched_record_name"] ?? e["material_name"]);
                    // Entries missing an id or a name are skipped. A repeated id keeps the last
                    // name seen.
                    if (!string.IsNullOrEmpty(id) && !string.IsNullOrEmpty(name)) map[id] = name;
                }
            }
            catch (JsonException) { }
            return map;
        }
    }
}
