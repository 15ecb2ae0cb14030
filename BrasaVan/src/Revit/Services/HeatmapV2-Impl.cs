using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using BrasaVan.Sustainability.Contracts.Export;
using DalmeZa;

namespace BrasaVan.Revit.Services
{
    /// <summary>
    /// V2 — Revit-native heatmap using View Filters.
    ///
    /// A View Filter is a Revit document element that pairs:
    ///   - a set of categories (which elements it applies to)
    ///   - an ElementFilter (a numeric range applied to those elements)
    ///   - a visual override (colour / pattern) shown when the filter is
    ///     visible in a view
    ///
    /// A heatmap is one filter per colour band, each with the same category
    /// set but a different numeric range. Filters are created on demand the
    /// first time a heatmap is applied to a view and reused afterwards.
    /// </summary>
    public class ViewFilterHeatmapService
    {
        /// <summary>
        /// Clear and delete find filters by this prefix, compared case-insensitively, so changing
        /// it leaves filters already in documents out of their reach.
        /// </summary>
        public const string FilterNamePrefix = "BrasaVan_HM_";

        private readonly Document _doc;
        /// <summary>
        /// Only a found pattern is cached. When a document has no solid fill, every apply call runs
        /// the lookup again.
        /// </summary>
        private FillPatternElement _cachedSolidFill;

        public ViewFilterHeatmapService(Document doc)
        {
            _doc = doc ?? throw new ArgumentNullException(nameof(doc));
        }

        // ============================================================
        // Public API
        // ============================================================

        /// <summary>
        /// Default heatmap: Capacity Ratio bands. Generic callers should use
        /// <see cref="ApplyParameterHeatmap"/> with explicit bands.
        /// </summary>
        public int ApplyCapacityRatioHeatmap(View view)
        {
            // CapacityRatioBands covers 0 up to 99, so ratios below 0 or at or above 99 get no
            // band colour.
            return ApplyParameterHeatmap(view, "BrasaVan_CapacityRatio", CapacityRatioBands, "Apply BrasaVan Capacity Ratio Heatmap");
        }

