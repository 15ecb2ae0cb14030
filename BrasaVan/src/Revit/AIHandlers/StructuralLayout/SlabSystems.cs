namespace BrasaVan.Revit.AIHandlers.StructuralLayout
{
    using System.Collections.Generic;
    using System.Linq;
    using Newtonsoft.Json.Linq;
    using BrasaVan.StructuralAnalysis.Core.Layout;
    using BrasaVan.StructuralAnalysis.Core.Models;

    /// <summary>
    /// The slab-system surface of the structural tools: the <c>slab_system</c> tool property and
    /// the answer to <c>list_slab_systems</c>. The keys are the configured default, then the
    /// configured <c>slab_systems</c>, then the built-ins of <see cref="SlabSystemRule"/>,
    /// lower-cased and de-duplicated in that order. The thickness equations are listed next to
    /// the keys.
    /// </summary>
    internal static class SlabSystems
    {
        /// <summary>The resolved rule and its key.</summary>
        internal static (string Key, SlabSystemRule Rule) Resolve(string requested)
            => SlabSystemRule.Resolve(requested, Settings());

        /// <summary>The key vocabulary: default first, then configured systems, then built-ins, lower-cased, de-duplicated.</summary>
        internal static List<string> Keys()
        {
            StructuralLayoutSettings settings = Settings();
            List<string> raw = new List<string>();
            raw.Add(settings?.DefaultSlabSystem ?? "solid_slab");
            if (settings?.SlabSystems != null) raw.AddRange(settings.SlabSystems.Keys);
            raw.AddRange(SlabSystemRule.Defaults().Keys);
            List<string> keys = new List<string>();
            foreach (string raw_key in raw)
            {
                if (string.IsNullOrWhiteSpace(raw_key)) continue;
                // Trimming and lower-casing before the duplicate check makes " Flat_Slab" and
                // "flat_slab" count as one key. The first occurrence wins, so the default and
                // configured order is kept.
                string k = raw_key.Trim().ToLowerInvariant();
                if (!keys.Contains(k)) keys.Add(k);
            }

            return keys;
        }

        private static StructuralLayoutSettings Settings() => StructuralLayoutOptions.Configured();

        /// <summary>Adds <c>slab_system</c> to a schema, with the equations spelled out in the description.</summary>
        internal static JObject WithSlabSystemProperty(JObject def)
        {
            // Any failure, from settings, keys or rule resolution, leaves the schema without
            // slab_system instead of breaking tool registration.
            try
            {
                if (def?["input_schema"]?["properties"] is JObject properties)
                    properties["slab_system"] = SlabSystemProperty(Keys());
            }
            catch
            {
            }

            return def;
        }

        /// <summary>
        /// keys[0] assumes a non-empty list. The enum limits the model to exactly these keys.
        /// </summary>
        private static JObject SlabSystemProperty(List<string> keys) => new JObject
        {
            ["type"] = "string",
            ["enum"] = new JArray(keys.Cast<object>().ToArray()),
            ["description"] =
                "The STRUCTURAL SLAB SYSTEM the user asked for — read it from their request (\"flat slab\" -> flat_slab, \"hollow block\" / \"ribbed\" / \"hordi\" -> hollow_block, \"waffle\" -> waffle_slab …). The DEFAULT, when the user "
                + $"names none, is '{keys[0]}'. It decides every slab's thickness (set on the final layout): {ThicknessEquations(keys)}. "
                + "Send the SAME value to preview_structural_members and create_structural_members.",
        };

        /// <summary>
        /// Each key is resolved through the same path as a real request, so the listed equation is
        /// the one that will be applied. Equations appear in the same order as the enum.
        /// </summary>
        private static string ThicknessEquations(List<string> keys)
            => string.Join("; ", keys.Select(key => (key, rule: Resolve(key).Rule)).Select(p => $"{p.key} = {p.rule.Name}: {p.rule.ThicknessEquation}"));

        /// <summary>What <c>list_slab_systems</c> answers.</summary>
        internal static object Report(string requested, string key, SlabSystemRule rule)
            => new
            {
                requested = string.IsNullOrWhiteSpace(requested) ? "(none — the default)" : requested,
                key,
                title = rule.Name,
                thickness_equation = rule.ThicknessEquation,
                span_basis = rule.SpanBasis,
                available = Keys(),
            };
    }
}
