using Autodesk.Revit.DB;

namespace BrasaVan.StructuralAnalysis
{
    /// <summary>
    /// Bridges the Revit 2023 -> 2026 ElementId change: 2023 ids are Int32-backed
    /// (id.Value is int), 2024+ are Int64-backed (id.Value is long). Centralising the
    /// conversion here keeps the rest of the codebase free of version-specific casts.
    /// </summary>
    internal static class ElementIdCompat
    {
        /// <summary>
        /// Extension form lets callers convert stored long ids in place with ToElementId() at the
        /// Revit boundary.
        /// </summary>
        public static ElementId ToElementId(this long id) => new ElementId(id);
        public static long IdValue(this ElementId id) => id.Value;
    }
}