        /// <summary>
        /// Apply a heatmap for any numeric parameter using the supplied
        /// bands. Builds one Revit ParameterFilterElement per band, named
        /// `BrasaVan_HM_{band.Key}` so they can be cleared as a group via
        /// <see cref="ClearFromView"/>. The parameter must already exist as a
        /// shared parameter bound in the document; otherwise nothing is applied.
        /// </summary>
        public int ApplyParameterHeatmap(View view, string parameterName, IReadOnlyList<HeatmapBand> bands, string transactionName = "Apply BrasaVan Heatmap")
        {
            if (view == null) throw new ArgumentNullException(nameof(view));
            if (string.IsNullOrEmpty(parameterName)) throw new ArgumentException("parameterName required", nameof(parameterName));
            // Empty or null bands return 0 before any lookup, and no transaction is opened.
            if (bands == null || bands.Count == 0) return 0;

            // Resolve the parameter element once — both rules need it
            ElementId parameterElementId = FindSharedParameterElementId(parameterName);
            // The lookup returns null when no shared parameter has this name.
            if (parameterElementId == null || parameterElementId == ElementId.InvalidElementId)
            {
                DortaRex.Instance.Warn($"[ViewFilterHeatmap] Parameter '{parameterName}' not found in document. Bind the parameter first (RevitParameterService) before applying the heatmap.");
                return 0;
            }

            // This is looked up before the transaction opens. A null result still colours
            // elements, just without a solid pattern.
            FillPatternElement solidFill = FindSolidFillPattern();

            // Categories — share the same list across every filter.
            ICollection<ElementId> categoryIds = GetFilterableCategoriesForParameter(parameterElementId);
            // This is empty when the parameter is bound to no filterable category, or when
            // enumerating the bindings failed.
            if (categoryIds.Count == 0)
            {
                DortaRex.Instance.Warn($"[ViewFilterHeatmap] No filterable categories found for parameter '{parameterName}'.");
                return 0;
            }

            int attached = 0;
            using (var trans = new Transaction(_doc, transactionName))
            {
                trans.StartSilent();
                try
                {
                    foreach (var band in bands)
                    {
                        // A filter is named after its band key, and keys that differ only by case
                        // match the same filter. Duplicate keys share one filter, so the last band
                        // wins while both are counted in the result.
                        string filterName = FilterNamePrefix + band.Key;
                        ParameterFilterElement filterElement = FindOrCreateFilter(filterName, categoryIds);
                        // A filter that could not be created skips its band, so the result can be
                        // lower than bands.Count.
                        if (filterElement == null) continue;

                        // Numeric range: Lo <= value < Hi.
                        var ruleLo = ParameterFilterRuleFactory.CreateGreaterOrEqualRule(parameterElementId, band.Lo, 0.000001);
                        // The 0.000001 tolerance treats values that close to a bound as equal to
                        // it. A shared boundary such as 0.65 therefore lands only in the upper
                        // band (Lo inclusive, Hi exclusive).
                        var ruleHi = ParameterFilterRuleFactory.CreateLessRule(parameterElementId, band.Hi, 0.000001);
                        var compound = ruleLo.CombineWithAnd(ruleHi);

                        // The range is replaced on every call, so changed band bounds take effect
                        // on reused filters. The filter is a document element, so every view using
                        // it sees the new range.
                        filterElement.SetElementFilter(compound);

                        // Attach to the view (idempotent — already attached
                        // filters re-set overrides below).
                        if (!view.IsFilterApplied(filterElement.Id))
                            view.AddFilter(filterElement.Id);

                        // Per-view override: band colour on projection lines,
                        // surface and cut patterns.
                        var overrides = new OverrideGraphicSettings();
                        overrides.SetProjectionLineColor(band.Color);
                        overrides.SetSurfaceForegroundPatternColor(band.Color);
                        overrides.SetCutForegroundPatternColor(band.Color);
                        if (solidFill != null)
                        {
                            overrides.SetSurfaceForegroundPatternId(solidFill.Id);
                            overrides.SetCutForegroundPatternId(solidFill.Id);
                        }

                        // Overrides are replaced per view, not merged, and differ between views
                        // that share the same filter.
                        view.SetFilterOverrides(filterElement.Id, overrides);
                        // Forces the filter visible in case it was hidden in this view earlier.
                        view.SetFilterVisibility(filterElement.Id, true);
                        // Bands already attached to the view are counted too, so this counts bands
                        // applied on this call, not new attachments.
                        attached++;
                    }

                    // Commits only after every band succeeds. Any exception undoes all bands,
                    // including any filters created in this call.
                    trans.Commit();
                }
                catch (Exception ex)
                {
                    // Rollback is skipped once the transaction has ended, and the exception is
                    // always rethrown to the caller.
                    if (trans.HasStarted() && !trans.HasEnded()) trans.RollBack();
                    DortaRex.Instance.Error("[ViewFilterHeatmap] Failed to apply heatmap", ex);
                    throw;
                }
            }
            return attached;
        }

        /// <summary>
        /// Remove every BrasaVan_HM_* filter from the view. Filter elements
        /// themselves stay in the document; to also delete them use
        /// <see cref="DeleteAllFilters"/>.
        /// </summary>
        public int ClearFromView(View view)
        {
            // A null view returns 0 here, whereas ApplyParameterHeatmap throws.
            if (view == null) return 0;

            int removed = 0;
            using (var trans = new Transaction(_doc, "Clear BrasaVan Heatmap Filters"))
            {
                trans.StartSilent();
                try
                {
                    // Collect filter ids attached to the view, then remove those
                    // whose element name starts with our prefix.
                    var attachedIds = view.GetFilters();
                    // ToList takes a snapshot, so removing filters does not disturb the loop.
                    foreach (var id in attachedIds.ToList())
                    {
                        var e = _doc.GetElement(id) as ParameterFilterElement;
                        // Only ParameterFilterElements are considered. Any such filter whose name
                        // starts with the prefix in any case is removed, including ones not made
                        // by this service.
                        if (e != null && e.Name != null && e.Name.StartsWith(FilterNamePrefix, StringComparison.OrdinalIgnoreCase))
                        {
                            view.RemoveFilter(id);
                            removed++;
                        }
                    }
                    trans.Commit();
                }
                catch (Exception ex)
                {
                    if (trans.HasStarted() && !trans.HasEnded()) trans.RollBack();
                    DortaRex.Instance.Error("[ViewFilterHeatmap] Clear failed", ex);
                    throw;
                }
            }
            return removed;
        }

