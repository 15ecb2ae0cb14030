using Newtonsoft.Json;
using BrasaVan.AI.Mapping;
using BrasaVan.CarbonMapping.ViewModels;
using BrasaVan.Sustainability.Contracts.Domain;
using BrasaVan.Sustainability.Matching;
using BrasaVan.Sustainability.Services;

namespace BrasaVan.WPF.Services;

/// <summary>Binds Zaki's <see cref="MappingImprovementService"/> to the mapping table and the stores behind
/// it. Every read, restage and revert runs on the UI thread, because that is where the view models and
/// their collections live. Nothing is persisted until <see cref="Commit"/>.</summary>
public sealed class RevitMappingImprovementHost : IMappingImprovementHost
{
    private readonly MaterialMappingViewModel _table;
    private readonly CarbonMappingService _service;
    private readonly LayerMaterialOverrideService? _layers;
    private readonly Func<CarbonMaterialMapping, Task<IReadOnlyList<CarbonAlternative>>> _carbonAlternatives;
    private readonly Func<CarbonMaterialMapping, Task<IReadOnlyList<CostAlternative>>> _costAlternatives;
    /// <summary>
    /// Counts Saves and Restores since the last Commit, which hands the count to the table.
    /// </summary>
    private int _changesSinceCommit;

    /// <summary>Row keys of layer rows start with this prefix; everything else is a family type row keyed
    /// by its <see cref="CarbonMaterialMapping.MappingKey"/>.</summary>
    private const string LayerPrefix = "L|";

    /// <summary>Gap Closer results by the row key they were computed for, consumed by the matching
    /// <see cref="Save"/>.</summary>
    private readonly Dictionary<string, CarbonMaterialMapping> _gapPicks = new(StringComparer.OrdinalIgnoreCase);

    // Staged alternatives by the call that will Save them, so Save can never apply a record the user was
    // not asked about: the pick is looked up rather than re-derived from the candidate it came from.
    private readonly Dictionary<string, CarbonAlternative> _carbonPicks = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, CostAlternative> _costPicks = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The alternative choosers are the ones the table's own Pick button uses, so an alternative
    /// staged here is one the user could have chosen there, with its reasons and review flag unchanged.</summary>
    public RevitMappingImprovementHost(
        MaterialMappingViewModel table, CarbonMappingService service,
        Func<CarbonMaterialMapping, Task<IReadOnlyList<CarbonAlternative>>> carbonAlternatives,
        Func<CarbonMaterialMapping, Task<IReadOnlyList<CostAlternative>>> costAlternatives,
        LayerMaterialOverrideService? layers = null)
    {
        _table = table;
        _service = service;
        _layers = layers;
        _carbonAlternatives = carbonAlternatives;
        _costAlternatives = costAlternatives;
    }

    /// <summary>Every row Zaki sees: the type-level rows first, then the layer rows. A type row whose type
    /// has layer rows is marked as layered, so proposals for it go to the layer's own override.</summary>
    public IReadOnlyList<MappingRowFacts> Rows() => OnUi(() =>
    {
        // Keys of every type that has layer rows, built with the same BuildKey as the type rows'
        // MappingKey and compared case-insensitively.
        var layered = new HashSet<string>(
            _table.UnifiedRows.OfType<LayerMappingRow>().Select(l => CarbonMaterialMapping.BuildKey(l.FamilyName, l.FamilyTypeName)),
            StringComparer.OrdinalIgnoreCase);

        var rows = FamilyRows().Select(r => Facts(r, layered.Contains(r.MappingKey))).ToList();
        // Layer rows are listed only when there is a layer store, since SaveLayer and Restore
        // write through it.
        if (_layers != null)
            rows.AddRange(_table.UnifiedRows.OfType<LayerMappingRow>().Select(LayerFacts));
        return rows;
    });

