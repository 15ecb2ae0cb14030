namespace BrasaVan.Sustainability.Contracts.Domain.Hms;


/// <summary>
/// One row of the coverage table: a life-cycle group (<c>BuildingPart</c>) split into
/// per-module rows (<c>Label</c>).
/// </summary>
public class HmsCoverageRow
{
    /// <summary>Life-cycle group, e.g. <c>A1-3</c>, <c>B4-5</c>, <c>B6</c>, <c>D</c>.</summary>
    public string? Group { get; set; }

    /// <summary>
    /// Life-cycle group of the row, whose per-module split is carried in Label.
    /// </summary>
    public string? BuildingPart { get; set; }

    /// <summary>Module label, e.g. <c>A1-A3 Product</c>, <c>B4 Maintenance</c>.</summary>
    public string? Label { get; set; }

    public HmsCoverageStatus Status { get; set; }

    /// <summary>Number of elements covered by the row.</summary>
    public int ElementCount { get; set; }

    /// <summary>
    /// Carbon covered by this row; not meaningful for the missing and not-required statuses.
    /// </summary>
    public double KgCo2e { get; set; }
}
