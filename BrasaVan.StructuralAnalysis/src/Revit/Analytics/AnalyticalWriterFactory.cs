using Autodesk.Revit.DB;

namespace BrasaVan.StructuralAnalysis.Revit.Analytics
{
    /// <summary>
    /// Factory for creating analytical model writer.
    /// </summary>
    public static class AnalyticalWriterFactory
    {
        /// <summary>
        /// Create analytical writer for Revit 2024 (version dispatcher entry point).
        /// </summary>
        public static RevitAnalyticalWriter CreateWriter(Document doc)
        {
            // Each call returns a new writer, so its created and failed counters start from zero.
            DalmeZa.DortaRex.Instance.Info("Revit 2024+: Creating analytical model writer");
            return new RevitAnalyticalWriter(doc);
        }
    }
}