    /// <summary>Runs the table's auto-map on the rows asked about, type rows and layer rows apart, and
    /// stages every usable result as the candidate for its row.</summary>
    public async Task<IReadOnlyDictionary<string, MappingCandidate>> FindCandidatesAsync(
        IReadOnlyList<MappingRowFacts> rows, CancellationToken ct)
    {
        var found = new Dictionary<string, MappingCandidate>(StringComparer.OrdinalIgnoreCase);
        // No auto-map or nothing asked gives an empty answer, and the staged gap picks are left as
        // they are.
        if (_table.RequestAutoMap == null || rows.Count == 0) return found;

        // The stubs the gap closer scores are clones of the live rows, so it never touches the table.
        var stubs = OnUi(() => rows
            .Where(r => !IsLayerKey(r.RowKey))
            .Select(r => FindRow(r.RowKey))
            .Where(row => row != null)
            .Select(row => Clone(row!.GetMapping()))
            .ToList());

        // Staged choices from a previous ask are stale the moment the table changes; they are rebuilt
        // from this one's results, so a Save can only ever apply a record the user was asked about now.
        _gapPicks.Clear();

        if (stubs.Count > 0)
        {
            // A null answer counts as no results, and null entries are skipped.
            var results = await _table.RequestAutoMap(stubs) ?? Enumerable.Empty<CarbonMaterialMapping>();
            foreach (var result in results.Where(r => r != null))
            {
                var candidate = GapCandidate(result);
                if (candidate == null) continue;

                // Type rows are keyed by the result's MappingKey, so a result can only be saved if
                // auto-map kept the stub's family and type.
                _gapPicks[result.MappingKey] = result;
                found[result.MappingKey] = candidate;
            }
        }

        // Layer rows get the same treatment, keyed back to their "L|" row and carrying the layer identity
        // so Save can write the result into the layer's override rather than the type-level mapping.
        var layerRows = rows.Where(r => IsLayerKey(r.RowKey)).ToList();
        if (layerRows.Count > 0)
        {
            // Rows whose layer has left the table are dropped here and get no candidate.
            var byLayerKey = OnUi(() => layerRows
                .Select(r => (Row: r, Layer: FindLayer(r.RowKey)))
                .Where(x => x.Layer != null).ToList());

            // Layers of one type that share a material collapse into one stub, so auto-map scores
            // each family, type and material once. The loop at the end hands the same result to
            // every row in the group.
            var layerStubs = byLayerKey
                .GroupBy(x => LayerLookupKey(x.Layer!), StringComparer.OrdinalIgnoreCase)
                .Select(g => LayerStub(g.First().Layer!))
                .ToList();

            var results = await _table.RequestAutoMap(layerStubs) ?? Enumerable.Empty<CarbonMaterialMapping>();
            foreach (var result in results.Where(r => r != null))
            {
                // This key matches LayerLookupKey only because LayerStub copies the layer's
                // RevitMaterialName into OriginalRevitMaterialName. A result whose family, type or
                // material differs from its stub matches no row below and is dropped.
                var layerKey = $"{result.FamilyName}|{result.FamilyTypeName}|{result.OriginalRevitMaterialName}";
                var candidate = GapCandidate(result);
                if (candidate == null) continue;

                // Never propose a record that must not be applied to this layer.
                var stub = layerStubs.FirstOrDefault(s =>
                    string.Equals($"{s.FamilyName}|{s.FamilyTypeName}|{s.OriginalRevitMaterialName}", layerKey, StringComparison.OrdinalIgnoreCase));
                // The result's class wins; the stub's is used only when the result has none.
                var materialClass = result.MaterialClass ?? stub?.MaterialClass;
                // Without a matching stub the category is null and the volume 0.
                if (NonMaterial.ReasonNotToApply(materialClass, result.OriginalRevitMaterialName, stub?.Category, result.CarbonUnit, stub?.TotalVolumeM3 ?? 0, true) != null) continue;

                foreach (var x in byLayerKey.Where(x => string.Equals(LayerLookupKey(x.Layer!), layerKey, StringComparison.OrdinalIgnoreCase)))
                {
                    _gapPicks[x.Row.RowKey] = result;
                    found[x.Row.RowKey] = candidate;
                }
            }
        }

        return found;
    }

    /// <summary>The candidate for a gap the gap closer filled, or nothing when the result carries no
    /// carbon factor or is not a suggestion. No change figures here: a gap candidate's factor and cost
    /// are what the found entry has rather than a change over something already there.</summary>
    private static MappingCandidate? GapCandidate(CarbonMaterialMapping result)
    {
        // A zero or negative factor is no fill. Any other result that is not a DatabaseMatch is also
        // dropped, which leaves the row out of the answer and out of _gapPicks.
        if (result.EmbodiedCarbonKgCo2eM3 <= 0) return null;
        if (MappingStatus.Carbon(result) != MappingState.DatabaseMatch) return null;

        return new MappingCandidate
        {
            Record = result.MaterialDataName,
            Database = result.DatabaseSource,
            Unit = result.CarbonUnit,
            Factor = result.EmbodiedCarbonKgCo2eM3,
            Score = result.CarbonConfidence,
            NeedsReview = result.CarbonNeedsReview,
            ReviewReason = result.CarbonReviewReason,
            Notes = result.CarbonReviewReason,
        };
    }

