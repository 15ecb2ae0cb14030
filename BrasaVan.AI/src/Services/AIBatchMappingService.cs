/*
 * Matches Revit material rows to carbon EPD records, and in the two-stage path to vendor cost
 * products as well, by prompting Claude through a streaming client one chunk at a time. Both
 * public paths first collapse rows that share a material identity, cut the unique rows into chunks
 * of CHUNK_SIZE, narrow the EPD pool for each chunk, call the model once (single-stage) or twice
 * (two-stage) per chunk, and then expand each answer back to every grouped row. The record the
 * model names is passed through the shared referee and review, so values and flags come from a
 * database record where one exists. Failed model calls are logged, counted in FailedCalls and
 * skipped rather than thrown.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DalmeZa;
using BrasaVan.AI.Core;
using BrasaVan.Sustainability.Contracts.Domain;

namespace BrasaVan.AI.Services
{
    /// <summary>
    /// Batched AI matching: one Claude streaming call maps multiple Revit material names
    /// to EPD candidates from a pre-filtered subset.
    ///
    /// Two strategies:
    ///   1. Single-stage (Phase 2κ, kept): Revit row → EPD directly. One Claude call
    ///      per chunk of up to 15 materials. Returns CarbonMaterialMapping rows.
    ///   2. Two-stage (Phase 2ζ-2b): Revit row → cost-product catalogue, then chosen
    ///      product → EPD. Returns combined CarbonMaterialMapping rows that carry the
    ///      original Revit name, the cost product, and the matched EPD.
    /// </summary>
    public partial class AIBatchMappingService : IDisposable
    {
        /// <summary>
        /// Stage-1 parsing compares a product's Source with this text exactly (case-sensitive), and
        /// the stage-1 prompt repeats the same text literally, so both must change together.
        /// </summary>
        public const string CustomCostSource = "My custom database";
        /// <summary>
        /// Counts unique rows after grouping: 40 unique rows give chunks of 15, 15 and 10, which
        /// means 3 calls single-stage or 6 calls two-stage.
        /// </summary>
        private const int CHUNK_SIZE = 15;
        /// <summary>
        /// Passed as maxTotal to FilterEpdsForMaterials; the scorer's shortlist may take up to 25 *
        /// 2 / 3 = 16 of it, and leftover entries fill up to 25 in the final top-up.
        /// </summary>
        private const int MAX_EPDS_PER_BATCH = 25;

        // Initialised before the system prompts below, which embed it.
        private static readonly string SteelAndPlaceholderRules = BrasaVan.Sustainability.Matching.MatchScorer.AiPromptRules;

        /// <summary>
        /// One client serves every call this instance makes and is released in Dispose.
        /// </summary>
        private readonly ClaudeStreamingClient _client;

        /// <summary>
        /// Incremented by every failed model call in either path and never reset in this class, so
        /// it accumulates across batches run on the same instance.
        /// </summary>
        public int FailedCalls { get; private set; }

        public AIBatchMappingService(string apiKey)
        {
            // Model and endpoint are fixed per instance; the base URL comes from the shared
            // integrations config, with a built-in fallback when none is set.
            _client = new ClaudeStreamingClient(
                apiKey: apiKey,
                model: "claude-sonnet-5-5",
                // SustainabilityEngine:BaseUrl from the appsettings beside the add-in, as the EPD proxies read it.
                baseUrl: BrasaVan.Sustainability.Integrations.Ec3Client.LoadConfig().BaseUrl ?? "https://matching-service.example"
            );
        }

        #region Single-stage path (Phase 2κ, kept for backwards compat)

        /// <summary>
        /// Answers only rows that received a confident, usable match, so the returned list can be
        /// shorter than the input. The returned mappings are new objects; the input rows are not
        /// modified.
        /// </summary>
        public async Task<List<CarbonMaterialMapping>> BatchMapMaterialsAsync(
            List<CarbonMaterialMapping> revitMaterials,
            List<MaterialData> availableMaterials,
            string databaseName = "CO2data.fi Nordic",
            CancellationToken cancellationToken = default,
            string market = null)
        {
            // Empty input returns empty without any call.
            if (revitMaterials == null || revitMaterials.Count == 0)
                return new List<CarbonMaterialMapping>();
            // Unlike the two-stage path, which can still return cost matches, this path has
            // nothing to match against without EPDs.
            if (availableMaterials == null || availableMaterials.Count == 0)
                return new List<CarbonMaterialMapping>();

            // Rows sharing class, original name and category are sent once; their answer is fanned
            // back out by ExpandGroupedResults at the end.
            var grouped = GroupByMaterialIdentity(revitMaterials);
            var toSend = grouped.ToSend;
            var groups = grouped.Groups;
            var results = new List<CarbonMaterialMapping>();
            var chunks = Chunk(toSend, CHUNK_SIZE);

            DortaRex.Instance.Info($"AIBatchMappingService (single-stage): {revitMaterials.Count} materials, " +
                $"{toSend.Count} unique after grouping, in {chunks.Count} chunk(s) → {databaseName}");

            foreach (var chunk in chunks)
            {
                // The token is checked before each chunk and also passed into the streaming call.
                cancellationToken.ThrowIfCancellationRequested();

                // Each chunk gets its own pool, aimed at that chunk's classes and categories.
                var chunkEpds = FilterEpdsForMaterials(chunk, availableMaterials, MAX_EPDS_PER_BATCH, market);
                var prompt = BuildSingleStagePrompt(chunk, chunkEpds, databaseName);

                var messages = new List<ClaudeMessage> { new ClaudeMessage("user", prompt) };

                // Definitely assigned after the try, because the catch always continues to the
                // next chunk.
                string response;
                try
                {
                    // Awaited to completion with no token callback; 8192 caps the reply for up to
                    // 15 rows.
                    response = await _client.StreamAsync(
                        SingleStageSystemPrompt,
                        messages,
                        onToken: null,
                        maxTokens: 8192,
                        cancellationToken: cancellationToken);
                }
                catch (Exception ex)
                {
                    // A failed chunk contributes no results, and its rows are simply missing from
                    // the output.
                    DortaRex.Instance.Error($"AIBatchMappingService (single-stage) chunk Claude call failed: {ex.Message}", ex);
                    FailedCalls++;
                    continue;
                }

                // The chunk's own pool is passed so the referee and review judge against the same
                // candidates the model saw.
                var chunkResults = ParseSingleStageResponse(response, chunk, chunkEpds, databaseName, market);
                DortaRex.Instance.Info($"AIBatchMappingService (single-stage) chunk: {chunkResults.Count}/{chunk.Count} matched");
                results.AddRange(chunkResults);
            }

            // Answers are expanded only after all chunks, because a group's representative and its
            // answer may sit in any chunk.
            var expanded = ExpandGroupedResults(results, groups);
            DortaRex.Instance.Info($"AIBatchMappingService (single-stage) done: {expanded.Count}/{revitMaterials.Count} total matched " +
                $"({results.Count} unique Claude answer(s) expanded across grouped rows)");
            return expanded;
        }

        /// <summary>
        /// Static readonly rather than const because it concatenates SteelAndPlaceholderRules at
        /// run time. Its "omit below 0.5" and "verbatim name" rules line up with the parser's
        /// confidence gate and its exact-name lookup.
        /// </summary>
        private static readonly string SingleStageSystemPrompt = @"You are an expert material database matcher for AEC (Architecture, Engineering, Construction) projects.
Your task is to match Revit building materials to standardized EPD (Environmental Product Declaration) database materials.

Hard rules:
- matchedMaterialName MUST be copied verbatim from the AVAILABLE DATABASE MATERIALS list, do NOT invent names
- embodiedCarbonKgCo2eM3, density MUST be copied from that same database entry's values, do NOT make up numbers
- If no entry in the list is a reasonable match, OMIT that Revit material from the output entirely
- Consider material class, grade (C25/30, S355), and structural context when picking the closest entry
- UNITS: every EPD entry has a carbonUnit (kgCO2e/m3, /m2, /kg or /m); the value is only meaningful in it. Prefer the unit that fits what the material is: metal deck, profiled, trapezoidal or corrugated sheet per m2 (its model volume includes the voids inside the profile); membranes, coatings, paint, tiles, carpet and glazing per m2; plasterboard and gypsum board per kg, because that scales with the layer's thickness (use the regular standard board, CO2data.fi 'Gypsum plasterboard, interiors', unless the name states fire, wet-room, sheathing or another kind); pipes, ducts, cables, gutters and railings per m; concrete, screed, mortar, asphalt, aggregate and soil per m3 or per kg; hot-rolled steel sections (W, HEA/IPE, HSS, channels) per kg or per m3. Choose a record in another unit only when none in the fitting unit is a reasonable match. Never convert a value between units yourself.
- Confidence: 0.9+ exact class/grade match, 0.7+ same class different grade, 0.5+ same class generic, below 0.5 omit
- A Revit material whose category is Doors must NEVER be matched to a glazing/glass-unit EPD, even if its scanned material class is Glass - a door's glass panel is a small fraction of the whole assembly (frame, core, hardware). If no door-specific EPD is in the list, OMIT it rather than matching it to a window/glazing entry.
- 'nameHint', when present, gives an English translation of a non-English word found in familyName/familyTypeName/originalName (e.g. Icelandic 'hurð' = door). Use it only to understand what the element physically is; always echo familyName/familyType back exactly as given in the input, never the translated form.
" + SteelAndPlaceholderRules + @"

Shape and role inference, use these to identify the material class from cryptic Revit family names:
- HSS / RHS / SHS / CHS / Hollow Section          → Steel (hollow structural section, made from hot-rolled strip)
- W-Series / Wide Flange / UC / UB / IPE / HEA    → Steel (hot-rolled structural section)
- H-Series / LH-Series / DLH / Bar Joist / K-Series (e.g. 16K6, 20K6) → Steel (open-web joist, cold-formed)
- L-Shape / C-Shape / Angle / Channel / Tee / _Size → Steel (rolled section)
- Rebar / Reinforcing Bar                         → Steel reinforcement (B500B)
- CC / CB / concrete column/beam names (e.g. CC24x24, CB24x30) → Concrete (cast in place)
- Pile Cap / Footing / Foundation / Mat / Raft    → Concrete (C30/37 cast in place unless the name states a class)
- Shear Wall / Core Wall / Retaining Wall         → Concrete (C30/37 cast in place)
- Glulam / GLT / CLT / LVL / PSL                 → Engineered timber
- CMU / Concrete Block / Brick                   → Masonry

Return ONLY a JSON array with no additional text.";

        /// <summary>
        /// Turns one chunk's reply into mappings. Each kept entry has passed a non-empty name,
        /// confidence of at least 0.5, a located source row and a positive carbon value, in that
        /// order.
        /// </summary>
        private List<CarbonMaterialMapping> ParseSingleStageResponse(
            string response,
            List<CarbonMaterialMapping> originalMaterials,
            List<MaterialData> epds,
            string databaseName,
            string market = null)
        {
            var results = new List<CarbonMaterialMapping>();
            // Empty reply, no mappings and no log.
            if (string.IsNullOrWhiteSpace(response)) return results;

            try
            {
                // Only the first JSON array in the reply is read.
                var cleaned = AiReplyJson.FirstArray(response);

                var matches = JsonConvert.DeserializeObject<List<JObject>>(cleaned);
                // A literal "null" or an empty array is logged with the first 500 characters and
                // yields nothing.
                if (matches == null || matches.Count == 0)
                {
                    DortaRex.Instance.Warn($"AIBatchMappingService (single-stage): Claude returned 0 matches for {originalMaterials.Count} materials, " +
                        $"raw response length={response.Length}. First 500 chars: {response.Substring(0, Math.Min(500, response.Length))}");
                    return results;
                }

                // Trimmed name, ignore-case; if the pool has duplicate names, the first record
                // wins.
                var epdIndex = BuildEpdIndex(epds);

                foreach (var match in matches)
                {
                    try
                    {
                        var matchedName = (match.Value<string>("matchedMaterialName") ?? "").Trim();
                        // An answer that names no record is dropped before anything else is
                        // checked.
                        if (string.IsNullOrWhiteSpace(matchedName)) continue;

                        // Same confidence gate as the two-stage paths: a
                        // low-confidence single-stage guess is worse than
                        // an empty cell, not a useful partial answer.
                        var confidence0 = match.Value<double?>("confidence") ?? 0.0;
                        // A missing confidence reads as 0 and is dropped here.
                        if (confidence0 < 0.5) continue;

                        var revitFamily = match.Value<string>("revitFamily");
                        var revitType = match.Value<string>("revitType");
                        // Tries an exact family-and-type match first, then falls back to the first
                        // row with the same type name alone, so a loosely echoed family still
                        // finds its row; an answer that matches neither is dropped.
                        var original = FindOriginal(originalMaterials, revitFamily, revitType);
                        if (original == null) continue;

                        // Defaults for the case where the named record is not in the pool and the
                        // model's own numbers are used.
                        double carbon = 0, density = 0;
                        var unit = "kgCO2e/m3";
                        string refereeReason = null;
                        // Only an exact (trimmed, ignore-case) name hit brings in the referee;
                        // otherwise the numbers come from the reply.
                        if (epdIndex.TryGetValue(matchedName, out var epd))
                        {
                            // Let the deterministic referee pick the record,
                            // bounded to the candidates Claude chose from.
                            var claim = BrasaVan.Sustainability.Matching.MatchScorer.Referee(
                                new BrasaVan.Sustainability.Matching.MatchQuery
                                {
                                    MaterialClass = original.MaterialClass,
                                    MaterialName = BrasaVan.Sustainability.Matching.MatchScorer.QueryName(
                                        original.OriginalRevitMaterialName,
                                        original.FamilyName, original.FamilyTypeName),
                                    Category = original.Category,
                                    Market = market
                                },
                                epd,
                                epds,
                                out refereeReason) ?? epd;
                            // The referee may pick a different record from the pool; adopting its
                            // name lets the later index lookup find that same record for review
                            // and provenance. If the referee returns nothing, Claude's own named
                            // record is kept.
                            matchedName = claim.Name ?? matchedName;
                            // Values come from the record itself, not from the rounded numbers the
                            // prompt showed.
                            carbon = claim.EmbodiedCarbon;
                            density = claim.Density;
                            // A record without a unit is treated as per m3.
                            unit = claim.CarbonUnit ?? "kgCO2e/m3";
                        }
                        else
                        {
                            // Fallback: trust Claude's numbers if name didn't match exactly
                            carbon = match.Value<double?>("embodiedCarbonKgCo2eM3") ?? 0.0;
                            density = match.Value<double?>("density") ?? 0.0;
                            // This branch leaves the unit at kgCO2e/m3 and finds no record later,
                            // so the review will flag the mapping.
                            DortaRex.Instance.Warn($"AIBatchMappingService (single-stage): matched name '{matchedName}' not found verbatim in EPD list, using Claude's numbers");
                        }

                        // Drops zero or negative carbon, for example a fallback answer that
                        // omitted embodiedCarbonKgCo2eM3.
                        if (carbon <= 0) continue;

                        // The referee's reason, when present, replaces the model's reasoning in
                        // both CarbonReasoning and Notes.
                        var reasoning = refereeReason ?? match.Value<string>("reasoning") ?? "";
                        // Confidence keeps the model's value, while CarbonConfidence is
                        // overwritten by the review below: for example 0.8 from the model may
                        // become the review score, or 0 when no record was found.
                        var mapping = new CarbonMaterialMapping
                        {
                            FamilyName = original.FamilyName,
                            FamilyTypeName = original.FamilyTypeName,
                            MaterialClass = original.MaterialClass,
                            OriginalRevitMaterialName = original.OriginalRevitMaterialName,
                            MaterialDataName = matchedName,
                            // A combined scope names no single database.
                            DatabaseSource = IsScope(databaseName) ? null : databaseName,
                            EmbodiedCarbonKgCo2eM3 = carbon,
                            CarbonUnit = unit,
                            Density = density,
                            Source = MappingSource.Database,
                            Confidence = confidence0,
                            CarbonConfidence = confidence0,
                            CarbonReasoning = reasoning,
                            Notes = reasoning
                        };

                        // Same review pass as the two-stage path: a
                        // single-stage match on an exact name would
                        // otherwise carry none of the flags.
                        epdIndex.TryGetValue(matchedName, out var chosen);
                        // With no record (the fallback branch) this sets CarbonConfidence to 0 and
                        // flags the mapping for review; otherwise it scores the record against the
                        // chunk's pool.
                        ApplyMatchReview(mapping, original, chosen, epds, market);
                        // Cite the record the display reads from.
                        mapping.TakeRecordProvenance(chosen);

                        // Several answers can resolve to the same source row through the fallback
                        // lookup, and each one is added.
                        results.Add(mapping);
                    }
                    catch (Exception ex)
                    {
                        // One bad entry is skipped; the rest of the reply is still processed.
                        DortaRex.Instance.Warn($"AIBatchMappingService (single-stage): skipped one match entry due to parse error: {ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                // Mappings already added before the failure are still returned.
                DortaRex.Instance.Error($"AIBatchMappingService (single-stage): JSON parse failed, {ex.Message}. " +
                    $"Response length={response?.Length ?? 0}. First 500 chars: {response?.Substring(0, Math.Min(500, response?.Length ?? 0)) ?? "(null)"}", ex);
            }

            // One mapping per accepted answer, not yet expanded to grouped rows.
            return results;
        }

        #endregion

        #region Two-stage path (Phase 2ζ-2b)

        // Declared in this file so it is initialised after SteelAndPlaceholderRules.
        private static readonly string Stage2SystemPrompt = @"You match construction materials to carbon EPD (Environmental Product Declaration) database entries.

Hard rules:
- The matched EPD MUST be one of the items in the EPD DATABASE list, copy materialName VERBATIM
- embodiedCarbonKgCo2eM3 and density MUST be copied from that EPD entry, do NOT invent values
- If no EPD entry is a reasonable match, OMIT that input entirely
- Use 'sourceDescription' as the primary match signal, it's the vendor product name (richer) or Revit material name
- Match by grade (C25/30, S355), additives, and material class
- UNITS: every EPD entry has a carbonUnit (kgCO2e/m3, /m2, /kg or /m); the value is only meaningful in it. Prefer the unit that fits what the material is: metal deck, profiled, trapezoidal or corrugated sheet per m2 (its model volume includes the voids inside the profile); membranes, coatings, paint, tiles, carpet and glazing per m2; plasterboard and gypsum board per kg, because that scales with the layer's thickness (use the regular standard board, CO2data.fi 'Gypsum plasterboard, interiors', unless the name states fire, wet-room, sheathing or another kind); pipes, ducts, cables, gutters and railings per m; concrete, screed, mortar, asphalt, aggregate and soil per m3 or per kg; hot-rolled steel sections (W, HEA/IPE, HSS, channels) per kg or per m3. Choose a record in another unit only when none in the fitting unit is a reasonable match. Never convert a value between units yourself.
- Confidence: 0.9+ exact class/grade, 0.7+ same class different grade, 0.5+ generic, below 0.5 omit
- A material whose revitCategory is Doors must NEVER be matched to a glazing/glass-unit EPD - a door's glass panel is a small fraction of the whole assembly. If no door-specific EPD is in the list, OMIT it rather than matching it to a window/glazing entry.
- 'nameHint', when present, gives an English translation of a non-English word found in familyName/familyTypeName/sourceDescription (e.g. Icelandic 'hurð' = door). Use it only to understand what the element physically is; always echo familyName/familyType back exactly as given in the input, never the translated form.
" + SteelAndPlaceholderRules + @"

Role → material inference:
- Pile Cap / Footing / Foundation / Mat / Raft     → Reinforced concrete EPD
- Shear Wall / Core Wall / Retaining Wall          → Reinforced concrete EPD
- Slab on Grade / SOG / Topping Slab               → Reinforced concrete EPD
- Rebar / Reinforcing Bar                          → Steel reinforcement bar EPD (B500B)
- Bar Joist / Open Web Joist                       → Steel structural EPD (cold-formed)
- HSS / RHS / SHS / Wide Flange / W / UC          → Steel structural EPD
- Glulam / GLT                                     → Glued laminated timber EPD
- CLT / Cross-Laminated                            → Cross laminated timber EPD
- LVL / PSL                                        → Engineered timber EPD

Return ONLY a JSON array with no surrounding text.";

        #endregion

        #region IDisposable

        /// <summary>
        /// Releases the streaming client shared by both paths.
        /// </summary>
        public void Dispose()
        {
            _client?.Dispose();
        }

        #endregion
    }
}
