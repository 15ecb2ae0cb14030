namespace BrasaVan.Sustainability.Contracts.Domain.Hms;

using System.Collections.Generic;

/// <summary>
/// Provenance breakdown of a whole-life result, split into EPD-backed and generic data,
/// with the concrete top-up carried as its own figure.
/// </summary>
public class HmsDataQuality
{
    /// <summary>The per-source split, one row per data source plus Top-up.</summary>
    public List<HmsDataSourceUsage> Sources { get; set; } = new List<HmsDataSourceUsage>();

    /// <summary>Sum of the elements whose data row is EPD-backed.</summary>
    public double EpdBackedKgCo2e { get; set; }

    /// <summary>Sum of the elements served by the generic fallback row.</summary>
    public double GenericKgCo2e { get; set; }

    /// <summary>Concrete top-up delta on top of the source buckets (zero when none).</summary>
    public double TopUpKgCo2e { get; set; }

    /// <summary>Generic-fallback's share of the Module A total, in percent.</summary>
    public double GenericSharePercent { get; set; }

    /// <summary>
    /// Biogenic storage credit, carried separately from the presented stages and total.
    /// </summary>
    public double BiogenicCreditKgCo2e { get; set; }

    /// <summary>Share of elements whose data source publishes biogenic measurements (0–100 %).</summary>
    public double BiogenicDataCoveragePercent { get; set; }

    /// <summary>
    /// Biogenic storage release, carried separately.
    /// </summary>
    public double BiogenicReversalKgCo2e { get; set; }
}

/// <summary>
/// One source bucket of the data-quality breakdown: the elements priced from one data source.
/// </summary>
public class HmsDataSourceUsage
{
    /// <summary>Source name as shown in the detail view.</summary>
    public string? DataSource { get; set; }

    /// <summary>
    /// Elements priced from this source. The top-up row, marked by TopUpApplied, carries the
    /// concrete top-up delta that sits on top of the EPD-backed and generic buckets rather than
    /// inside them. GenericSharePercent is a percentage, so 25 means a quarter of the Module A
    /// total.
    /// </summary>
    public int ElementCount { get; set; }

    /// <summary>Carbon of the elements this bucket priced.</summary>
    public double KgCo2e { get; set; }

    /// <summary>True for the concrete top-up row.</summary>
    public bool TopUpApplied { get; set; }

    /// <summary>Why the top-up was or was not applied.</summary>
    public string? TopUpReason { get; set; }
}