    // ------------------------------------------------------------------
    // Alternatives: the same roster Pick opens, per row, on request.
    // ------------------------------------------------------------------

    /// <summary>The alternatives Pick offers, per row, for the given goal. Every one is staged, so Save
    /// applies exactly the record the user was shown.</summary>
    public async Task<IReadOnlyDictionary<string, IReadOnlyList<MappingCandidate>>> FindAlternativesAsync(
        IReadOnlyList<MappingRowFacts> rows, MappingGoal goal, CancellationToken ct)
    {
        var found = new Dictionary<string, IReadOnlyList<MappingCandidate>>(StringComparer.OrdinalIgnoreCase);
        // Both rosters are cleared on every ask, whatever the goal, so a pick staged by an earlier
        // carbon ask cannot be saved after a cost ask; Save then throws Gone.
        _carbonPicks.Clear();
        _costPicks.Clear();

        foreach (var facts in rows)
        {
            // Cancellation is checked only between rows; the chooser calls take no token, so a row
            // already being fetched finishes first.
            ct.ThrowIfCancellationRequested();
            // Layer rows become a fresh mapping built from their override and type rows a clone,
            // so the choosers never hold a live object.
            var mapping = OnUi(() => IsLayerKey(facts.RowKey)
                ? FindLayer(facts.RowKey) is { } layer ? LayerAsMapping(layer) : null
                : FindRow(facts.RowKey) is { } row ? Clone(row.GetMapping()) : null);
            // A row no longer in the table gets no entry.
            if (mapping == null) continue;

            IReadOnlyList<MappingCandidate> candidates = goal == MappingGoal.LowerCarbon
                ? (await _carbonAlternatives(mapping)).Select(a => CarbonCandidate(facts.RowKey, mapping, a)).ToList()
                : (await _costAlternatives(mapping)).Select(a => CostCandidate(facts.RowKey, mapping, a)).ToList();

            found[facts.RowKey] = candidates;
        }

        return found;
    }

    /// <summary>The change is the factor difference times the row's quantity in the record's unit. A record
    /// in another unit than the row's has no number to give.</summary>
    private MappingCandidate CarbonCandidate(string rowKey, CarbonMaterialMapping now, CarbonAlternative a)
    {
        var m = a.Record;
        var candidate = new MappingCandidate
        {
            Goal = MappingGoal.LowerCarbon,
            Record = m.Name, RecordId = m.RecordIdentifier, Database = m.Source, Unit = m.CarbonUnit,
            Factor = m.EmbodiedCarbon,
            Score = a.Score,
            NeedsReview = a.NeedsReview,
            ReviewReason = a.ReviewReason,
            Notes = CarbonNotes(now, a),
        };

        // QuantityIn trims and lowercases, so " kgCO2e/M3 " reads the volume; an unknown unit
        // gives 0.
        var quantity = QuantityIn(now, m.CarbonUnit);
        // Example: the row is 300 kgCO2e/m3 over 12.5 m³ and the alternative is 240 kgCO2e/m3, so
        // the change is (240 − 300) × 12.5 = −750 kg. The unit check is case-insensitive but not
        // trimmed, unlike QuantityIn. With no quantity the change stays unset.
        if (quantity > 0 && string.Equals(now.CarbonUnit, m.CarbonUnit, StringComparison.OrdinalIgnoreCase))
            candidate.CarbonChangeKg = (m.EmbodiedCarbon - now.EmbodiedCarbonKgCo2eM3) * quantity;

        // The pick key leaves out RecordId, so two alternatives with the same name, database and
        // unit share one entry, and the later one is what Save applies.
        _carbonPicks[PickKey(rowKey, candidate)] = a;
        return candidate;
    }

