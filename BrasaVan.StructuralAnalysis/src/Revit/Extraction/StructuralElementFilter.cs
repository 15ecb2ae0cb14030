using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace BrasaVan.StructuralAnalysis.Revit.Extraction
{
    /// <summary>
    /// Builds the category filters used for structural extraction.
    /// </summary>
    public static class StructuralElementFilter
    {
        /// <summary>
        /// Returns one category filter per category, and the set holds no combining filter.
        /// OST_Floors matches every floor, not only structural ones.
        /// </summary>
        public static ISet<ElementFilter> BuildStructuralFilters()
        {
            var filters = new List<BuiltInCategory>
            {
                BuiltInCategory.OST_StructuralColumns,
                BuiltInCategory.OST_StructuralFraming,
                BuiltInCategory.OST_Floors,
                BuiltInCategory.OST_StructuralFoundation,
                BuiltInCategory.OST_StructuralFramingSystem,
            };

            var filterSet = new HashSet<ElementFilter>();
            foreach (var cat in filters)
            {
                filterSet.Add(new ElementCategoryFilter(cat));
            }

            return filterSet;
        }

        /// <summary>
        /// The frame elements extraction turns into linear members: structural and architectural
        /// columns and structural framing, instances only. Floors, walls and foundations are
        /// collected on their own.
        /// </summary>
        public static FilteredElementCollector GetStructuralElementsCollector(Document doc)
        {
            var categories = new List<ElementFilter>
            {
                new ElementCategoryFilter(BuiltInCategory.OST_StructuralColumns),
                new ElementCategoryFilter(BuiltInCategory.OST_Columns),
                new ElementCategoryFilter(BuiltInCategory.OST_StructuralFraming),
            };
            return new FilteredElementCollector(doc)
                .WherePasses(new LogicalOrFilter(categories))
                .OfClass(typeof(FamilyInstance))
                .WhereElementIsNotElementType();
        }

        /// <summary>
        /// Determines whether a Revit element owns real analytical geometry.
        /// </summary>
        public static bool HasAnalyticalGeometry(Element element)
        {
            // Only family instances count, so Floor elements, which are not FamilyInstance, return
            // false.
            return element is FamilyInstance;
        }
    }
}
