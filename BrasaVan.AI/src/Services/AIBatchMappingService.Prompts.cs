using System;
using System.Collections.Generic;
using System.Linq;
using DalmeZa;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BrasaVan.Sustainability.Contracts.Domain;

namespace BrasaVan.AI.Services
{
    public partial class AIBatchMappingService
    {
        #region Prompt building and EPD keyword tables

        /// <summary>
        /// Carbon is rounded to 4 decimal places and density to whole units, so Claude only ever
        /// sees rounded numbers. For example, a density of 2400.4 is shown as 2400. The parser
        /// reads the record's own values whenever the name resolves.
        /// </summary>
        private static string BuildSingleStagePrompt(
            List<CarbonMaterialMapping> revitMaterials,
            List<MaterialData> epds,
            string databaseName)
        {
            var matInput = revitMaterials.Select(m => new
            {
                familyName = m.FamilyName,
                familyType = m.FamilyTypeName,
                materialClass = m.MaterialClass,
                category = m.Category,
                originalName = m.OriginalRevitMaterialName ?? m.MaterialDataName,
                nameHint = BuildElementNameHint(m.FamilyName, m.FamilyTypeName, m.OriginalRevitMaterialName ?? m.MaterialDataName)
            });

            var epdInput = epds.Select(m => new
            {
                name = m.Name,
                category = m.Category,
                embodiedCarbonKgCO2ePerM3 = Math.Round(m.EmbodiedCarbon, 4),
                unit = m.CarbonUnit ?? "kgCO2e/m3",
                density = Math.Round(m.Density, 0),
                confidence = m.Confidence
            });

            // The doubled braces are literal braces in this interpolated verbatim string.
            // databaseName is inserted unescaped.
            return $@"Match the following Revit materials to entries in the {databaseName} database.

REVIT MATERIALS TO MATCH:
{JsonConvert.SerializeObject(matInput, Formatting.Indented)}

AVAILABLE DATABASE MATERIALS:
{JsonConvert.SerializeObject(epdInput, Formatting.Indented)}

For each Revit material, return a JSON object with:
{{
  ""revitFamily"": ""string (from input familyName)"",
  ""revitType"": ""string (from input familyTypeName)"",
  ""matchedMaterialName"": ""string (verbatim from database)"",
  ""embodiedCarbonKgCo2eM3"": number (from database),
  ""density"": number (from database),
  ""confidence"": number (0.0-1.0),
  ""reasoning"": ""brief explanation""
}}

Return ONLY a JSON array.";
        }

        /// <summary>
        /// EPD keywords per material class; the keywords are matched against
        /// EPD category + name (case-insensitive).
        /// </summary>
        private static readonly Dictionary<string, string[]> _classEpdKeywords = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            ["Concrete"] = new[] { "concrete", "cement", "beton", "reinforced", "cast" },
            ["Steel"] = new[] { "steel", "stahl", "metal", "rebar", "reinforcement", "iron" },
            ["Timber"] = new[] { "timber", "wood", "holz", "glulam", "clt", "lvl", "lumber", "plywood" },
            ["Aluminium"] = new[] { "alumin" },
            ["Masonry"] = new[] { "brick", "block", "masonry", "clay", "ceramic" },
            ["Glass"] = new[] { "glass", "glazing" },
            ["Insulation"] = new[] { "insulation", "mineral wool", "rockwool", "glasswool", "xps", "eps", "foam" },
            ["Gypsum"] = new[] { "gypsum", "plaster", "drywall" }
        };

        /// <summary>
        /// Keywords keyed by a Revit Category rather than material class: they
        /// describe what the element physically is.
        ///
        /// Without this, a door (scanned as <c>MaterialClass = Glass</c>, because its
        /// panel is technically glazing) only gets glazing EPD keywords and
        /// matches a window-class EPD instead of a door one.
        /// </summary>
        private static readonly Dictionary<string, string[]> _categoryEpdKeywords = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            ["Doors"] = new[] { "door", "hurð" },
            // Bilingual on purpose: Icelandic family names such as
            // "Gluggi - ..." carry no English keyword.
            ["Windows"] = new[] { "window", "gluggi" }
        };

        /// <summary>
        /// FilterEpdsForMaterials compares these ignore-case against the chunk's Category values.
        /// </summary>
        private static readonly string[] _glazingExcludedCategories = new[] { "Doors" };

        /// <summary>
        /// True when an EPD entry is a window/glazing product (its name mentions
        /// glazing, glass unit or window, or its category mentions glazing),
        /// regardless of any class label it carries. Used to keep such
        /// entries out of a Doors-scoped batch (see _glazingExcludedCategories):
        /// a door's glass panel is never the dominant carbon contribution, so
        /// glazing entries are wrong candidates for it.
        /// </summary>
        private static bool IsGlazingOnlyEpd(MaterialData epd)
        {
            // A null entry or null fields read as empty, so a null entry is never treated as
            // glazing-only.
            var name = epd?.Name ?? "";
            var category = epd?.Category ?? "";
            // These are substring tests. "glaz" covers both glazing and glazed, and a name such as
            // "Window frame" also counts as glazing.
            var isGlazing =
                name.IndexOf("glaz", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("glass unit", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("window", StringComparison.OrdinalIgnoreCase) >= 0 ||
                category.IndexOf("glaz", StringComparison.OrdinalIgnoreCase) >= 0;
            // A door assembly's own EPD is often literally named "Doors" (and
            // does not mention glazing).
            var isDoor = name.IndexOf("door", StringComparison.OrdinalIgnoreCase) >= 0;
            // A name mentioning a door always wins. For example, "Glazed door" returns false and
            // stays in a Doors batch.
            return isGlazing && !isDoor;
        }

        #endregion
    }
}