    /// <summary>Cost is money per m³, so the change is the unit difference times the whole volume.</summary>
    private MappingCandidate CostCandidate(string rowKey, CarbonMaterialMapping now, CostAlternative a)
    {
        var p = a.Product;
        var candidate = new MappingCandidate
        {
            Goal = MappingGoal.LowerCost,
            CostProduct = p.Name, CostSource = p.Source, CostEurPerM3 = p.PriceEurM3,
            RecordId = p.Sku,
            Score = a.Score,
        };

        // Example: 120 €/m³ now and 95 €/m³ offered over 40 m³ gives (95 − 120) × 40 = −1000 €.
        // With no current cost the change is the whole offered price times the volume; with no
        // volume it stays unset.
        if (now.TotalVolumeM3 > 0)
            candidate.CostChangeEur = (p.PriceEurM3 - now.CostEurM3) * now.TotalVolumeM3;

        _costPicks[PickKey(rowKey, candidate)] = a;
        return candidate;
    }

    /// <summary>The staged pick is the candidate's identity as the model carried it, so the strings it
    /// stores must round-trip untouched: trimming one would make every Save a miss and apply nothing.</summary>
    private static string PickKey(string rowKey, MappingCandidate c) =>
        $"{rowKey}|{c.Goal}|{c.Record}|{c.Database}|{c.Unit}|{c.CostProduct}|{c.CostSource}";

    /// <summary>Why an alternative may need a second look: its review reason, a lower score than the
    /// current record's, or a different EPD standard.</summary>
    private static string CarbonNotes(CarbonMaterialMapping now, CarbonAlternative a)
    {
        var reasons = new List<string>();
        // Trimmed and closed with one period, so "Check density." and "Check density" read alike.
        if (a.NeedsReview && !string.IsNullOrWhiteSpace(a.ReviewReason))
            reasons.Add(a.ReviewReason.TrimEnd('.') + '.');

        var nowScore = now.CarbonConfidence;
        // A current score of 0 counts as no score, so no comparison note.
        if (nowScore > 0 && a.Score < nowScore)
            reasons.Add($"Its match score ({a.Score:0.00}) is lower than the current record's ({nowScore:0.00}).");

        var wasInventory = now.EpdStage;
        var endsInventory = a.Record.EpdStage;
        // Stages compare ordinally and case-sensitively; a blank or "Unknown" stage on either side
        // gives no note.
        if (!string.IsNullOrWhiteSpace(wasInventory) &&
            !string.IsNullOrWhiteSpace(endsInventory) &&
            wasInventory != "Unknown" && endsInventory != "Unknown" &&
            wasInventory != endsInventory)
            reasons.Add($"Different EPD standard ({endsInventory} instead of {wasInventory}), so the two are not directly comparable.");

        // No reasons gives an empty string.
        return string.Join(" ", reasons);
    }

    /// <summary>The mapping's quantity in the unit a factor is per: volume, area, mass or length. An
    /// unrecognised unit has no number.</summary>
    private static double QuantityIn(CarbonMaterialMapping m, string unit) => (unit ?? "").Trim().ToLowerInvariant() switch
    {
        "kgco2e/m3" => m.TotalVolumeM3,
        "kgco2e/m2" => m.TotalAreaM2,
        "kgco2e/kg" => m.TotalMassKg,
        "kgco2e/m" => m.TotalLengthM,
        _ => 0.0,
    };

    /// <summary>
    /// A JSON string rather than the object, so later Saves on the live object cannot alter the
    /// snapshot.
    /// </summary>
    public object Capture(string rowKey) => OnUi(() =>
        JsonConvert.SerializeObject(IsLayerKey(rowKey) ? (object)Layer(rowKey).GetOverride() : Row(rowKey).GetMapping()));

    public Task Save(string rowKey, MappingCandidate candidate)
    {
        OnUi(() =>
        {
            if (IsLayerKey(rowKey))
            {
                SaveLayer(rowKey, candidate);
                return;
            }

            var row = Row(rowKey);
            var mapping = row.GetMapping();
            // Each lookup is an argument evaluated before its apply, so a pick that is gone throws
            // before the live mapping is touched: nothing is upserted, stamped or counted.
            switch (candidate.Goal)
            {
                case MappingGoal.LowerCarbon: ApplyCarbonRecord(mapping, Pick(_carbonPicks, rowKey, candidate));
                    break;
                case MappingGoal.LowerCost: ApplyCostProduct(mapping, Pick(_costPicks, rowKey, candidate));
                    break;
                // Any goal other than Carbon or Cost is treated as a gap fill, which must have
                // been staged by the latest FindCandidatesAsync for this exact row key.
                default: ApplyGapResult(mapping, GapPick(rowKey));
                    break;
            }

            // Stamped in UTC; layer saves are stamped in SaveLayer instead.
            mapping.MappedAt = DateTime.UtcNow;
            _service.UpsertMapping(mapping, "ai");
            row.RefreshAll();
            _changesSinceCommit++;
        });
        // The work has already run synchronously on the UI thread when the completed task returns.
        return Task.CompletedTask;
    }

