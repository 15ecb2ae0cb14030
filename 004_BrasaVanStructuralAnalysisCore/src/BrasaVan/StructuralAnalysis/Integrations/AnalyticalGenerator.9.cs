namespace BrasaVan.StructuralAnalysis.Integrations
{
    public partial class AnalyticalGenerator
    {
    }
}
