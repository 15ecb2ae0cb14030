/*
 * Sends stage-1 outcomes to Claude with Stage2SystemPrompt to pick a carbon EPD for each row of a
 * chunk, and parses the JSON array reply into matches keyed by "family|type". Every row goes in,
 * whether or not stage 1 found a cost product; the prompt text shows the model which rows did.
 * Only answers at confidence 0.5 or above are kept. The caller still referees each returned name
 * against the EPD pool, so the echoed numbers are used only when no record is found.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DalmeZa;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BrasaVan.AI.Core;
using BrasaVan.Sustainability.Contracts.Domain;

namespace BrasaVan.AI.Services
{
    // Stage 2 of the two-stage matcher: chosen cost product to carbon EPD.
    public partial class AIBatchMappingService
    {
        /// <summary>
        /// One parsed stage-2 answer. The name is the model's echo of an EPD name; the caller looks
        /// it up in its EPD index.
        /// </summary>
        private sealed class _Stage2Match
        {
            public string Name { get; set; } = "";
            public double EmbodiedCarbonKgCo2eM3 { get; set; }
            public double Density { get; set; }
            public double Confidence { get; set; }
            public string Reasoning { get; set; } = "";
        }

        /// <summary>
        /// Stage 2: cost-product matches (from stage 1) → EPD entries. Inputs are the
        /// original Revit row + the chosen cost product SKU/name/class. Each call yields
        /// a smaller, focused Claude request, sharper attention than a combined prompt.
        /// </summary>
        private async Task<Dictionary<string, _Stage2Match>> Stage2MapCostToCarbonAsync(
            List<(CarbonMaterialMapping Revit, _Stage1Match Stage1)> inputs,
            List<MaterialData> carbonEpds,
            string carbonDbName,
            CancellationToken ct)
        {
            // Ignore-case keys, matching how the caller looks up rows by family and type.
            var result = new Dictionary<string, _Stage2Match>(StringComparer.OrdinalIgnoreCase);
            // An empty pool skips the call and is not counted as a failure; no row then gets a
            // carbon match.
            if (carbonEpds == null || carbonEpds.Count == 0) return result;

            // The pool passed in is already narrowed for this chunk by FilterEpdsForMaterials.
            var prompt = BuildStage2Prompt(inputs, carbonEpds, carbonDbName);
            var messages = new List<ClaudeMessage> { new ClaudeMessage("user", prompt) };
            // Kept outside the try so the failure log can report how much of the reply arrived.
            string response = null;
            try
            {
                DortaRex.Instance.Info($"AIBatchMappingService Stage 2: {inputs.Count} materials → {carbonEpds.Count} EPD entries from {carbonDbName}");
                // Awaited in full with no token callback; 8192 caps the output for one chunk.
                response = await _client.StreamAsync(
                    Stage2SystemPrompt,
                    messages,
                    onToken: null,
                    maxTokens: 8192,
                    cancellationToken: ct);
                // ParseStage2Response handles its own errors, so the catch below sees mainly call
                // failures, including a cancelled call.
                ParseStage2Response(response, result);
                DortaRex.Instance.Info($"AIBatchMappingService Stage 2: {result.Count}/{inputs.Count} matched to EPDs");
            }
            catch (Exception ex)
            {
                DortaRex.Instance.Error($"AIBatchMappingService Stage 2 Claude call failed: {ex.Message}. " +
                    $"Response length={response?.Length ?? 0}", ex);
                // Shared with stage 1 and the single-stage path; the count only grows over the
                // life of the instance.
                FailedCalls++;
            }
            // May be empty; the caller skips a row only when both stage results are missing.
            return result;
        }

        private static string BuildStage2Prompt(
            List<(CarbonMaterialMapping Revit, _Stage1Match Stage1)> inputs,
            List<MaterialData> carbonEpds,
            string carbonDbName)
        {
            // sourceDescription falls back from the stage-1 product name to the original Revit
            // name, then MaterialDataName, then "". For example, a row matched to a vendor
            // concrete product sends that product's name with matched = true, and an unmatched row
            // sends its own material name with matched = false.
            var matInput = inputs.Select(t => new
            {
                familyName = t.Revit.FamilyName,
                familyType = t.Revit.FamilyTypeName,
                materialClass = t.Revit.MaterialClass,
                category = t.Revit.Category,
                sourceDescription = t.Stage1?.Name ?? t.Revit.OriginalRevitMaterialName ?? t.Revit.MaterialDataName ?? "",
                matched = t.Stage1 != null,
                nameHint = BuildElementNameHint(t.Revit.FamilyName, t.Revit.FamilyTypeName, t.Revit.OriginalRevitMaterialName ?? t.Revit.MaterialDataName)
            });

            // Carbon goes out rounded to 4 decimals and density to whole units, with a missing
            // unit shown as kgCO2e/m3; echoed numbers are therefore rounded forms of the record's
            // values.
            var epdInput = carbonEpds.Select(e => new
            {
                name = e.Name,
                category = e.Category,
                embodiedCarbonKgCO2ePerM3 = Math.Round(e.EmbodiedCarbon, 4),
                unit = e.CarbonUnit ?? "kgCO2e/m3",
                density = Math.Round(e.Density, 0)
            });

            // The reply keys (materialName, embodiedCarbonKgCo2eM3, density, confidence,
            // reasoning, familyName, familyTypeName) are the ones ParseStage2Response reads. The
            // input rows carry familyType while the reply asks for familyTypeName, and only the
            // reply name is read back, so renaming either side breaks the key.
            return $@"Match each construction material to the closest entry in the {carbonDbName} EPD database.

MATERIALS TO MATCH:
{JsonConvert.SerializeObject(matInput, Formatting.Indented)}

EPD DATABASE ({carbonEpds.Count} entries, pre-filtered to relevant classes):
{JsonConvert.SerializeObject(epdInput, Formatting.Indented)}

For each input row that has a reasonable EPD match, return:
{{
  ""familyName"": ""<from input>"",
  ""familyTypeName"": ""<from input>"",
  ""materialName"": ""<verbatim from EPD database>"",
  ""embodiedCarbonKgCo2eM3"": <number from EPD>,
  ""density"": <number from EPD>,
  ""confidence"": <0.0-1.0>,
  ""reasoning"": ""<one sentence, note if matched via cost product or directly from Revit>""
}}

Return ONLY a JSON array.";
        }

        /// <summary>
        /// Fills result in place; each entry is handled in its own try so one bad entry is skipped.
        /// </summary>
        private static void ParseStage2Response(string response, Dictionary<string, _Stage2Match> result)
        {
            // An empty reply adds nothing and logs nothing.
            if (string.IsNullOrWhiteSpace(response)) return;
            try
            {
                // Only the first JSON array in the reply is used.
                var cleaned = AiReplyJson.FirstArray(response);
                var matches = JsonConvert.DeserializeObject<List<JObject>>(cleaned);
                // A literal "null" or an empty array is logged with the first 500 characters of
                // the reply.
                if (matches == null || matches.Count == 0)
                {
                    DortaRex.Instance.Warn($"AIBatchMappingService Stage 2: 0 matches parsed. " +
                        $"Response length={response.Length}. First 500: {response.Substring(0, Math.Min(500, response.Length))}");
                    return;
                }
                foreach (var match in matches)
                {
                    try
                    {
                        // A missing confidence reads as 0 and is dropped by the gate below.
                        var confidence0 = match.Value<double?>("confidence") ?? 0.0;
                        // Same confidence gate as stage 1: a half-confident guess about
                        // which concrete/steel grade a Revit name means is worse than no
                        // match, it risks a confidently wrong carbon factor.
                        if (confidence0 < 0.5) continue;

                        var family = (match.Value<string>("familyName") ?? "").Trim();
                        var type = (match.Value<string>("familyTypeName") ?? "").Trim();
                        // Trimmed names form the key; a repeated family|type overwrites the
                        // earlier answer.
                        var key = $"{family}|{type}";

                        // Missing numbers become 0; when the caller finds no record for the name,
                        // these zeros are what the mapping gets.
                        result[key] = new _Stage2Match
                        {
                            Name = (match.Value<string>("materialName") ?? "").Trim(),
                            EmbodiedCarbonKgCo2eM3 = match.Value<double?>("embodiedCarbonKgCo2eM3") ?? 0.0,
                            Density = match.Value<double?>("density") ?? 0.0,
                            Confidence = confidence0,
                            Reasoning = match.Value<string>("reasoning") ?? ""
                        };
                    }
                    catch (Exception ex) { DortaRex.Instance.Warn($"AIBatchMappingService Stage 2: skipped one entry, {ex.Message}"); }
                }
            }
            catch (Exception ex)
            {
                // Reached when no array can be extracted or deserialised; entries already added
                // are kept.
                DortaRex.Instance.Error($"AIBatchMappingService Stage 2 parse failed, {ex.Message}. First 500 chars: {response.Substring(0, Math.Min(500, response.Length))}", ex);
            }
        }
    }
}
