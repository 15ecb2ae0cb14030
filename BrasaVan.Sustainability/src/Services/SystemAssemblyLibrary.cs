using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using BrasaVan.Sustainability.Contracts.Domain;
using BrasaVan.Sustainability.Integrations;

namespace BrasaVan.Sustainability.Services
{
    /// <summary>F13 (Leistungsverzeichnis) — the bundled assembly templates. Each component names the
    /// real EPD the estimate stands on, so the estimate is transparent and replaceable: a component
    /// whose record is absent is skipped and the estimate is marked incomplete, never invented.</summary>
    public static class SystemAssemblyLibrary
    {
        private const string Resource = "BrasaVan.Sustainability.Resources.assemblies.system_assemblies.json";
        /// <summary>
        /// Loaded once, on first access to Templates.
        /// </summary>
        private static readonly Lazy<List<AssemblyTemplate>> _templates = new Lazy<List<AssemblyTemplate>>(Load);

        public static IReadOnlyList<AssemblyTemplate> Templates => _templates.Value;

        /// <summary>
        /// Case-insensitive. With duplicate ids the first template wins, and an unknown id returns
        /// null.
        /// </summary>
        public static AssemblyTemplate Find(string id) =>
            Templates.FirstOrDefault(t => string.Equals(t.Id, id, StringComparison.OrdinalIgnoreCase));

        /// <summary>Resolves <paramref name="id"/> into its component breakdown.
        /// Returns "Unknown assembly." when no template has that id; otherwise the resolver's
        /// own result.</summary>
        public static string Resolve(string id, IDictionary<string, double> inputs, double multiplierSetting,
                                     out ResolvedAssembly result)
        {
            // Left null when no template has that id.
            result = null;
            var template = Find(id);
            if (template == null) return "Unknown assembly.";
            return AssemblyTemplateResolver.Resolve(template, inputs, multiplierSetting, LookUp, out result);
        }

        /// <summary>The stored lookup: a manufacturer EPD's declared value, read from the adapter
        /// catalogue bundled with the release. Rows the adapter cannot deliver are skipped,
        /// never invented.</summary>
        public static ResolvedEpdRecord LookUp(string sourceName, string recordIdentifier)
        {
            var client = ManufacturerEpdClient.ForSource(sourceName, null);
            // An unknown source name gives null, and the component is skipped.
            if (client == null) return null;

            // Blocks until the search completes and fetches up to 100000 rows, so the identifier
            // can be matched across the whole catalogue. Matching is case-insensitive.
            var hits = client.SearchMaterialAsync(null, null, 100000).GetAwaiter().GetResult();
            var match = hits.FirstOrDefault(x => string.Equals(x.RecordIdentifier, recordIdentifier,
                StringComparison.OrdinalIgnoreCase));
            if (match == null) return null;

            // The region is the source's declared origin region.
            var source = ManufacturerEpdClient.EmbeddedSourceInfos()
                .FirstOrDefault(i => string.Equals(i.SourceName, sourceName, StringComparison.OrdinalIgnoreCase));
            return new ResolvedEpdRecord { RecordName = match.Name, DatabaseSource = match.Source,
                RegionCode = source?.OriginRegion,
                EmbodiedCarbon = match.EmbodiedCarbon, CarbonUnit = match.CarbonUnit,
                EpdStage = match.EpdStage, Density = match.Density, CostEurM3 = match.Cost };
        }

        private static List<AssemblyTemplate> Load()
        {
            var asm = Assembly.GetExecutingAssembly();
            using (var stream = asm.GetManifestResourceStream(Resource))
            {
                // A missing resource gives an empty list instead of throwing. Find then returns
                // null and Resolve answers "Unknown assembly." for every id.
                if (stream == null) return new List<AssemblyTemplate>();
                using (var reader = new StreamReader(stream))
                {
                    var file = JsonConvert.DeserializeObject<FileModel>(reader.ReadToEnd());
                    return file?.Templates ?? new List<AssemblyTemplate>();
                }
            }
        }

        private sealed class FileModel
        {
            public List<AssemblyTemplate> Templates { get; set; } = new List<AssemblyTemplate>();
        }
    }
}
