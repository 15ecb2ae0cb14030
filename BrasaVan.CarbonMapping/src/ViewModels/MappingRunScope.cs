using System;
using System.Collections.Generic;
using System.Linq;
using BrasaVan.Sustainability.Contracts.Domain;

namespace BrasaVan.CarbonMapping.ViewModels
{
    // Which rows a Lookup acts on. With a selection, the picked rows plus the layer rows carried under
    // any picked type; without one, every row that was not overridden by hand.
    public static class MappingRunScope
    {
        /// <summary>
        /// Rows keep the order of all. Selected rows absent from all are dropped. Hand-overridden
        /// rows are kept when picked.
        /// </summary>
        public static List<IMappingRow> RowsToMap(IEnumerable<IMappingRow> all, IReadOnlyCollection<IMappingRow> selection)
        {
            var rows = (all ?? Enumerable.Empty<IMappingRow>()).Where(r => r != null).ToList();
            if (selection != null && selection.Count > 0)
            {
                var picked = new HashSet<IMappingRow>(selection);
                // Layer rows join through BuildKey compared case-insensitively with the picked
                // type's MappingKey.
                var pickedTypes = new HashSet<string>(selection.OfType<FamilyMappingRow>().Select(t => t.MappingKey), StringComparer.OrdinalIgnoreCase);
                return rows.Where(r =>
                    picked.Contains(r)
                    || (r is LayerMappingRow l && pickedTypes.Contains(CarbonMaterialMapping.BuildKey(l.FamilyName, l.FamilyTypeName)))).ToList();
            }
            // An empty selection behaves like no selection.
            return rows.Where(r => !r.IsUserOverride).ToList();
        }

        public static HashSet<string> LayeredTypeKeys(IEnumerable<IMappingRow> all)
        {
            return MappingCategoryTotals.LayeredTypeKeys(all);
        }
    }
}
