using System;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;
using BrasaVan.StructuralAnalysis.Core.Models;

namespace BrasaVan.StructuralAnalysis.Core.Layout
{
    /// <summary>
    /// The only chat tool the model may call for layout. It deliberately carries
    /// no coordinates: the slab system, the layout mode and the column spacing are
    /// exposed so the model can pass through what the user asked, but the engine
    /// supplies the geometry.
    /// </summary>
    public static class LayoutToolDefinition
    {
        /// <summary>
        /// This must match the "name" inside Json, because Build does not copy it across.
        /// </summary>
        public const string Name = "generate_structural_layout";

        /// <summary>The schema as the model sees it; the column section is filled in by <see cref="Build"/>.</summary>
        private const string Json = @"{
        ""name"": ""generate_structural_layout"",
        ""description"": ""Lays out the structure of the current model in one step: columns, beams, slabs and footings, checked against every layout rule. The engine does the geometry, so send no coordinates. The answer is a short summary (counts per level, errors, rule-of-thumb labels) and the proposal appears for the user to accept or discard. Present the column section ({section}), the column spacing range, the beam depth rule (span/10 to span/14), the foundation pad size and any assumed foundation level as rules of thumb, not from a standard. The sizes are preliminary and carry no loads: they must be checked by the structural analysis."",
        ""input_schema"": {
            ""type"": ""object"",
            ""required"": [],
            ""properties"": {
                ""slab_system"": { ""type"": ""string"" },
                ""layout_mode"": { ""type"": ""string"", ""enum"": [""frame"", ""wall_bearing""], ""description"": ""How the building is carried. frame (default): columns and beams. wall_bearing: the load-bearing walls carry the floors, so there is no column grid; beams only over openings in bearing walls and under bearing walls with no wall below, and a column only where such a beam has nothing to rest on. Use the system the recommendation (recommend_structural_system) put first: wall_bearing for a wall-bearing building, otherwise frame. Say which mode you used."" },
                ""min_column_spacing_m"": { ""type"": ""number"", ""description"": ""The MINIMUM clear spacing between two columns on a level, in metres, exactly as the user gave it. Omit to use the default, a rule of thumb, not from a standard."" },
                ""max_column_spacing_m"": { ""type"": ""number"", ""description"": ""The MAXIMUM clear spacing between two columns joined by one beam, in metres, exactly as the user gave it. Omit to use the default, a rule of thumb, not from a standard."" }
            }
        }
    }";

        /// <summary>
        /// The constant is parsed on every call, so each caller gets its own object to change.
        /// </summary>
        public static JObject Build()
        {
            var schema = JObject.Parse(Json);
            // Invariant culture keeps the decimal point, giving "0.25 x 0.6 m". If the schema
            // loses its description, the indexer yields null and ToString throws. Text without the
            // placeholder passes through unchanged.
            schema["description"] = (schema["description"]).ToString()
                .Replace("{section}", string.Format(CultureInfo.InvariantCulture, "{0:0.##} x {1:0.##} m",
                    0.25, 0.6));

            // The enum and the thickness list below both come from this one dictionary, so the
            // allowed values and their equations stay in step and in its order.
            var systems = SlabSystemRule.Defaults();
            // The cast throws if the schema no longer holds slab_system as an object.
            var systemSchema = (JObject)schema["input_schema"]["properties"]["slab_system"];
            systemSchema["enum"] = new JArray(systems.Keys.Cast<object>().ToArray());
            // The keys this text maps the user's words to must stay among the keys of Defaults.
            // Otherwise the model is steered to a value the enum rejects.
            systemSchema["description"] = "The structural slab system the user asked for (\"flat slab\" -> flat_slab, \"hollow block\" or \"ribbed\" -> hollow_block, \"waffle\" -> waffle_slab, \"hollowcore\" or \"precast plank\" -> hollowcore_plank, which needs layout_mode wall_bearing). Default when the user names none: solid_slab. It decides every slab thickness: "
                + string.Join("; ", systems.Select(s => s.Key + " = " + s.Value.Name + ": " + s.Value.ThicknessEquation));

            return ElementSelection.WithProperty(schema, previewRounds: false);
        }

        /// <summary>Absent means frame; the words are the user's, so anything else names the accepted ones.</summary>
        public static LayoutMode ParseMode(string? value) => (value ?? "frame").Trim().ToLowerInvariant() switch
        {
            "" or "frame" => LayoutMode.Frame,
            "wall_bearing" => LayoutMode.WallBearing,
            _ => throw new ArgumentException($"layout_mode must be \"frame\" or \"wall_bearing\", not \"{value}\".")
        };

        /// <summary>
        /// How many times the model may call generate_structural_layout in one
        /// design turn.
        /// </summary>
        public const int MaxToolRounds = 10;
    }
}