        /// <summary>
        /// Permanently delete every BrasaVan_HM_* ParameterFilterElement
        /// from the document.
        /// </summary>
        public int DeleteAllFilters()
        {
            int deleted = 0;
            // The query is lazy. It is turned into an id list before the transaction, so deleting
            // elements does not change what is being enumerated.
            var pending = new FilteredElementCollector(_doc)
                .OfClass(typeof(ParameterFilterElement))
                .Cast<ParameterFilterElement>()
                .Where(p => p.Name != null && p.Name.StartsWith(FilterNamePrefix, StringComparison.OrdinalIgnoreCase));
            var pendingIds = new List<ElementId>();
            foreach (ParameterFilterElement f in pending) pendingIds.Add(f.Id);
            // Nothing matched, so no transaction is opened.
            if (pendingIds.Count == 0) { return 0; }

            using (var trans = new Transaction(_doc, "Delete BrasaVan Heatmap Filters"))
            {
                trans.StartSilent();
                try
                {
                    foreach (var id in pendingIds)
                    {
                        // Deleting the filter element also removes it from every view that uses
                        // it.
                        _doc.Delete(id);
                        deleted++;
                    }
                    trans.Commit();
                }
                catch (Exception ex)
                {
                    // A failure undoes every delete in the batch, and the exception is rethrown.
                    if (trans.HasStarted() && !trans.HasEnded()) trans.RollBack();
                    DortaRex.Instance.Error("[ViewFilterHeatmap] Delete-all failed", ex);
                    throw;
                }
            }
            return deleted;
        }

        // ============================================================
        // Internals
        // ============================================================

        /// <summary>
        /// Default capacity-ratio bands. Callers with other ranges compose
        /// their own bands and call <see cref="ApplyParameterHeatmap"/>.
        /// </summary>
        public static readonly IReadOnlyList<HeatmapBand> CapacityRatioBands = new[]
        {
            new HeatmapBand("CR_Underutilised", 0.0,  0.65, new Color(0xD9, 0x77, 0x06), "CR < 0.65  Underutilised"),
            new HeatmapBand("CR_Optimal",       0.65, 0.8,  new Color(0x2D, 0x9A, 0x63), "CR 0.65 to 0.80  Optimal"),
            new HeatmapBand("CR_Overstressed",  0.8,  99.0, new Color(0xEF, 0x44, 0x44), "CR > 0.80  Overstressed"),
        };

        /// <summary>
        /// Names match case-insensitively. Returns null only when creation fails.
        /// </summary>
        private ParameterFilterElement FindOrCreateFilter(string name, ICollection<ElementId> categories)
        {
            var existing = new FilteredElementCollector(_doc)
                .OfClass(typeof(ParameterFilterElement))
                .Cast<ParameterFilterElement>()
                .FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));

            if (existing != null)
            {
                // Refresh categories in case the calling code changed the set
                try { existing.SetCategories(categories); } catch (Exception ex) { DortaRex.Instance.Warn($"[ViewFilterHeatmap] Could not refresh categories on '{name}': {ex.Message}"); }
                return existing;
            }