    /// <summary>The record the user was shown for this row and goal, or nothing to save. Never derived
    /// from the candidate alone: that is the model's own text.</summary>
    private static T Pick<T>(Dictionary<string, T> picks, string rowKey, MappingCandidate c)
        where T : class => picks.TryGetValue(PickKey(rowKey, c), out var pick) ? pick : throw Gone();

    /// <summary>The result Zaki's gap closer computed for this row, or nothing to save.</summary>
    private CarbonMaterialMapping GapPick(string rowKey) =>
        _gapPicks.TryGetValue(rowKey, out var result) ? result : throw Gone();

    private static Exception Gone() =>
        new InvalidOperationException("The proposed record is no longer available. Ask for the improvements again.");

    /// <summary>Writes the gap closer's result onto a mapping: record, factor, provenance, cost and
    /// scores.</summary>
    private static void ApplyGapResult(CarbonMaterialMapping m, CarbonMaterialMapping result)
    {
        m.MaterialDataName = result.MaterialDataName;
        m.DatabaseSource = result.DatabaseSource;
        m.EmbodiedCarbonKgCo2eM3 = result.EmbodiedCarbonKgCo2eM3;
        m.CarbonUnit = result.CarbonUnit;
        m.EpdStage = result.EpdStage;
        m.GwpFossil = result.GwpFossil;
        m.GwpBiogenic = result.GwpBiogenic;
        m.MatchedRecordId = result.MatchedRecordId;
        m.GwpLuluc = result.GwpLuluc;
        m.Density = result.Density;
        m.Source = result.Source;
        m.Confidence = result.Confidence;
        m.Notes = result.Notes;
        m.CostEurM3 = result.CostEurM3;
        m.CostSource = result.CostSource;
        m.CostSku = result.CostSku;
        m.CostProductName = result.CostProductName;
        m.CostConfidence = result.CostConfidence;
        m.CostReasoning = result.CostReasoning;
        m.CarbonReasoning = result.CarbonReasoning;
        m.CarbonScoreBasis = result.CarbonScoreBasis;
        m.CarbonNeedsReview = result.CarbonNeedsReview;
        m.CarbonReviewReason = result.CarbonReviewReason;
    }

    /// <summary>An alternative EPD record staged by the picker. This is what Pick's Select applies:
    /// identity, factor, provenance and scores, nothing else of the record; it carries no cost of its
    /// own, so a user's cost is left untouched.</summary>
    private static void ApplyCarbonRecord(CarbonMaterialMapping m, CarbonAlternative a)
    {
        var rec = a.Record;
        m.MaterialDataName = rec.Name;
        m.EmbodiedCarbonKgCo2eM3 = rec.EmbodiedCarbon;
        // The factor's unit travels with the record.
        m.CarbonUnit = rec.CarbonUnit ?? "kgCO2e/m3";
        m.TakeRecordProvenance(rec);
        // A record without density keeps the mapping's.
        if (rec.Density > 0) m.Density = rec.Density;
        m.Source = MappingSource.Database;
        // The factor now comes from the record, so the manual-override flag is cleared.
        m.EmbodiedCarbonOverridden = false;
        m.Confidence = a.Score;
        m.CarbonScoreBasis = "rank-v2";
        m.CarbonNeedsReview = a.NeedsReview;
        m.CarbonReviewReason = a.ReviewReason;
        m.CarbonReasoning =
            $"Chosen by the user from the alternatives Zaki showed, match score {a.Score:0.00}.";
    }

    /// <summary>A specific supplier's product from the cost alternatives.</summary>
    private static void ApplyCostProduct(CarbonMaterialMapping m, CostAlternative a)
    {
        var product = a.Product;
        m.CostEurM3 = product.PriceEurM3;
        m.CostSource = product.Source;
        m.CostSku = product.Sku;
        m.CostProductName = product.Name;
        m.CostConfidence = a.Score;
        // The cost now comes from the product, so the manual-override flag is cleared.
        m.CostOverridden = false;
        m.CostReasoning =
            $"Chosen by the user from the alternatives Zaki showed, cost score {a.Score:0.00}.";
    }

