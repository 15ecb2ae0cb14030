using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace BrasaVan.AI.Core
{
    /// <summary>
    /// Trims the tool RESULTS that go back into the conversation context.
    ///
    /// Errors are kept in full. Warnings are grouped by code, long lists and
    /// schedules are cut to their first entries, and earlier results of a tool
    /// that was called again are reduced to their counts and error codes.
    /// </summary>
    public static class ToolResultCompactor
    {
        // What is left of a long section after trimming.
        private const int ListKeep = 12;
        /// <summary>
        /// Schedule rows keep 25 entries and other lists keep 12. A 40-row beam_schedule keeps its
        /// first 25 rows and records 15 as omitted.
        /// </summary>
        private const int ScheduleKeep = 25;
        private const int WarningExamples = 2;

        // An error the model has already seen, collapsed to its list of codes.
        private const int ErrorCodesKept = 60;

        // Tools whose results can be thousands of lines long.
        private static readonly HashSet<string> LayoutTools = new HashSet<string>(StringComparer.Ordinal)
        {
            "preview_structural_members",
            "create_structural_members"
        };

        // Tools whose results are large enough that an earlier one is replaced
        // once the same tool has been called again.
        private static readonly HashSet<string> HeavyTools = new HashSet<string>(StringComparer.Ordinal)
        {
            "inspect_structural_geometry",
            "recommend_structural_system",
            "read_structural_geometry",
            "preview_structural_members",
            "create_structural_members",
            "preview_structural_system",
            "create_structural_system"
        };

        /// <summary>
        /// Heavy results only — everything else is small and left untouched.
        /// </summary>
        public static bool IsHeavy(string tool)
        {
            // The comparison is ordinal, so only the exact lower-case tool names count as heavy.
            return HeavyTools.Contains(tool);
        }

        // Warnings that carry no action for the model; their groups are listed
        // after all the others.
        private static readonly HashSet<string> AdvisoryWarnings = new HashSet<string>(StringComparer.Ordinal)
        {
            "room_corner_unsupported"
        };

        // The top-level keys a fix round keeps; everything else, such as the
        // schedules and the engine's action logs, is left out.
        private static readonly HashSet<string> FixRoundKeys = new HashSet<string>(StringComparer.Ordinal)
        {
            "success", "error", "message", "dry_run", "dry_run_note",
            "layout_signature", "model_snapshot", "edits_applied", "held_out",
            "auto_columns", "changes_since_last_preview",
            "columns", "beams", "slabs", "foundations", "total_members_previewed", "cantilevers",
            "layout_strategy", "ready_to_create", "level_validation", "level_coverage", "validation"
        };

        /// <summary>
        /// The result as it goes into the context: errors are listed in full, warnings
        /// are grouped by code, and long lists and schedules are cut short.
        /// Results of other tools are unchanged.
        /// </summary>
        public static string ForModel(string tool, string json)
        {
            // Only the two layout tools are reshaped. Any other tool gets back the very string it
            // passed in.
            if (!LayoutTools.Contains(tool)) return json;

            JObject result;
            try
            {
                // If the text does not parse as a JSON object, it goes back unchanged rather than
                // failing the turn.
                result = JObject.Parse(json);
            }
            catch
            {
                // Not something this package writes; never break the turn over it.
                return json;
            }

            // A DRY RUN is not a report yet: it has placed nothing, so there are no
            // schedules and nothing for Revit to draw — only the state of the model
            // after one more edit. Halfway into fixing a layout the model no longer
            // needs the whole report put before it on every one of them, so that is
            // all it gets, with the aggregate warning counts.
            var fixRound = IsFixRound(tool, result);

            // Both must have the expected shape: validation an object, warnings an array.
            // Otherwise validation is left exactly as it came.
            var validation = result["validation"] as JObject;
            var warnings = validation?["warnings"] as JArray;
            if (warnings != null)
            {
                // In a fix round each group gets a count only. Otherwise each group also carries
                // up to two examples.
                validation["warnings_by_code"] = fixRound ? WarningCounts(warnings) : GroupWarnings(warnings);
                validation["warnings_note"] = fixRound
                    ? "Warnings are counted by code; errors are listed in full."
                    : "Warnings are grouped by code with a few examples each; errors are listed in full.";
                // The raw warnings array is dropped, but validation.errors is never touched, so
                // errors stay in full.
                validation.Remove("warnings");
            }

            if (fixRound)
            {
                // ToList takes a snapshot first, because removing properties while enumerating
                // Properties() would change the collection mid-loop. Warnings are regrouped above,
                // before this step, and validation is in FixRoundKeys, so the grouped counts
                // survive.
                foreach (var property in result.Properties().Where(p => !FixRoundKeys.Contains(p.Name)).ToList())
                    property.Remove();
                result["fix_round_note"] =
                    "A dry run during fixing: the schedules and the engine's action logs are left out of this result. " +
                    "The full report comes with the layout once it is drawn.";
            }

            // Validation is skipped so that its errors are never cut. String and number sections,
            // such as the notes, pass through Shorten unchanged.
            foreach (var section in result.Properties().Where(p => p.Name != "validation").ToList())
            {
                // *_schedule rows get a larger allowance than other lists.
                var keep = section.Name.EndsWith("_schedule", StringComparison.Ordinal)
                    ? ScheduleKeep
                    : ListKeep;
                Shorten(section, keep);
            }

            return result.ToString(Newtonsoft.Json.Formatting.None);
        }

        // Only a preview whose layout signature marks it as a dry run is a fix round.
        private static bool IsFixRound(string tool, JObject result)
        {
            // A missing layout_signature reads as an empty string, so it never counts as a fix
            // round.
            return tool == "preview_structural_members" &&
                   (result["layout_signature"]?.ToString() ?? "").StartsWith("dry-", StringComparison.Ordinal);
        }

        // Warnings counted by code, advisory ones last, without examples.
        private static JArray WarningCounts(JArray warnings)
        {
            // Advisory codes sort last and larger groups come first. Because LINQ ordering is
            // stable, groups with equal counts keep the order in which their codes first appear.
            return new JArray(
                warnings
                    .OfType<JObject>()
                    .GroupBy(w => Field(w, "Code"))
                    .OrderBy(g => AdvisoryWarnings.Contains(g.Key) ? 1 : 0)
                    .ThenByDescending(g => g.Count())
                    .Select(g => new JObject
                    {
                        ["code"] = g.Key,
                        ["count"] = g.Count()
                    }));
        }

        /// <summary>
        /// An earlier result of a tool that has since been called again: the answer the
        /// model acts on is always the latest one, so the earlier copies say that and
        /// keep only their plain values, the validation counts and the error codes.
        /// </summary>
        public static string Superseded(string tool, string json)
        {
            JObject result;
            try
            {
                result = JObject.Parse(json);
            }
            catch
            {
                // An earlier result that cannot be read is still replaced, but only by the bare
                // superseded note.
                return Note(tool);
            }

            var kept = new JObject
            {
                ["superseded"] = true,
                ["note"] = "An earlier " + tool + " result, replaced by a later call to the same tool in this conversation: use the latest result."
            };
            foreach (var key in new[]
            {
                "success", "message", "error", "model_snapshot", "dry_run", "ready_to_create",
                "wall_count", "floor_count", "column_count", "level_count", "room_count", "opening_count", "stair_count",
                "columns", "beams", "slabs", "foundations", "total_members_previewed", "columns_created", "beams_created", "slabs_created", "foundations_created"
            })
            {
                // Only scalar values are copied. If columns or beams hold an array or object, that
                // key is dropped entirely.
                if (result[key] is JValue v) kept[key] = v.DeepClone();
            }

            if (result["validation"] is JObject validation)
            {
                // The counts are what a turn is reported by, and they are plain
                // ints — not subject to the model's misreading of escaped text.
                kept["error_count"] = validation["error_count"]?.DeepClone();
                kept["warning_count"] = validation["warning_count"]?.DeepClone();

                if (validation["errors"] is JArray errors)
                {
                    // At most 60 errors are kept, each as its code followed by its member. An
                    // error with no member becomes just its code. Entries that are not objects are
                    // skipped.
                    kept["errors"] = new JArray(
                        errors.OfType<JObject>()
                            .Take(ErrorCodesKept)
                            .Select(e => new JValue((Field(e, "Code") + " " + Field(e, "Member")).Trim())));
                }
            }

            return kept.ToString(Newtonsoft.Json.Formatting.None);
        }

        /// <summary>
        /// The layout a preview result is for, read from its signature string,
        /// or null when the result cannot be read.
        /// </summary>
        public static string LayoutSignature(string json)
        {
            try
            {
                // This is null both when the text does not parse and when the key is absent.
                return JObject.Parse(json)["layout_signature"]?.ToString();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The number of errors in a preview result, or null when it cannot be read.
        /// </summary>
        public static int? ErrorCount(string json)
        {
            try
            {
                // A count that cannot be read as an int also ends in the catch and gives null.
                return JObject.Parse(json)["validation"]?["error_count"]?.Value<int>();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The result where the loop detector stops the turn: the same layout came back
        /// again. The result closes the door on more tool calls and says what is drawn.
        /// </summary>
        public static string LoopStopped(string json, int sameAsCall, string drawnJson = null, int? bestCall = null)
        {
            // WithDrawn runs first so that the stop flags land on whichever object it returns, the
            // drawn one or the latest.
            var result = WithDrawn(json, drawnJson, out var drawn);
            result["loop_stopped"] = true;
            result["drawn"] = drawn;
            result["loop_note"] =
                "STOPPED: this layout is exactly the one layout call " + sameAsCall + " of this turn already produced — the edits went round in a circle, " +
                "so editing ends here and no more tools can be called. " +
                DrawnNote(drawn, bestCall) +
                FinalReplyNote;
            return result.ToString(Newtonsoft.Json.Formatting.None);
        }

        /// <summary>
        /// The result where the PREVIEW LIMIT stops the turn: no more editing, and a note
        /// naming what is drawn and how the reply is to be written.
        /// </summary>
        public static string PreviewLimitReached(string json, int limit, string drawnJson = null, int? bestCall = null)
        {
            var result = WithDrawn(json, drawnJson, out var drawn);
            result["preview_limit_reached"] = true;
            result["drawn"] = drawn;
            result["limit_note"] =
                "STOPPED: this was preview " + limit + " of " + limit + ", the most one turn takes, so editing ends here and no more tools can be called. " +
                DrawnNote(drawn, bestCall) +
                FinalReplyNote;
            return result.ToString(Newtonsoft.Json.Formatting.None);
        }

        /// <summary>
        /// Every preview result, to tell the model where in its turn's budget it is.
        /// Within the JSON the model reads, not appended after it.
        /// </summary>
        public static string WithPreviewBudget(string json, int call, int limit)
        {
            JObject result;
            try
            {
                result = JObject.Parse(json);
            }
            catch
            {
                return json;
            }
            // Any existing preview_budget key is overwritten. A result that does not parse goes
            // back without the budget line.
            result["preview_budget"] =
                "Preview " + call + " of " + limit + " this turn. After preview " + limit + " the best of them (the fewest errors) is drawn and editing ends, " +
                "so put EVERY fix you can make, on every level, into your next call.";
            return result.ToString(Newtonsoft.Json.Formatting.None);
        }

        /// <summary>
        /// The drawn preview when there is one that did not fail, otherwise the latest
        /// result (empty when it cannot be read); <paramref name="drawn"/> says which.
        /// </summary>
        static JObject WithDrawn(string json, string drawnJson, out bool drawn)
        {
            JObject result;
            try
            {
                result = JObject.Parse(json);
            }
            catch
            {
                // An unreadable latest result becomes an empty object, so the stop flags and notes
                // can still be returned.
                result = new JObject();
            }
            drawn = false;
            if (drawnJson == null) return result;
            try
            {
                var shown = JObject.Parse(drawnJson);
                // Only an explicit boolean false in success means the drawn preview failed. A
                // missing or non-boolean success counts as drawn. If drawnJson does not parse,
                // drawn stays false and the latest result is used.
                drawn = !(shown["success"] is JValue s && s.Type == JTokenType.Boolean) || shown["success"].Value<bool>();
                // The drawn result replaces the latest one wholesale, which is why DrawnNote says
                // the errors shown are the drawn layout's.
                if (drawn) result = shown;
            }
            catch
            {
            }
            return result;
        }

        static string DrawnNote(bool drawn, int? bestCall)
        {
            // bestCall only changes the wording when something was drawn.
            return drawn
                ? (bestCall.HasValue
                    ? "The best layout of this turn — the one layout call " + bestCall.Value + " produced, with the fewest errors — has now been DRAWN on screen as the preview, " +
                      "not the last one; the errors below are that drawn layout's. "
                    : "This layout has now been DRAWN on screen as the preview. ")
                : "The layout on screen is the preview. ";
        }

        const string FinalReplyNote = "Reply in the PREVIEW REPLY FORMAT and list every error still reported here under WARNINGS, as points for the user to review on the drawing — do not present them as errors, and ask the user for no decision.";

        static string Note(string tool)
        {
            return new JObject
            {
                ["superseded"] = true,
                ["note"] = "An earlier " + tool + " result, replaced by a later call to the same tool."
            }.ToString(Newtonsoft.Json.Formatting.None);
        }

        /// <summary>
        /// Warnings grouped by code, advisory ones last, each group with its count and
        /// a few examples.
        /// </summary>
        private static JArray GroupWarnings(JArray warnings)
        {
            var result = new JArray();
            foreach (var group in warnings
                         .OfType<JObject>()
                         .GroupBy(w => Field(w, "Code"))
                         .OrderBy(g => AdvisoryWarnings.Contains(g.Key) ? 1 : 0)
                         .ThenByDescending(g => g.Count()))
            {
                // The examples are the first two warnings of the group, in their original order.
                var examples = new JArray(group.Take(WarningExamples).Select(w => new JObject
                {
                    ["member"] = Field(w, "Member"),
                    ["message"] = Field(w, "Message")
                }));

                result.Add(new JObject
                {
                    ["code"] = group.Key,
                    ["count"] = group.Count(),
                    ["examples"] = examples
                });
            }
            return result;
        }

        private static void Shorten(JProperty section, int keep)
        {
            if (section.Value is JArray array)
            {
                // A list of exactly keep entries is left as it is.
                if (array.Count <= keep) return;

                // A 40-entry list becomes count 40, its first 12 entries, and omitted 28.
                section.Value = new JObject
                {
                    ["count"] = array.Count,
                    ["first"] = new JArray(array.Take(keep).Select(t => t.DeepClone())),
                    ["omitted"] = array.Count - keep
                };
                return;
            }

            if (section.Value is JObject obj)
            {
                // The snapshot keeps the new *_omitted siblings out of this loop. Lists nested
                // deeper than one object are not shortened.
                foreach (var inner in obj.Properties().ToList())
                {
                    if (!(inner.Value is JArray list) || list.Count <= keep) continue;

                    // Items with conflicts come first, those with errors ahead of the
                    // rest; otherwise the original order is kept.
                    obj[inner.Name + "_omitted"] = list.Count - keep;
                    // ThenBy on the index keeps the original order within each priority. Out of 30
                    // beams where only the last 3 have error conflicts, those 3 come first,
                    // followed by the first 9 of the rest.
                    inner.Value = new JArray(list
                        .Select((t, i) => new { Token = t, Index = i })
                        .OrderBy(x => Priority(x.Token))
                        .ThenBy(x => x.Index)
                        .Take(keep)
                        .Select(x => x.Token.DeepClone()));
                }
            }
        }

        // Lower comes first: an item whose conflicts include an error, then an item
        // with other conflicts, then everything else.
        private static int Priority(JToken item)
        {
            var conflicts = (item as JObject)?["conflicts"] as JArray;
            // Items that are not objects, or have no conflicts or an empty list, rank last.
            if (conflicts == null || conflicts.Count == 0) return 2;

            // The text "[error]" may appear anywhere in a conflict, in any case. Object conflicts
            // are matched on their JSON text.
            return conflicts.Any(c => c.ToString().IndexOf("[error]", StringComparison.OrdinalIgnoreCase) >= 0) ? 0 : 1;
        }

        private static string Field(JObject o, string name)
        {
            // The PascalCase name is tried first, then the lower-case one. If both are missing the
            // result is an empty string, so uncoded warnings group together under an empty code.
            return (o[name] ?? o[name.ToLowerInvariant()])?.ToString() ?? string.Empty;
        }

    }
}
