/*
 * Data shapes for the diagnostics block of a V2 analysis: a material count, a tally by match
 * basis, and one state record per material database consulted.
 */
namespace BrasaVan.Sustainability.Contracts.Api.V2;

using System.Collections.Generic;

/// <summary>
/// Diagnostics block returned alongside V2 analysis results.
/// </summary>
public class AnalysisDiagnosticsDto
{
    public int MaterialCount { get; set; }
    public List<MaterialDatabaseStateDto> MaterialDatabases { get; set; } = new();
    public Dictionary<string, int> MaterialsByMatchBasis { get; set; } = new();
}

public class MaterialDatabaseStateDto
{
    public string? Source { get; set; }
    public string? CacheFile { get; set; }
    public string? CacheFileVersion { get; set; }
    public string? CacheMonth { get; set; }
    /// <summary>
    /// Nullable, so an unknown record count stays distinct from zero.
    /// </summary>
    public int? RecordCount { get; set; }
    public bool IsOlderCopy { get; set; }
}