    public Task Restore(string rowKey, object captured)
    {
        OnUi(() =>
        {
            if (IsLayerKey(rowKey))
            {
                var layer = Layer(rowKey);
                var restored = layer.GetOverride();
                // The captured value must be the string Capture returned for the same row key: a
                // layer key holds an override, a type key a mapping. Its values are written onto
                // the live object before the upsert.
                JsonConvert.PopulateObject((string)captured, restored);
                _layers!.UpsertOverride(restored);
                layer.RefreshAll();
                _changesSinceCommit++;
                return;
            }

            var row = Row(rowKey);
            var mapping = row.GetMapping();
            JsonConvert.PopulateObject((string)captured, mapping);
            // Upserted with the "manual" tag, where Save uses "ai".
            _service.UpsertMapping(mapping, "manual");
            row.RefreshAll();
            // Restores count as changes too, so an apply followed by its undo reports two on
            // Commit.
            _changesSinceCommit++;
        });
        return Task.CompletedTask;
    }

    /// <summary>Zaki's <c>IMappingImprovementHost.Commit</c>, fired once after the whole batch. Both
    /// stores hold their entries in memory until saved, so without this nothing Zaki applies would be
    /// persisted; the table is told how many mappings the assistant changed.</summary>
    public Task Commit()
    {
        OnUi(() =>
        {
            _service.Save();
            _layers?.Save();
            _table.NoteMappingsChangedByAssistant(_changesSinceCommit);
            // Reset only after both saves return; if one throws, the count carries over to the
            // next Commit.
            _changesSinceCommit = 0;
        });
        return Task.CompletedTask;
    }

    // ------------------------------------------------------------------
    // Layer rows: the same read/capture/apply operations against the layer's override.
    // ------------------------------------------------------------------

    private static bool IsLayerKey(string? rowKey) =>
        rowKey != null && rowKey.StartsWith(LayerPrefix, StringComparison.Ordinal);

    /// <summary>
    /// Row keys are "L|" plus the layer's MappingKey, matched case-insensitively here, while
    /// IsLayerKey checks the prefix case-sensitively.
    /// </summary>
    private LayerMappingRow? FindLayer(string rowKey) =>
        _table.UnifiedRows.OfType<LayerMappingRow>().FirstOrDefault(l =>
            string.Equals(LayerPrefix + l.MappingKey, rowKey, StringComparison.OrdinalIgnoreCase));

    private LayerMappingRow Layer(string rowKey) => FindLayer(rowKey) ??
        throw new InvalidOperationException("The layer row is no longer in the table.");

    /// <summary>
    /// Not unique per layer: layers of one type that share a material share this key.
    /// </summary>
    private static string LayerLookupKey(LayerMappingRow l) =>
        $"{l.FamilyName}|{l.FamilyTypeName}|{l.RevitMaterialName}";

    private static CarbonMaterialMapping LayerAsMapping(LayerMappingRow l)
    {
        var ov = l.GetOverride();
        return new CarbonMaterialMapping
        {
            FamilyName = ov.FamilyName,
            FamilyTypeName = ov.FamilyTypeName,
            OriginalRevitMaterialName = ov.OriginalLayerMaterialName,
            MaterialClass = l.MaterialClass,
            Category = l.Category,
            MaterialDataName = ov.MaterialDataName,
            DatabaseSource = ov.DatabaseSource,
            EmbodiedCarbonKgCo2eM3 = ov.EmbodiedCarbonKgCo2eM3,
            CarbonUnit = ov.CarbonUnit,
            EpdStage = ov.EpdStage,
            Density = ov.Density,
            CostEurM3 = ov.CostEurM3,
            CostSource = ov.CostSource,
            CostProductName = ov.CostProductName,
            CostSku = ov.CostSku,
            CostConfidence = ov.CostConfidence,
            CarbonConfidence = ov.CarbonConfidence,
            GwpFossil = ov.GwpFossil,
            GwpBiogenic = ov.GwpBiogenic,
            GwpLuluc = ov.GwpLuluc,
            MatchedRecordId = ov.MatchedRecordId,
            CarbonScoreBasis = ov.CarbonScoreBasis,
            CarbonNeedsReview = ov.CarbonNeedsReview,
            CarbonReviewReason = ov.CarbonReviewReason,
            CarbonReasoning = ov.CarbonReasoning,
            CostReasoning = ov.CostReasoning,
            CostOverridden = ov.CostOverridden,
            Source = ov.Source,
            InstanceCount = ov.InstanceCount,
            TotalVolumeM3 = ov.TotalVolumeM3,
            TotalAreaM2 = ov.TotalAreaM2,
            TotalLengthM = ov.TotalLengthM,
            TotalMassKg = ov.TotalMassKg,
        };
    }

