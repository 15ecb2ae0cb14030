/*
 * Turns a set of mapping rows into a MappingExportModel with header counts and totals, one summary
 * per status kind, and one block of rows per category. Build drops null rows and asks
 * MappingCategoryTotals once for the category totals and the per-type carbon. It also derives
 * layer densities, prices and counts and packs them into an ExportContext, which BuildSources,
 * BuildCategories and ToExportRow all read, so every block quotes the same figures. Every
 * percentage divides by a total taken from this same row set. Prices pass through the optional
 * costToDisplay converter just before use, and a row whose price is zero or below adds nothing to
 * any cost.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BrasaVan.CarbonMapping.ViewModels;
using BrasaVan.Sustainability.Contracts.Domain;
using BrasaVan.Sustainability.Contracts.Units;
using BrasaVan.Sustainability.Matching;
using BrasaVan.Sustainability.Services;

namespace BrasaVan.CarbonMapping.Export
{
    public static class MappingExportBuilder
    {
        /// <summary>
        /// These labels are shown in the export. StatusEstimate is also compared against a row's
        /// stored carbon source name in CarbonSourceName, so changing its text changes that match.
        /// </summary>
        public const string StatusDatabase = "Database match";
        public const string StatusOverride = "Override";
        public const string StatusEstimate = "Class estimate";
        public const string StatusNoMatch = "No match";

        /// <summary>
        /// Any kind other than the three named ones, Unmapped included, is labelled "No match".
        /// </summary>
        public static string StatusLabel(MappingStatusKind kind)
        {
            switch (kind)
            {
                case MappingStatusKind.Verified: return StatusDatabase;
                case MappingStatusKind.Override: return StatusOverride;
                case MappingStatusKind.ClassAverage: return StatusEstimate;
                default: return StatusNoMatch;
            }
        }

        /// <summary>
        /// A null rows argument is read as empty, a null project name becomes empty, a null or
        /// empty currency symbol becomes "€", and a missing converter leaves prices as they are.
        /// The model's header is filled before BuildSources runs, because BuildSources reads
        /// model.TotalVolumeM3.
        /// </summary>
        public static MappingExportModel Build(IEnumerable<IMappingRow> rows, string projectName,
            DateTime exportedAt, string currencySymbol, Func<double, double> costToDisplay = null)
        {
            // Null rows are removed here so that later type tests and counts need no null checks.
            var all = (rows ?? Enumerable.Empty<IMappingRow>()).Where(r => r != null).ToList();
            costToDisplay = costToDisplay ?? (v => v);
            var typeRows = all.OfType<FamilyMappingRow>().ToList();
            // The per-category totals come from the analysis. Their sums below give the header's
            // element, volume, carbon and identified counts.
            var totals = MappingCategoryTotals.Compute(all, false);
            var carbons = MappingCategoryTotals.TypeCarbons(all);
            // The constructor takes only the carbons, layered keys, layer counts and export time,
            // so the layer densities and costs are set through the initializer.
            var context = new ExportContext(carbons,
                MappingCategoryTotals.LayeredTypeKeys(all), LayerCounts(all), exportedAt)
                {
                    LayerDensities = LayerDensities(all),
                    LayerCosts = LayerCosts(all),
                };
            // This sum is the denominator of every carbon percentage in the sources block, the
            // category blocks and the rows.
            double totalCarbon = totals.Sum(t => t.TotalCarbonKgCo2e);

            var model = new MappingExportModel
            {
                ProjectName = projectName ?? string.Empty,
                ExportedAt = exportedAt,
                CurrencySymbol = string.IsNullOrEmpty(currencySymbol) ? "€" : currencySymbol,
                TotalRows = all.Count,
                TypeRows = typeRows.Count,
                InstanceRows = all.Count(r => r is InstanceMappingRow),
                LayerRows = all.Count(r => r is LayerMappingRow),
                HeaderCountText = MappingSummaryText.ElementTypes(typeRows.Count),
                TotalElements = totals.Sum(t => t.ElementCount),
                TotalVolumeM3 = totals.Sum(t => t.VolumeM3),
                TotalCarbonKgCo2e = totalCarbon,
                CarbonIdentifiedElements = totals.Sum(t => t.CarbonIdentifiedElementCount),
                CostIdentifiedElements = totals.Sum(t => t.CostIdentifiedElementCount),
                RowsNeedingReview = all.Count(r => !string.IsNullOrEmpty(r.CarbonReviewText)),
            };
            var coverage = MappingCategoryTotals.TypeCoverage(all);
            model.TypeCoverage = coverage;
            model.IdentifiedSummaryText = MappingSummaryText.Matched(coverage);
            model.EstimateVolumeText = MappingSummaryText.ClassAverages(coverage);
            model.PriceCoverageText = MappingSummaryText.PriceCoverage(coverage);

            // BuildSources runs first. BuildCategories then sets model.TotalCost from its own
            // per-category sums.
            BuildSources(model, all, typeRows, totalCarbon, carbons, costToDisplay, context);
            BuildCategories(model, all, totals, totalCarbon, costToDisplay, context);
            return model;
        }

        // Percentages are shares of this same export's totals, not of the live
        // page, so a block's rows and footer always reconcile to 100%.
        // Quantities come from the type rows: the layer rows carry none, and
        // adding them to a layered type's volume would count it twice.
        private static void BuildSources(MappingExportModel model, List<IMappingRow> all,
            List<FamilyMappingRow> typeRows, double totalCarbon,
            Dictionary<string, double> carbons, Func<double, double> costToDisplay, ExportContext context)
        {
            // Only type rows are costed. For a layered type, PriceShown returns the layers' mean
            // price. Example: 120 per m³ with an identity converter on 3.5 m³ gives 420.
            double totalCost = typeRows.Sum(t => PriceShown(t, t, context) > 0 ? costToDisplay(PriceShown(t, t, context)) * t.VolumeM3 : 0);
            var elements = MappingCategoryTotals.ElementItems(all);
            // Each enum value gets a summary, even a kind with no rows. Such a kind shows zeros,
            // zero percentages and a null average confidence.
            foreach (MappingStatusKind kind in Enum.GetValues(typeof(MappingStatusKind)))
            {
                var kindRows = typeRows.Where(r => MappingStatusGroup.Of(r) == kind).ToList();
                // The row count takes every row kind and is divided by all.Count. Volume, carbon
                // and cost take type rows only, so they match the header totals.
                int rowCount = all.Count(r => MappingStatusGroup.Of(r) == kind);
                double volume = kindRows.Sum(r => r.VolumeM3);
                // Carbon is read from the analysis's per-type table by the row's MappingKey, not
                // from the row's own ECI.
                double carbonSum = kindRows.Sum(r => carbons[r.MappingKey]);
                double cost = kindRows.Sum(r => PriceShown(r, r, context) > 0 ? costToDisplay(PriceShown(r, r, context)) * r.VolumeM3 : 0);
                model.Sources.Add(new MappingSourceSummary
                {
                    Kind = kind,
                    Label = StatusLabel(kind),
                    Rows = rowCount,
                    RowPercent = Percent(rowCount, all.Count),
                    Elements = elements.Where(i => MappingStatusGroup.Of(i.Carbon) == kind).Sum(i => i.InstanceCount),
                    VolumeM3 = volume,
                    VolumePercent = Percent(volume, model.TotalVolumeM3),
                    CarbonKgCo2e = carbonSum,
                    CarbonPercent = Percent(carbonSum, totalCarbon),
                    Cost = cost,
                    CostPercent = Percent(cost, totalCost),
                    AverageConfidence = Average(kindRows),
                });
            }
            // The overall average uses every type row, with the same filter that Average applies
            // to each kind.
            model.AverageConfidence = Average(typeRows);
        }

        // The average stated confidence over the rows that carry some: rows a
        // database confirmed, or that carry the type's result, are left out,
        // as the mapping page does, or their zero would drag it down.
        private static double? Average(IEnumerable<FamilyMappingRow> rows)
        {
            // Rows the user judged, rows carrying the type's result, and confidences of zero or
            // below are left out before the mean is taken.
            var values = rows
                .Where(r => !r.CarbonUserJudged && !r.CarbonCarried)
                .Select(r => r.CarbonConfidenceValue)
                .Where(v => v > 0)
                .ToList();
            // For example, confidences 0.8, 0.65 and 0.9 average 0.7833 and round to 0.78. With no
            // values left, the result is null, not zero.
            return values.Count == 0 ? null : (double?)Math.Round(values.Average(), 2);
        }

        // Grouping and the header totals are the analysis's, by the shared key;
        // the per-row detail is rebuilt from the live row.
        private static void BuildCategories(MappingExportModel model, List<IMappingRow> all,
            List<CategoryTotalItem> totals, double totalCarbon, Func<double, double> costToDisplay, ExportContext context)
        {
            // Rows are grouped by the normalized category name, ignoring case, so names that
            // differ only in case form one block.
            var byCategory = all.GroupBy(r => MappingCategoryTotals.CategoryName(r.Category), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);
            // Blocks follow the analysis's category order. Categories that appear only among the
            // rows follow in case-insensitive alphabetical order. The case-insensitive Contains
            // keeps a name from appearing twice.
            var order = totals.Select(t => t.Category).ToList();
            order.AddRange(byCategory.Keys.Where(k => !order.Contains(k, StringComparer.OrdinalIgnoreCase))
                .OrderBy(k => k, StringComparer.OrdinalIgnoreCase));

            // Cost per category is the price times the volume of its type rows. It is called once
            // for the grand total and again for each block.
            double TotalCost(string name) => byCategory[name].OfType<FamilyMappingRow>()
                .Sum(t => PriceShown(t, t, context) > 0 ? costToDisplay(PriceShown(t, t, context)) * t.VolumeM3 : 0);

            // The cost denominator is the sum of these same category costs, so the blocks'
            // CostPercent values add up to 100 whenever the total is positive.
            double totalCost = order.Sum(TotalCost);
            model.TotalCost = totalCost;
            foreach (string name in order)
            {
                // A category found only among the rows has no analysis totals. Its null t leaves
                // every header figure at zero, while its cost is still computed.
                var t = totals.FirstOrDefault(x => string.Equals(x.Category, name, StringComparison.OrdinalIgnoreCase));
                double cost = TotalCost(name);
                var category = new MappingExportCategory
                {
                    Name = name,
                    Elements = t?.ElementCount ?? 0,
                    CarbonIdentifiedElements = t?.CarbonIdentifiedElementCount ?? 0,
                    CostIdentifiedElements = t?.CostIdentifiedElementCount ?? 0,
                    VolumeM3 = t?.VolumeM3 ?? 0,
                    CarbonKgCo2e = t?.TotalCarbonKgCo2e ?? 0,
                    CarbonPercent = Percent(t?.TotalCarbonKgCo2e ?? 0, totalCarbon),
                    Cost = cost,
                    CostPercent = Percent(cost, totalCost),
                    UnassignedCarbonVolumeM3 = t?.UnassignedEciVolumeM3 ?? 0,
                    UnassignedCostVolumeM3 = t?.UnassignedCostVolumeM3 ?? 0,
                };
                // Rows within a block are sorted by Order and converted one by one with this
                // category's name.
                foreach (IMappingRow row in Order(byCategory[name]))
                {
                    category.Rows.Add(ToExportRow(row, name, totalCarbon, costToDisplay, context));
                }
                model.Categories.Add(category);
            }
        }

        /// <summary>
        /// Rows are sorted by family, then type name, then level (type, then instance, then layer),
        /// then instance material, then layer index. Null names sort as empty strings. For example,
        /// a type row comes before its instance rows, and those come before layers 0, 1 and 2.
        /// </summary>
        private static IEnumerable<IMappingRow> Order(IEnumerable<IMappingRow> rows) => rows
            .OrderBy(r => r.FamilyName ?? string.Empty, StringComparer.OrdinalIgnoreCase)
            .ThenBy(r => r.FamilyTypeName ?? string.Empty, StringComparer.OrdinalIgnoreCase)
            .ThenBy(LevelRank)
            .ThenBy(r => r.InstanceMaterialName ?? string.Empty, StringComparer.OrdinalIgnoreCase)
            .ThenBy(r => (r as LayerMappingRow)?.LayerIndex ?? 0);

        // Type summary first, then its parts, as the mapping page shows them.
        private static int LevelRank(IMappingRow r) =>
            r is FamilyMappingRow ? 0 : r is InstanceMappingRow ? 1 : 2;

        /// <summary>
        /// Builds one export row. typeRow is null for instance and layer rows, and those rows then
        /// use their own price and density.
        /// </summary>
        private static MappingExportRow ToExportRow(IMappingRow r, string category, double totalCarbon,
            Func<double, double> costToDisplay, ExportContext context)
        {
            MappingStatusKind kind = MappingStatusGroup.Of(r);
            var typeRow = r as FamilyMappingRow;
            // A type row takes the analysis's carbon for its key. A layer row with a positive ECI
            // takes its own layer carbon. Every other row gets null, so its CarbonPercent is null
            // rather than zero.
            double? carbon = typeRow != null ? (double?)context.Carbons[typeRow.MappingKey] :
                (r as LayerMappingRow != null && r.ECI > 0) ? (double?)MappingCategoryTotals.LayerCarbonKgCo2e((LayerMappingRow)r) : null;
            // The normalized unit is used only by Notes, to tell per-area, per-length and per-kg
            // factors apart.
            string unit = CarbonUnits.Normalize(r.CarbonUnit);
            // When ECI is zero or below, the ECI, unit and quantity basis are blank. Confidences
            // are rounded to two places and become null when zero or below, and the judged and
            // carried flags are only true when a confidence is set. A layered type shows its
            // layers' weighted density instead of its own.
            var row = new MappingExportRow
            {
                Status = kind,
                StatusText = StatusLabel(kind),
                Category = category,
                Family = r.FamilyName ?? string.Empty,
                TypeName = r.FamilyTypeName ?? string.Empty,
                Level = r.ParameterType ?? string.Empty,
                Material = r.MaterialName ?? string.Empty,
                Source = SourceName(r, kind),
                Eci = r.ECI > 0 ? SignificantDigits(r.ECI, 5) : 0,
                Unit = r.ECI > 0 ? (r.CarbonUnitLabel ?? string.Empty) : string.Empty,
                Cost = PriceShown(r, typeRow, context) > 0 ? costToDisplay(PriceShown(r, typeRow, context)) : 0,
                InstanceMaterial = r.InstanceMaterialName ?? string.Empty,
                RevitMaterial = r.RevitMaterialName ?? string.Empty,
                MaterialClass = r.MaterialClass ?? string.Empty,
                EstimateText = EstimateText(r),
                CarbonSource = CarbonSourceName(r),
                CarbonConfidence = r.CarbonConfidenceValue > 0 ? (double?)Math.Round(r.CarbonConfidenceValue, 2) : null,
                CostConfidence = r.CostConfidenceValue > 0 ? (double?)Math.Round(r.CostConfidenceValue, 2) : null,
                CarbonJudged = r.CarbonConfidenceValue > 0 && r.CarbonUserJudged,
                CarbonCarried = r.CarbonConfidenceValue > 0 && r.CarbonCarried,
                CostJudged = r.CostConfidenceValue > 0 && r.CostUserJudged,
                NeedsReview = StripPrefix(r.CarbonReviewText, "Needs review: "),
                CarbonReference = r.CarbonReferenceText ?? string.Empty,
                CostProduct = r.CostProductName ?? string.Empty,
                CostSource = CostSourceName(r),
                MappedOn = r.MappedAtText ?? string.Empty,
                CostSku = r.CostSku ?? string.Empty,
                CostReference = r.CostReferenceText ?? string.Empty,
                Density = typeRow != null && context.LayerDensities.TryGetValue(typeRow.MappingKey, out double rowDensity) ? rowDensity : EffectiveDensity(r),
                LayerLabel = LayerLabel(r, context),
                QuantityBasis = r.ECI > 0 ? CarbonUnits.QuantityBasis(r.CarbonUnit) : string.Empty,
                EpdStage = r.EpdStage ?? string.Empty,
                GwpFossil = CarbonMaterialMapping.Finite(r.GwpFossil),
                GwpBiogenic = CarbonMaterialMapping.Finite(r.GwpBiogenic),
                GwpLuluc = CarbonMaterialMapping.Finite(r.GwpLuluc),
                RecordId = r.MatchedRecordId ?? string.Empty,
                Elements = r.InstanceCount,
                VolumeM3 = r.VolumeM3,
                CarbonKgCo2e = carbon,
                CarbonPercent = carbon.HasValue ? (double?)Percent(carbon.Value, totalCarbon) : null,
                IsEciInherited = r.IsEciInherited,
                IsStale = IsOutdated(r, context.ExportedAt),
                IsCarbonEstimate = r.IsCarbonEstimate,
                IsCostEstimate = r.IsCostEstimate,
            };
            // Notes is set after the initializer because it needs the normalized unit and the
            // context.
            row.Notes = Notes(r, unit, typeRow, context);
            return row;
        }

        /// <summary>
        /// Override rows show their badge text. Class estimates name their class when one is set.
        /// Unmapped rows tell the Unknown state apart from rows not yet mapped. Database matches
        /// use the carbon source name.
        /// </summary>
        private static string SourceName(IMappingRow r, MappingStatusKind kind)
        {
            switch (kind)
            {
                case MappingStatusKind.Override: return r.SourceBadgeText ?? string.Empty;
                case MappingStatusKind.ClassAverage: return string.IsNullOrWhiteSpace(r.MaterialClass) ? StatusEstimate : "Class estimate (" + r.MaterialClass + ")";
                case MappingStatusKind.Unmapped: return r.CarbonState == MappingState.Unknown ? "Unknown" : "Not mapped yet";
                default: return CarbonSourceName(r);
            }
        }

        /// <summary>
        /// Only a stored source name that is exactly "Class estimate", with a material class set,
        /// gets the class appended. Every other name goes through CarbonDisplay.
        /// </summary>
        private static string CarbonSourceName(IMappingRow r)
        {
            string name = r.CarbonSourceName ?? string.Empty;
            return name == StatusEstimate && !string.IsNullOrWhiteSpace(r.MaterialClass)
                ? name + " (" + r.MaterialClass + ")"
                : MappingSourceNames.CarbonDisplay(name);
        }

        private static string CostSourceName(IMappingRow r) =>
            MappingSourceNames.CostDisplay(r.CostSourceName);

        /// <summary>
        /// Says which of carbon and cost are class estimates. The result is empty when neither is.
        /// </summary>
        private static string EstimateText(IMappingRow r)
        {
            bool carbon = r.CarbonState == MappingState.ClassEstimate;
            bool cost = r.CostState == MappingState.ClassEstimate;
            if (carbon && cost) return "Carbon and cost";
            if (carbon) return "Carbon";
            if (cost) return "Cost";
            return string.Empty;
        }

        /// <summary>
        /// The notes are sentences joined with single spaces, in a fixed order. The result is empty
        /// when no note applies.
        /// </summary>
        private static string Notes(IMappingRow r, string unit, FamilyMappingRow typeRow, ExportContext context)
        {
            var notes = new List<string>();
            if (r.IsEciInherited)
                notes.Add("ECI inherited from the Type row; this row carries none of its own.");
            if (IsOutdated(r, context.ExportedAt))
                notes.Add(r.SavedWithoutSource
                    ? "Saved by an older version, before the record's source was kept. Run Lookup again to refresh it."
                    : MappingLabels.OutdatedNote);
            // The saved database field carries no unit.
            if (MappingLabels.LooksLikePerKgSavedAsPerM3(r.ECI, r.CarbonUnit, r.MaterialClass))
                notes.Add("The value looks like a per-kg factor that was saved without its unit, so it is read per m³. Run Lookup again.");
            // The layered-type note comes first. The missing-area and missing-length notes are
            // checked only for unlayered types with a positive ECI.
            if (typeRow != null)
            {
                if (context.LayeredTypes.Contains(typeRow.MappingKey))
                    notes.Add("Carbon and cost are the sums of this type's Layer rows, as the analysis counts them; the Type row's own ECI and cost are not used. Add the Layer rows or this Type row, not both. The density is the mean of its layers, weighted by volume.");
                else if (r.ECI > 0 && unit == "kgCO2e/m2" && typeRow.AreaM2 <= 0)
                    notes.Add("Carbon not previewed: the factor is " + r.CarbonUnitLabel + " and these elements report no area. The analysis uses the real quantities.");
                else if (r.ECI > 0 && unit == "kgCO2e/m" && typeRow.LengthM <= 0)
                    notes.Add("Carbon not previewed: the factor is " + r.CarbonUnitLabel + " and these elements report no length. The analysis uses the real quantities.");
            }

            // A Revit strength rewritten from the record is corroboration only.
            string assumption = r.ECI > 0
                ? MatchReview.StrengthAssumption(r.RevitMaterialName, r.MaterialName, r.MaterialClass)
                : null;
            // StrengthAssumption is only called for a positive ECI, so rows without a factor never
            // get this note.
            if (assumption != null)
                notes.Add(assumption);

            // The density fallback the analysis applies, as the page notes it.
            if (r.ECI > 0 && unit == "kgCO2e/kg" && r.Density <= 0)
                notes.Add("The record gives no density; " + MaterialClassUnits.TypicalDensitySource(r.MaterialClass) + " is used instead, the same as the analysis.");

            // Only layer rows with a positive ECI get this note. The carbon is written with
            // thousands separators and no decimals, in the invariant culture, so 1234.6 becomes
            // "1,235".
            if (typeRow == null && r is LayerMappingRow layer && r.ECI > 0)
                notes.Add("Part of " + layer.FamilyTypeName + ", adds " + MappingCategoryTotals.LayerCarbonKgCo2e(layer).ToString("N0", CultureInfo.InvariantCulture) + " kgCO₂e.");
            return string.Join(" ", notes);
        }

        /// <summary>
        /// The class fallback for a missing density is left to MaterialClassUnits.
        /// </summary>
        private static double EffectiveDensity(IMappingRow r) => MaterialClassUnits.EffectiveDensity(r.Density, r.MaterialClass);

        // Values saved without a source are listed as outdated.
        private static bool IsOutdated(IMappingRow r, DateTime exportedAt) =>
            MappingLabels.IsOutdated(r.IsDatabaseMapping, r.MappedAt, exportedAt) || r.SavedWithoutSource;

        /// <summary>
        /// A type row is labelled "Whole type", an instance row gets an empty label, and a layer
        /// row gets a 1-based position among its type's layers.
        /// </summary>
        private static string LayerLabel(IMappingRow r, ExportContext context)
        {
            if (r is FamilyMappingRow) return "Whole type";
            var layer = r as LayerMappingRow;
            if (layer == null) return string.Empty;
            // The count of layers the type has, taken over this export's rows.
            string key = CarbonMaterialMapping.BuildKey(layer.FamilyName, layer.FamilyTypeName);
            // When the type's key has no count, the layer's own position is used as the count.
            int count = context.LayerCounts.TryGetValue(key, out int c) ? c : layer.LayerIndex + 1;
            // For example, layer index 1 of 3 layers with 12.5 mm gives "Layer 2 of 3, 12.5 mm". A
            // thickness of zero or below leaves out the thickness.
            string thickness = layer.ThicknessMm > 0 ? ", " + layer.ThicknessMm.ToString("0.#", CultureInfo.InvariantCulture) + " mm" : string.Empty;
            return "Layer " + (layer.LayerIndex + 1) + " of " + count + thickness;
        }

        // The mean of the type's layers the same way the analysis takes it: per
        // volume, over the layers that have one. A plain mean over-weights thin
        // layers like air gaps and finish boards.
        private static Dictionary<string, double> LayerDensities(List<IMappingRow> all)
        {
            // Keys ignore case. ToExportRow looks them up by a type row's MappingKey.
            var result = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            foreach (var group in all.OfType<LayerMappingRow>().GroupBy(l => CarbonMaterialMapping.BuildKey(l.FamilyName, l.FamilyTypeName), StringComparer.OrdinalIgnoreCase))
            {
                double volume = group.Sum(l => l.VolumeM3);
                // For example, a layer of 0.2 m³ at 2400 and one of 0.1 m³ at 30 give a mass of
                // 483 over a volume of 0.3, so the density is 1610.
                double mass = group.Sum(l => l.VolumeM3 * EffectiveDensity(l));
                // When the layers report no volume at all, a plain mean of their effective
                // densities is used instead.
                result[group.Key] = volume > 0
                    ? SignificantDigits(mass / volume, 5)
                    : group.Average(l => EffectiveDensity(l));
            }
            return result;
        }

        // The price the export quotes for a row, in EUR per m³: the layers'
        // volume-weighted mean for a layered type, else the row's own.
        private static double PriceShown(IMappingRow r, FamilyMappingRow typeRow, ExportContext context)
        {
            // Only a type row whose layers were costed takes the layer price. Instance and layer
            // rows pass a null typeRow and keep their own CostEurM3.
            return typeRow != null && context.LayerCosts.TryGetValue(typeRow.MappingKey, out double whole) ? whole : r.CostEurM3;
        }

        // Volume-weighted mean price per m³, the value the analysis costs a
        // layered type with.
        private static Dictionary<string, double> LayerCosts(List<IMappingRow> all)
        {
            var result = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            foreach (var group in all.OfType<LayerMappingRow>().GroupBy(l => CarbonMaterialMapping.BuildKey(l.FamilyName, l.FamilyTypeName), StringComparer.OrdinalIgnoreCase))
            {
                double volume = group.Sum(l => l.VolumeM3);
                // A type whose layers total no volume gets no entry, so PriceShown falls back to
                // the type row's own price. For example, 0.2 m³ at 100 and 0.1 m³ at 400 give 60 /
                // 0.3 = 200.
                if (volume > 0) result[group.Key] = SignificantDigits(group.Sum(l => l.VolumeM3 * l.CostEurM3) / volume, 5);
            }
            return result;
        }

        // How many layers each layered type has, by its key.
        private static Dictionary<string, int> LayerCounts(List<IMappingRow> all) => all.OfType<LayerMappingRow>()
            .GroupBy(l => CarbonMaterialMapping.BuildKey(l.FamilyName, l.FamilyTypeName), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Max(l => l.LayerIndex) + 1, StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Null or empty text gives an empty string. The prefix match is ordinal and
        /// case-sensitive, and text without the prefix is returned whole.
        /// </summary>
        private static string StripPrefix(string text, string prefix)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            return text.StartsWith(prefix, StringComparison.Ordinal) ? text.Substring(prefix.Length) : text;
        }

        /// <summary>
        /// A whole of zero or below gives 0 instead of a division. For example, 25 of 200 gives
        /// 12.5.
        /// </summary>
        private static double Percent(double part, double whole) => whole > 0 ? part / whole * 100d : 0d;

        // Removes the floating point noise a ratio's division leaves behind,
        // not the value's own precision.
        public static double SignificantDigits(double value, int digits)
        {
            // Zero, NaN and infinity are returned unchanged, because Log10 of these gives no
            // usable exponent.
            if (value == 0 || double.IsNaN(value) || double.IsInfinity(value)) return value;
            // For example, 1609.99999997 at 5 digits has a floor of Log10 equal to 3, so the scale
            // is 10^(5-3-1) = 10 and the value rounds to 16100 / 10 = 1610.
            double scale = Math.Pow(10, digits - (int)Math.Floor(Math.Log10(Math.Abs(value))) - 1);
            return Math.Round(value * scale) / scale;
        }

        // What the analysis computes a row from beyond the row: the carbon per
        // type, the layered types among them, and how many layers each has.
        private sealed class ExportContext
        {
            /// <summary>
            /// Both tables start empty, so a context built without them makes PriceShown and
            /// ToExportRow fall back to each row's own price and density.
            /// </summary>
            public System.Collections.Generic.Dictionary<string, double> LayerDensities { get; set; } = new System.Collections.Generic.Dictionary<string, double>(System.StringComparer.OrdinalIgnoreCase);
            public System.Collections.Generic.Dictionary<string, double> LayerCosts { get; set; } = new System.Collections.Generic.Dictionary<string, double>(System.StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// The constructor keeps the tables and set it is given as they are. The export time is
            /// used to decide whether a mapping counts as outdated.
            /// </summary>
            public ExportContext(Dictionary<string, double> carbons, HashSet<string> layeredTypes,
                Dictionary<string, int> layerCounts, DateTime exportedAt)
            {
                Carbons = carbons;
                LayeredTypes = layeredTypes;
                LayerCounts = layerCounts;
                ExportedAt = exportedAt;
            }

            public Dictionary<string, double> Carbons { get; }
            public HashSet<string> LayeredTypes { get; }
            public Dictionary<string, int> LayerCounts { get; }
            public DateTime ExportedAt { get; }
        }
    }
}
