/*
 * Builds the input schema for the preview_structural_members tool from a fixed JSON template.
 * Build parses the template into a new JObject and passes it through three decorators, innermost
 * first: SlabSystems.WithSlabSystemProperty, then ColumnSpacingConfig.WithSpacingProperties, then
 * ElementSelection.WithProperty with true. Each decorator takes the object returned by the one
 * before it, so their order decides the order in which the extra properties are attached. The
 * slab-system step reads the configured settings every time it runs, so each Build reflects the
 * configuration at that moment rather than at startup.
 */
namespace BrasaVan.Revit.AIHandlers.StructuralLayout
{
    using BrasaVan.StructuralAnalysis.Core.Layout;
    using Newtonsoft.Json.Linq;

    // The preview tool's schema.
    internal static class PreviewToolDefinition
    {
        /// <summary>
        /// This is a verbatim string, so every JSON quote is written doubled. The template is
        /// parsed by JObject.Parse in Build, outside any try, so a syntax error here makes every
        /// Build call throw. The slab-system step, by contrast, swallows its own failures. The
        /// "required" array is empty, so every property is optional, and the caller decides which
        /// mode applies (dry_run, commit_dry_run, edits or append) from the flags it sends. The
        /// descriptions are the only guidance the tool's caller gets. They fix the conventions the
        /// handler expects: metres, X east, Y north, Z up, and positional row layouts for columns,
        /// beams and edits. Any change to a row layout or property name here has to match the code
        /// that reads the input. The slab_system property is not written here because
        /// WithSlabSystemProperty inserts it into input_schema.properties. It only does so when
        /// that path is a JObject, so this nesting must stay as it is.
        /// </summary>
        private const string Json = @"{
            ""name"": ""preview_structural_members"",
            ""description"": ""Checks a structural layout against every rule and shows it as a 3D preview. Metres, X east, Y north, Z up. The engine places columns (auto_columns), beams, slabs, openings and foundations; send only what it cannot infer. Large layouts: first batch append=false, later batches append=true; validation always sees the whole layout. The default column section (0.25 x 0.60 m), the column spacing range (3 to 7 m), the beam depth rule (span/10 to span/14) and the foundation pad size are rules of thumb, not from a standard: say so when you present them."",
            ""input_schema"": {
                ""type"": ""object"",
                ""required"": [],
                ""properties"": {
                    ""auto_columns"": { ""type"": ""boolean"", ""description"": ""The engine places the first-level columns (corners, stair corners, wall junctions at the spacing; existing model columns kept). Use with slab_levels and no columns rows. They come back as C1, C2 ... in 'auto_columns'."" },
                    ""slab_levels"": { ""type"": ""array"", ""description"": ""One slab per level by elevation, e.g. [3.2, 6.4]; each takes its floor's boundary and openings."", ""items"": { ""type"": ""number"" } },
                    ""dry_run"": { ""type"": ""boolean"", ""description"": ""Run everything and report, draw nothing."" },
                    ""draw_if_clean"": { ""type"": ""boolean"", ""description"": ""With dry_run: draw in the same call when there are no errors."" },
                    ""commit_dry_run"": { ""type"": ""boolean"", ""description"": ""Draw the last dry run as it was checked (pass its layout_signature); send no members."" },
                    ""edits"": { ""type"": ""object"", ""description"": ""Changes to the last call's input, never the whole input again: remove [tags], move [[tag,x,y] | [tag,x,y,base_z,top_z] column; [tag,x1,y1,x2,y2(,z)] beam; [tag,elevation_z] slab], resize [[tag,width_m,depth_m]], restore [tags]. Works on engine-placed members too. New rows in columns/beams/slab_levels are added."", ""properties"": { ""remove"": { ""type"": ""array"", ""items"": { ""type"": ""string"" } }, ""move"": { ""type"": ""array"", ""items"": { ""type"": ""array"" } }, ""resize"": { ""type"": ""array"", ""items"": { ""type"": ""array"" } }, ""restore"": { ""type"": ""array"", ""items"": { ""type"": ""string"" } } } },
                    ""append"": { ""type"": ""boolean"", ""description"": ""false (default): replace the preview. true: add this batch to it."" },
                    ""foundations"": { ""type"": ""boolean"", ""description"": ""Engine-made isolated foundations under the lowest-level columns. Default true for the first batch, false for later ones; never send foundations yourself."" },
                    ""columns"": { ""type"": ""array"", ""description"": ""Only where the user fixed positions: [[x, y, base_z, top_z, width_m, depth_m, reason, rotation_deg], ...]. Reason code: corner, junction, crossing, span_break, stair_corner, wall_end, transfer."", ""items"": { ""type"": ""array"" } },
                    ""beams"": { ""type"": ""array"", ""description"": ""Only beams the engine cannot infer: [[x1, y1, x2, y2, z_top, reason, width_m, depth_m], ...]. Reason code: wall, opening, secondary, edge, transfer, landing, stair."", ""items"": { ""type"": ""array"" } },
                    ""members"": {
                        ""type"": ""array"",
                        ""description"": ""Full member objects, only when the compact rows cannot say it. New members of this batch only."",
                        ""items"": {
                            ""type"": ""object"",
                            ""properties"": {
                                ""type"": { ""type"": ""string"", ""enum"": [""beam"", ""column"", ""slab""] },
                                ""start"": { ""type"": ""object"", ""properties"": { ""x"": {""type"":""number""}, ""y"": {""type"":""number""}, ""z"": {""type"":""number""} }, ""description"": ""Beam start or column base."" },
                                ""end"": { ""type"": ""object"", ""properties"": { ""x"": {""type"":""number""}, ""y"": {""type"":""number""}, ""z"": {""type"":""number""} }, ""description"": ""Beam end or column top."" },
                                ""width_m"": { ""type"": ""number"", ""description"": ""Beam width, or column X-extent."" },
                                ""depth_m"": { ""type"": ""number"", ""description"": ""Beam depth, or column Y-extent. Put a column's long side along its wall."" },
                                ""size_m"": { ""type"": ""number"", ""description"": ""Square column shorthand."" },
                                ""outline"": { ""type"": ""array"", ""items"": { ""type"": ""object"", ""properties"": { ""x"": {""type"":""number""}, ""y"": {""type"":""number""} } }, ""description"": ""Slab boundary. Omit where the level has a floor: the engine takes the floor's boundary and openings."" },
                                ""holes"": { ""type"": ""array"", ""items"": { ""type"": ""array"", ""items"": { ""type"": ""object"", ""properties"": { ""x"": {""type"":""number""}, ""y"": {""type"":""number""} } } }, ""description"": ""Openings through the slab (stairs, shafts, voids), one loop each."" },
                                ""elevation_z"": { ""type"": ""number"", ""description"": ""Slab top elevation."" },
                                ""thickness_m"": { ""type"": ""number"", ""description"": ""Set by the slab system's rule on the final layout whatever is sent."" },
                                ""material"": { ""type"": ""string"", ""enum"": [""concrete"", ""steel""] },
                                ""tag"": { ""type"": ""string"", ""description"": ""Optional label."" },
                                ""reason"": { ""type"": ""string"", ""description"": ""Required for every column, beam and slab: what load it carries and where that goes, in one line. No purpose, no member."" }
                            }
                        }
                    }
                }
            }
        }";

        /// <summary>
        /// The chain runs innermost first. JObject.Parse produces a fresh object on every call, so
        /// a caller that mutates the result does not affect later builds. WithSlabSystemProperty
        /// then adds slab_system, whose enum is the lower-cased, de-duplicated key list with the
        /// configured default first. Its description names keys[0] as the default and joins each
        /// key's thickness equation with "; ". After that, WithSpacingProperties and
        /// ElementSelection.WithProperty(…, true) run on the same object. If the slab-system step
        /// fails inside its try, the schema still comes back, just without slab_system, and the
        /// later steps continue.
        /// </summary>
        internal static JObject Build()
            => ElementSelection.WithProperty(ColumnSpacingConfig.WithSpacingProperties(SlabSystems.WithSlabSystemProperty(JObject.Parse(Json))), true);
    }
}