    /// <summary>The mapping stub Zaki's gap closer works from: the layer's identity, class, category and
    /// volume; carries no record yet.</summary>
    private static CarbonMaterialMapping LayerStub(LayerMappingRow l) => new()
    {
        FamilyName = l.FamilyName,
        FamilyTypeName = l.FamilyTypeName,
        OriginalRevitMaterialName = l.RevitMaterialName,
        MaterialClass = l.MaterialClass,
        Category = l.Category,
        TotalVolumeM3 = l.VolumeM3,
    };

    private void SaveLayer(string rowKey, MappingCandidate candidate)
    {
        var layer = Layer(rowKey);
        var ov = layer.GetOverride();
        // A detached copy: applying to it changes nothing until the fields below are copied back
        // onto the override.
        var mapping = LayerAsMapping(layer);

        switch (candidate.Goal)
        {
            case MappingGoal.LowerCarbon: ApplyCarbonRecord(mapping, Pick(_carbonPicks, rowKey, candidate));
                break;
            case MappingGoal.LowerCost: ApplyCostProduct(mapping, Pick(_costPicks, rowKey, candidate));
                break;
            default: ApplyGapResult(mapping, GapPick(rowKey));
                break;
        }

        // Only the fields a mapping acts on go back into the layer; its placement and instance counts
        // are Revit's, not the assistant's, and must survive the write.
        ov.MaterialDataName = mapping.MaterialDataName;
        ov.DatabaseSource = mapping.DatabaseSource;
        ov.EmbodiedCarbonKgCo2eM3 = mapping.EmbodiedCarbonKgCo2eM3;
        ov.CarbonUnit = mapping.CarbonUnit;
        ov.EpdStage = mapping.EpdStage;
        ov.GwpFossil = mapping.GwpFossil;
        ov.GwpBiogenic = mapping.GwpBiogenic;
        ov.MatchedRecordId = mapping.MatchedRecordId;
        ov.GwpLuluc = mapping.GwpLuluc;
        // A record without density leaves the layer's existing density in place.
        if (mapping.Density > 0) ov.Density = mapping.Density;
        ov.CarbonConfidence = mapping.CarbonConfidence;
        ov.CarbonScoreBasis = mapping.CarbonScoreBasis;
        ov.CarbonNeedsReview = mapping.CarbonNeedsReview;
        ov.CarbonReviewReason = mapping.CarbonReviewReason;
        ov.CarbonReasoning = mapping.CarbonReasoning;

        // A layer whose cost the user overrode keeps that cost on a gap fill or carbon pick; a cost
        // pick clears CostOverridden on the copy, so it is applied and the flag carried back.
        // A zero cost in the result never clears the layer's cost.
        if (!mapping.CostOverridden && mapping.CostEurM3 > 0)
        {
            ov.CostEurM3 = mapping.CostEurM3;
            ov.CostSource = mapping.CostSource;
            ov.CostSku = mapping.CostSku;
            ov.CostProductName = mapping.CostProductName;
            ov.CostConfidence = mapping.CostConfidence;
            ov.CostReasoning = mapping.CostReasoning;
            ov.CostOverridden = mapping.CostOverridden;
        }

        ov.Source = mapping.Source;
        ov.MappedAt = DateTime.UtcNow;
        _layers!.UpsertOverride(ov);

        layer.RefreshAll();
        _changesSinceCommit++;
    }

