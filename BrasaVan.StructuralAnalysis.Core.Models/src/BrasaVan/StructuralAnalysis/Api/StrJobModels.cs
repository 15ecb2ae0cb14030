namespace BrasaVan.StructuralAnalysis.Api
{
    /// <summary>State of an analysis job as the status endpoint reports it.</summary>
    public enum StrJobStatus
    {
        Queued,
        Running,
        Succeeded,
        Failed
    }

    /// <summary>
    /// Stability assessment of the analysed model: Status is e.g. "stable", "unstable" or
    /// "not_assessable"; Reason says why when it is not assessable.
    /// </summary>
    public class StrStability
    {
        public string Status { get; set; }
        public string Reason { get; set; }
    }

    /// <summary>Timing diagnostics of a server run, carried as received.</summary>
    public class StrRunTimings
    {
    }
}