            try
            {
                return ParameterFilterElement.Create(_doc, name, categories);
            }
            catch (Exception ex)
            {
                DortaRex.Instance.Warn($"[ViewFilterHeatmap] Failed to create filter '{name}': {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Locate the parameter's ElementId — Shared Parameter elements live
        /// as <see cref="SharedParameterElement"/> instances in the doc.
        /// </summary>
        private ElementId FindSharedParameterElementId(string name)
        {
            // Names match case-insensitively, and the first match wins if several differ only by
            // case.
            var found = new FilteredElementCollector(_doc)
                .OfClass(typeof(SharedParameterElement))
                .Cast<SharedParameterElement>()
                .FirstOrDefault(sp => string.Equals(sp.Name, name, StringComparison.OrdinalIgnoreCase));

            // Null when no shared parameter has this name.
            return found?.Id;
        }

        /// <summary>
        /// Returns the categories that BOTH (a) carry our parameter binding,
        /// and (b) are valid filter targets (per
        /// <see cref="ParameterFilterUtilities.GetAllFilterableCategories"/>).
        ///
        /// ParameterBindings is keyed by Definition (InternalDefinition) and
        /// returns an ElementBinding whose Categories is the CategorySet that
        /// receives that definition.
        /// </summary>
        private ICollection<ElementId> GetFilterableCategoriesForParameter(ElementId paramId)
        {
            var filterable = ParameterFilterUtilities.GetAllFilterableCategories();
            var bound = new HashSet<ElementId>();

            try
            {
                var iter = _doc.ParameterBindings.ForwardIterator();
                // Reset positions the iterator before the first binding; MoveNext then steps onto
                // each entry.
                iter.Reset();
                while (iter.MoveNext())
                {
                    var binding = iter.Current as ElementBinding;
                    if (binding == null) continue;

                    var definition = iter.Key as InternalDefinition;
                    // Matching relies on a bound shared parameter's InternalDefinition having the
                    // same id as its SharedParameterElement.
                    if (definition == null || definition.Id != paramId) continue;

                    // Categories from every binding of this definition are merged into one set.
                    foreach (Category c in binding.Categories)
                        bound.Add(c.Id);
                }
            }
            catch (Exception ex)
            {
                // After an error, only the categories collected before it are kept.
                DortaRex.Instance.Warn($"[ViewFilterHeatmap] Could not enumerate parameter bindings: {ex.Message}");
            }

            // Only categories that are both bound and filterable survive; Intersect also drops
            // duplicates.
            return filterable.Intersect(bound).ToList();
        }

        private FillPatternElement FindSolidFillPattern()
        {
            if (_cachedSolidFill != null) return _cachedSolidFill;
            try
            {
                _cachedSolidFill = new FilteredElementCollector(_doc)
                    .OfClass(typeof(FillPatternElement))
                    .Cast<FillPatternElement>()
                    .FirstOrDefault(fp => fp.GetFillPattern()?.IsSolidFill ?? false);
            }
            catch { /* no solid fill: overrides are applied without a pattern */ }
            // Null when no solid fill exists or the lookup threw.
            return _cachedSolidFill;
        }
    }

    /// <summary>
    /// One colour band for the heatmap — defines a numeric range over a
    /// shared parameter, the colour shown when the parameter value falls
    /// inside the range, and a human-readable label for the legend.
    /// </summary>
    public sealed class HeatmapBand
    {
        public string Key { get; }
        public double Lo { get; }
        public double Hi { get; }
        public Color Color { get; }
        public string Label { get; }

        public HeatmapBand(string key, double lo, double hi, Color color, string label)
        {
            // The key is required because it forms the filter name.
            Key = key ?? throw new ArgumentNullException(nameof(key));
            Lo = lo;
            // Lo and Hi are not checked. A band with Lo >= Hi matches no element.
            Hi = hi;
            Color = color ?? throw new ArgumentNullException(nameof(color));
            // With no label given, the label falls back to the key.
            Label = label ?? key;
        }
    }

    /// <summary>
    /// Combine two FilterRules with AND.
    /// </summary>
    internal static class FilterRuleExtensions
    {
        public static ElementFilter CombineWithAnd(this FilterRule a, FilterRule b)
        {
            // Each rule gets its own ElementParameterFilter, and an element must pass both.
            return new LogicalAndFilter(new ElementFilter[] { new ElementParameterFilter(a), new ElementParameterFilter(b) });
        }
    }
}
