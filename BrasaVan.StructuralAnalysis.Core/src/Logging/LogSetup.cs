namespace BrasaVan.StructuralAnalysis.Core.Logging
{
    /// <summary>
    /// Caller-facing logging setup for the structural-analysis engine.
    /// </summary>
    public static class LogSetup
    {
        /// <summary>
        /// The body is empty, so calling it has no effect.
        /// </summary>
        public static void Initialize()
        {
        }
    }
}
