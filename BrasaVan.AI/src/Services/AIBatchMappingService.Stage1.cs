/*
 * Sends one chunk of Revit rows, together with the whole vendor cost catalogue, to Claude with
 * Stage1SystemPrompt, and parses the JSON array reply into matches keyed by "family|type". Unlike
 * the EPD pool, the catalogue is not narrowed per chunk. The parser keeps a match only at
 * confidence 0.5 or above, or when it can swap in a qualifying product from the user's custom
 * database. Call failures are logged and counted in FailedCalls, and an empty result comes back,
 * so the two-stage caller goes on to stage 2 with no cost match for those rows.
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
    // Stage 1 of the two-stage matcher: Revit row to vendor cost product.
    public partial class AIBatchMappingService
    {
        /// <summary>
        /// A const, not static readonly, because it embeds no runtime value; unlike the
        /// single-stage and stage-2 prompts it does not carry SteelAndPlaceholderRules. Its 0.5
        /// confidence floor and its "omit if no match" rule match the gate in ParseStage1Response,
        /// so editing one means editing the other.
        /// </summary>
        private const string Stage1SystemPrompt = @"You match Revit building materials to vendor product catalogs for construction cost estimation.

Hard rules:
- The matched product MUST be one of the items in the COST CATALOG list, copy productSku and productName VERBATIM
- priceEurM3 MUST be copied from that catalog entry, do NOT invent prices
- source MUST be copied from the catalog entry's source field
- If no catalog entry is a reasonable match, OMIT that material from the output entirely
- Match by material class first; then by grade (C25/30, S355) parsed from the Revit name; then by structural context
- 'nameHint', when present, gives an English translation of a non-English word found in familyName/familyTypeName/materialName (e.g. Icelandic 'hurð' = door). Use it only to understand what the element physically is; always echo familyName/familyType back exactly as given in the input, never the translated form.

Shape and role inference:
- HSS / RHS / SHS / CHS / Hollow Section          → Steel hollow structural section (S355)
- W-Series / Wide Flange / UC / UB / IPE / HEA    → Rolled structural steel section (S355)
- H-Series / LH-Series / DLH / Bar Joist          → Steel open-web joist, cold-formed
- L-Shape / C-Shape / Angle / Channel / Tee       → Rolled structural steel section
- Rebar / Reinforcing Bar                         → Steel reinforcement (B500B)
- Pile Cap / Footing / Foundation / Mat / Raft    → Reinforced concrete C30/37 cast in place unless the name states a class
- Shear Wall / Core Wall / Retaining Wall         → Reinforced concrete C30/37 cast in place
- Slab on Grade / SOG / Topping Slab              → Reinforced concrete C30/37 cast in place unless the name states a class
- Glulam / GLT / CLT / LVL / PSL                  → Engineered timber
- CMU / Concrete Block / Brick                    → Masonry structural

Confidence: 0.9+ exact class/grade, 0.7+ same class different grade, 0.5+ generic, below 0.5 omit.

Return ONLY a JSON array with no surrounding text.";

        /// <summary>
        /// One parsed stage-1 answer. String members default to "" so the caller can copy them onto
        /// a mapping without null checks.
        /// </summary>
        private sealed class _Stage1Match
        {
            public string Sku { get; set; } = "";
            public string Name { get; set; } = "";
            public string Source { get; set; } = "";
            /// <summary>
            /// The price as Claude echoed it, or the catalogue price when a custom product was
            /// swapped in; the two-stage caller prefers the catalogue price looked up by Sku and
            /// uses this one only when that SKU is not in the catalogue.
            /// </summary>
            public double PriceEurM3 { get; set; }
            public double Confidence { get; set; }
            public string Reasoning { get; set; } = "";
        }

        /// <summary>
        /// Stage 1: Revit rows → cost-product catalogue. Returns a dictionary keyed
        /// by composite "family|type" → match. Each result includes the SKU, the product name,
        /// the source (for the Sources summary), the price, and a confidence score.
        /// </summary>
        private async Task<Dictionary<string, _Stage1Match>> Stage1MapRevitToCostAsync(
            List<CarbonMaterialMapping> revitMaterials,
            List<CostProductCandidate> costProducts,
            CancellationToken ct)
        {
            // Keys compare ignore-case, so "Wall|Basic" and "WALL|basic" address the same row when
            // the caller looks up stage-1 results by family and type.
            var result = new Dictionary<string, _Stage1Match>(StringComparer.OrdinalIgnoreCase);
            // With no catalogue there is nothing to match, so no call is made and FailedCalls is
            // left alone; the caller still sends every row to stage 2.
            if (costProducts == null || costProducts.Count == 0) return result;

            // The prompt holds the whole request as a single user message, with no conversation
            // history.
            var prompt = BuildStage1Prompt(revitMaterials, costProducts);
            var messages = new List<ClaudeMessage> { new ClaudeMessage("user", prompt) };
            string response = null;
            try
            {
                DortaRex.Instance.Info($"AIBatchMappingService Stage 1: {revitMaterials.Count} materials → {costProducts.Count} cost entries");
                // The reply is awaited in full (no token callback); 8192 caps the output length
                // for the up to 15 rows of one chunk.
                response = await _client.StreamAsync(
                    Stage1SystemPrompt,
                    messages,
                    onToken: null,
                    maxTokens: 8192,
                    cancellationToken: ct);
                // The catalogue is passed so a custom-database SKU named in the reply can be
                // checked against real entries before it replaces the overall pick.
                ParseStage1Response(response, result, costProducts);
                // Logs which catalogue sources the kept matches came from, each listed once.
                DortaRex.Instance.Info($"AIBatchMappingService Stage 1: {result.Count}/{revitMaterials.Count} matched " +
                    $"(sources: {string.Join(", ", result.Values.Select(m => m.Source).Distinct())})");
            }
            catch (Exception ex)
            {
                DortaRex.Instance.Error($"AIBatchMappingService Stage 1 Claude call failed: {ex.Message}. " +
                    $"Response length={response?.Length ?? 0}", ex);
                // ParseStage1Response catches its own errors, so this catch is reached mainly by a
                // failed or cancelled call; whatever the result already holds is returned.
                FailedCalls++;
            }
            // May be empty; the caller treats a missing key as "no cost match" and still sends the
            // row to stage 2.
            return result;
        }

        /// <summary>
        /// Builds the user message. Prices go out rounded to whole euros, so an echoed price is a
        /// rounded one, which is why the caller reads the exact price from the catalogue by SKU.
        /// </summary>
        private static string BuildStage1Prompt(List<CarbonMaterialMapping> revitMaterials, List<CostProductCandidate> costProducts)
        {
            // The original material name falls back to MaterialDataName when the row has none;
            // nameHint is null when no localized term is recognised in the row's names.
            var matInput = revitMaterials.Select(m => new
            {
                familyName = m.FamilyName,
                familyType = m.FamilyTypeName,
                materialClass = m.MaterialClass,
                originalName = m.OriginalRevitMaterialName ?? m.MaterialDataName,
                nameHint = BuildElementNameHint(m.FamilyName, m.FamilyTypeName, m.OriginalRevitMaterialName ?? m.MaterialDataName)
            });

            // Each catalogue entry carries its source, so the model can tell custom-database
            // products apart from the rest.
            var productInput = costProducts.Select(p => new
            {
                sku = p.Sku,
                name = p.Name,
                materialClass = p.MaterialClass,
                priceEurM3 = Math.Round(p.PriceEurM3, 0),
                source = p.Source
            });

            // The reply field names here (productSku, productName, source, priceEurM3, confidence,
            // reasoning, customSku, customConfidence, familyName, familyTypeName) are the exact
            // keys ParseStage1Response reads. The quoted source text must stay equal to
            // CustomCostSource, since the parser compares sources with it exactly.
            return $@"Match each Revit material to the most appropriate vendor cost-catalog product.

REVIT MATERIALS:
{JsonConvert.SerializeObject(matInput, Formatting.Indented)}

COST CATALOG:
{JsonConvert.SerializeObject(productInput, Formatting.Indented)}

For each Revit material that has a reasonable match, return:
{{
  ""familyName"": ""<from input>"",
  ""familyTypeName"": ""<from input>"",
  ""productSku"": ""<verbatim from catalog>"",
  ""productName"": ""<verbatim from catalog>"",
  ""source"": ""<verbatim from catalog>"",
  ""priceEurM3"": <number from catalog>,
  ""confidence"": <0.0-1.0>,
  ""reasoning"": ""<one short sentence>"",
  ""customSku"": ""<best catalog product whose source is My custom database, verbatim; omit if none>"",
  ""customConfidence"": <0.0-1.0, omit if none>
}}

Products whose source is ""My custom database"" are the user's own prices. Report the best one separately as customSku/customConfidence even when another product is your overall best match.

Return ONLY a JSON array.";
        }

        /// <summary>
        /// Fills result in place from the reply text. costProducts is optional; without it no
        /// custom swap can happen.
        /// </summary>
        private static void ParseStage1Response(
            string response,
            Dictionary<string, _Stage1Match> result,
            List<CostProductCandidate> costProducts = null)
        {
            // An empty reply adds nothing and logs nothing.
            if (string.IsNullOrWhiteSpace(response)) return;
            try
            {
                // Pulls the first JSON array out of the reply, so text around it does no harm.
                var cleaned = AiReplyJson.FirstArray(response);
                // Parsing as loose objects lets each field be read one by one, so a missing field
                // becomes a default instead of failing the whole entry.
                var matches = JsonConvert.DeserializeObject<List<JObject>>(cleaned);
                // A literal "null" or an empty array is logged with the reply's first 500
                // characters and leaves result empty.
                if (matches == null || matches.Count == 0)
                {
                    DortaRex.Instance.Warn($"AIBatchMappingService Stage 1: 0 matches parsed. " +
                        $"Response length={response.Length}. First 500: {response.Substring(0, Math.Min(500, response.Length))}");
                    return;
                }
                // Each entry is parsed in its own try, so one malformed entry is skipped without
                // losing the others.
                foreach (var match in matches)
                {
                    try
                    {
                        // A missing confidence counts as 0, so such an entry is kept only if a
                        // custom product qualifies.
                        var confidence = match.Value<double?>("confidence") ?? 0.0;
                        var family = (match.Value<string>("familyName") ?? "").Trim();
                        var type = (match.Value<string>("familyTypeName") ?? "").Trim();
                        // Trimmed names form the key, which compares ignore-case through the
                        // dictionary.
                        var key = $"{family}|{type}";

                        // Built first as the overall pick; it may be replaced below.
                        var m = new _Stage1Match
                        {
                            Sku = (match.Value<string>("productSku") ?? "").Trim(),
                            Name = (match.Value<string>("productName") ?? "").Trim(),
                            Source = (match.Value<string>("source") ?? "").Trim(),
                            PriceEurM3 = match.Value<double?>("priceEurM3") ?? 0.0,
                            Confidence = confidence,
                            Reasoning = match.Value<string>("reasoning") ?? ""
                        };

                        // A custom-database product replaces the overall pick
                        // when it clears the gate and the overall pick does
                        // not, or when it is at least as confident.
                        var higher = confidence >= 0.5;
                        var customSku = (match.Value<string>("customSku") ?? "").Trim();
                        var customConf = match.Value<double?>("customConfidence") ?? 0.0;
                        // The custom SKU counts only if a catalogue entry has that SKU (trimmed,
                        // ignore-case), a Source exactly equal to CustomCostSource and a positive
                        // price; any other customSku is ignored.
                        var custom = costProducts?.FirstOrDefault(p =>
                            string.Equals((p.Sku ?? "").Trim(), customSku, StringComparison.OrdinalIgnoreCase) &&
                            p.Source == CustomCostSource &&
                            p.PriceEurM3 > 0);
                        // Worked cases: overall 0.4, custom 0.6 → swapped; overall 0.8, custom 0.7
                        // → overall kept; overall 0.8, custom 0.8 → swapped; overall 0.3, custom
                        // 0.45 → neither clears 0.5 and nothing is stored.
                        if (custom != null && customConf >= 0.5 && (!higher || customConf >= confidence))
                        {
                            // The replacement takes its SKU, name, source and price from the
                            // catalogue entry, not from the reply, and keeps the model's reasoning
                            // after a prefix.
                            m = new _Stage1Match
                            {
                                Sku = custom.Sku,
                                Name = custom.Name,
                                Source = custom.Source,
                                PriceEurM3 = custom.PriceEurM3,
                                Confidence = customConf,
                                Reasoning = "Your custom database price. " + m.Reasoning
                            };
                            // A swapped-in custom pick has already passed the 0.5 gate, so it is
                            // always stored.
                            higher = true;
                        }
                        // If the reply repeats a family|type, the later entry overwrites the
                        // earlier one.
                        if (higher) result[key] = m;
                    }
                    catch (Exception ex) { DortaRex.Instance.Warn($"AIBatchMappingService Stage 1: skipped one entry, {ex.Message}"); }
                }
            }
            catch (Exception ex)
            {
                // Reached when no array can be extracted or deserialised; any entries added before
                // the failure stay in result.
                DortaRex.Instance.Error($"AIBatchMappingService Stage 1 parse failed, {ex.Message}. First 500 chars: {response.Substring(0, Math.Min(500, response.Length))}", ex);
            }
        }
    }
}
