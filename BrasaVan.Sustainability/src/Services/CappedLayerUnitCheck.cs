/*
 * Turns layers whose thickness was auto-corrected into review items, but only where the matched
 * carbon record is per kilogram or per cubic metre, since only then does the counted carbon depend
 * on that thickness. Check scans the elements and builds one item per such layer, copying the
 * engine's record, factor and total carbon. Append puts those items after an existing list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrasaVan.Sustainability.Contracts.Domain;
using BrasaVan.Sustainability.Contracts.Units;

namespace BrasaVan.Sustainability.Services
{
    public static class CappedLayerUnitCheck
    {
        /// <summary>Builds the review items from the acquired elements and appends them to the list. A null collection
        /// starts an empty one; the returned list is always the merged one.</summary>
        public static List<MappingReviewItem> Append(IEnumerable<MappingReviewItem>? existing, IEnumerable<ElementData> elements)
        {
            // ToList copies the items, so the caller's collection is never changed.
            var list = existing != null ? existing.ToList() : new List<MappingReviewItem>();
            list.AddRange(Check(elements));
            return list;
        }

        public static List<MappingReviewItem> Check(IEnumerable<ElementData> elements)
        {
            var items = new List<MappingReviewItem>();
            if (elements == null) return items;

            // Null elements, elements without layers and null layers are skipped; a layer is
            // flagged only when it was corrected and matched to a named record.
            foreach (var e in elements.Where(x => x?.Layers != null))
                foreach (var l in e.Layers.Where(l => l != null && l.ThicknessAutoCorrected && !string.IsNullOrEmpty(l.MatchedRecordName)))
                {
                    var unit = CarbonUnits.Normalize(l.CarbonUnit);
                    // Any other normalized unit, such as a per-area record, adds no item.
                    if (unit != "kgCO2e/kg" && unit != "kgCO2e/m3") continue;

                    // ThicknessM is in metres, so an authored 450 mm layer counted at 0.3 m reads
                    // "450 mm" and "300 mm" in the note.
                    items.Add(new MappingReviewItem
                    {
                        Category = e.Category,
                        MaterialName = l.MaterialName,
                        Scope = "layer",
                        ChosenBy = "engine",
                        Replaced = false,
                        EngineRecordName = l.MatchedRecordName,
                        EngineRecordSource = l.DataSource,
                        EngineFactor = l.EmbodiedCarbonFactor,
                        EngineUnit = CarbonUnits.Label(l.CarbonUnit),
                        EngineCarbonKg = l.TotalCarbon,
                        ElementCount = 1,
                        Targets = new List<MappingReviewItem.Target>
                        {
                            new MappingReviewItem.Target { ElementId = e.ElementId.ToString(), LayerIndex = l.LayerIndex }
                        },
                        Note = $"The layer was authored {l.OriginalThicknessMm:0.#} mm thick and counted at {l.ThicknessM * 1000:0.#} mm, a ceiling and not a " +
                               $"measured thickness. Its record is {CarbonUnits.Label(l.CarbonUnit)}, so its carbon rests on that thickness. A per-m2 record needs no thickness; consider one for this material. The figure is unchanged."
                    });
                }

            return items;
        }
    }
}