    /// <summary>A layer row's facts, read from the layer's override and the row's own state.</summary>
    private static MappingRowFacts LayerFacts(LayerMappingRow l)
    {
        var m = LayerAsMapping(l);

        return new MappingRowFacts
        {
            RowKey = LayerPrefix + l.MappingKey,
            // The layer's position in its type is part of the name, so repeated layers of the same type
            // are never confused with each other when Zaki's suggestions come back.
            Material = string.IsNullOrWhiteSpace(l.RevitMaterialName)
                ? $"{l.FamilyName}: {l.FamilyTypeName}, layer {l.LayerIndex + 1}"
                : $"{l.RevitMaterialName} ({l.FamilyName}: {l.FamilyTypeName}, layer {l.LayerIndex + 1})",
            Category = m.Category,
            MaterialClass = m.MaterialClass,
            Family = m.FamilyName,
            TypeName = m.FamilyTypeName,
            Carbon = l.CarbonState,
            Record = m.MaterialDataName,
            Database = m.DatabaseSource,
            Unit = m.CarbonUnit,
            Confidence = l.CarbonConfidenceValue,
            NeedsReview = l.GetOverride().CarbonNeedsReview,
            ReviewReason = l.GetOverride().CarbonReviewReason,
            NowFactor = l.ECI,
            NowCarbonKg = l.ECI * QuantityIn(m, l.CarbonUnit),
            NowCostEur = l.CostEurM3 * m.TotalVolumeM3,
            NowCostEurPerM3 = l.CostEurM3,
            NowCostProduct = l.CostProductName,
            NowCostSource = l.CostSourceName,
            ElementCount = m.InstanceCount,
            VolumeM3 = m.TotalVolumeM3,
            IsLayered = false,
        };
    }

    /// <summary>The family type rows of the table.</summary>
    private IEnumerable<FamilyMappingRow> FamilyRows() => _table.UnifiedRows.OfType<FamilyMappingRow>();

    private FamilyMappingRow? FindRow(string rowKey) =>
        FamilyRows().FirstOrDefault(r => string.Equals(r.MappingKey, rowKey, StringComparison.OrdinalIgnoreCase));

    private FamilyMappingRow Row(string rowKey) => FindRow(rowKey) ??
        throw new InvalidOperationException("The mapping row is no longer in the table.");

    private static MappingRowFacts Facts(FamilyMappingRow row, bool isLayered)
    {
        var m = row.GetMapping();
        return new MappingRowFacts
        {
            RowKey = m.MappingKey,
            Material = string.IsNullOrWhiteSpace(m.OriginalRevitMaterialName)
                ? m.FamilyName + ": " + m.FamilyTypeName : m.OriginalRevitMaterialName,
            Category = m.Category,
            MaterialClass = m.MaterialClass,
            Family = m.FamilyName,
            TypeName = m.FamilyTypeName,
            Carbon = MappingStatus.Carbon(m),
            Record = m.MaterialDataName,
            Database = m.DatabaseSource,
            Unit = m.CarbonUnit,
            Confidence = m.CarbonConfidence,
            NeedsReview = m.CarbonNeedsReview,
            ReviewReason = m.CarbonReviewReason,
            NowFactor = m.EmbodiedCarbonKgCo2eM3,
            NowCarbonKg = m.EmbodiedCarbonKgCo2eM3 * QuantityIn(m, m.CarbonUnit),
            NowCostEur = m.CostEurM3 * m.TotalVolumeM3,
            NowCostEurPerM3 = m.CostEurM3,
            NowCostProduct = m.CostProductName,
            NowCostSource = m.CostSource,
            ElementCount = m.InstanceCount,
            VolumeM3 = m.TotalVolumeM3,
            IsLayered = isLayered,
        };
    }

    /// <summary>
    /// A JSON round trip gives a deep copy of the serialized properties, so auto-map can change the
    /// stub freely; whatever Newtonsoft does not serialize is not carried over.
    /// </summary>
    private static CarbonMaterialMapping Clone(CarbonMaterialMapping m) =>
        JsonConvert.DeserializeObject<CarbonMaterialMapping>(JsonConvert.SerializeObject(m))!;

    /// <summary>The view models are owned by the UI thread; Zaki's worker is not, so its calls are
    /// marshalled there.</summary>
    private static T OnUi<T>(Func<T> work)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // Runs inline when there is no WPF application or the caller already owns the dispatcher.
        if (dispatcher == null || dispatcher.CheckAccess()) return work();
        // Invoke blocks the worker until the work is done and rethrows its exception, so Gone and
        // the missing-row errors reach the caller.
        return dispatcher.Invoke(work);
    }

    private static void OnUi(Action work) => OnUi<object?>(() => { work(); return null; });
}
