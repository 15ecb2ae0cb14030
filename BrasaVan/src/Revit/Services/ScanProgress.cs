namespace BrasaVan.Revit.Services
{
    /// <summary>
    /// One coarse-grained progress tick: fraction of the scan (0.0-1.0) plus a short
    /// human-readable stage label.
    /// </summary>
    public class ScanProgress
    {
        /// <summary>0.0-1.0, overall fraction of the scan complete.</summary>
        public double Fraction { get; set; }

        /// <summary>Short user-facing stage label, e.g. "Reading materials...".</summary>
        public string Message { get; set; }
    }
}
