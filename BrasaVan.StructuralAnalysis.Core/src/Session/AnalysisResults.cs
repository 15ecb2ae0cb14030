namespace BrasaVan.StructuralAnalysis.Core.Session
{
    /// <summary>
    /// Results of the last solved load combination; the session only tests it for presence.
    /// </summary>
    public class AnalysisResults
    {
    }
}
