using System;
using System.Collections.Generic;
using System.Linq;
using BrasaVan.Sustainability.Contracts.Domain;

namespace BrasaVan.Sustainability.Evaluation;

/// <summary>
/// One reviewed reference entry for a material label: which candidate products are acceptable.
/// A candidate is acceptable exactly when its name matches every <see cref="AcceptAll"/> pattern,
/// at least one <see cref="AcceptAny"/> pattern (when any are given) and no <see cref="RejectAny"/> pattern.
/// </summary>
public class GoldEntry
{
    public string Id { get; set; }
    public string Market { get; set; }
    /// <summary>Material class label, e.g. `Gran; massivt trä | Spruce; solid wood`.</summary>
    public string MaterialClass { get; set; }
    public string MaterialName { get; set; }

    /// <summary>Category path ("Insulation", "Plasterboard").</summary>
    public string Category { get; set; }

    /// <summary>Who labelled this entry.</summary>
    public string LabelledBy { get; set; }
    public bool Reviewed { get; set; }

    public double QuantityM3 { get; set; } = 1.0;

    /// <summary>Constraints the candidate name must satisfy. Regular expressions, case-insensitive.</summary>
    public List<string> AcceptAll { get; set; } = new();

    /// <summary>Alternative acceptable products. Empty means any name passes this check.</summary>
    public List<string> AcceptAny { get; set; } = new();

    /// <summary>Names that must <em>not</em> be accepted.</summary>
    public List<string> RejectAny { get; set; } = new();

    /// <summary>Where the claim comes from.</summary>
    public string Provenance { get; set; }

    public string Notes { get; set; }

    public bool IsAcceptable(MaterialData candidate)
    {
        // A null candidate or name is tested as the empty string, so any AcceptAll pattern that
        // cannot match "" rejects it.
        var name = candidate?.Name ?? "";
        // An empty AcceptAll list passes this check.
        if (AcceptAll.Any(p => !Matches(p, name))) return false;
        if (AcceptAny.Count > 0 && !AcceptAny.Any(p => Matches(p, name))) return false;
        // Any RejectAny match vetoes the candidate even when every accept pattern matched.
        if (RejectAny.Any(p => Matches(p, name))) return false;
        return true;
    }

    /// <summary>
    /// Matching is unanchored, so the pattern "gran" also matches "Granit". An invalid pattern
    /// throws ArgumentException.
    /// </summary>
    private static bool Matches(string pattern, string text) => System.Text.RegularExpressions.Regex.IsMatch(text, pattern, System.Text.RegularExpressions.RegexOptions.CultureInvariant | System.Text.RegularExpressions.RegexOptions.IgnoreCase);
}

/// <summary>One recorded retrieval pool — every candidate a client returned for one query.</summary>
public class CapturedPool
{
    public string GoldId { get; set; }
    public string CapturedAt { get; set; }
    public List<MaterialData> Candidates { get; set; } = new();
}

public class GoldFile
{
    public string Version { get; set; }
    public string Description { get; set; }
    public List<GoldEntry> Entries { get; set; } = new();
}

public class PoolFile
{
    public string CapturedAt { get; set; }
    public List<CapturedPool> Pools { get; set; } = new();
}

public class EntryResult
{
    public string? Id { get; set; }
    public string? Market { get; set; }
    public string? MaterialClass { get; set; }
    public string? MaterialName { get; set; }
    public int PoolSize { get; set; }

    /// <summary>Did the pool contain any acceptable candidate at all? The ceiling.</summary>
    public bool PoolHasAcceptable { get; set; }

    public string? ChosenName { get; set; }

    /// <summary>Whether the ranker's choice is acceptable.</summary>
    public bool ChosenAcceptable { get; set; }

    /// <summary>1-based position of the first acceptable name in the ranking; null if absent.</summary>
    public int? FirstAcceptableRank { get; set; }

    /// <summary>|chosen − reference| / reference, when both exist and the reference is positive.</summary>
    public double? RelativeMargin { get; set; }

    /// <summary>Carbon error of the chosen candidate, in kg CO₂e.</summary>
    public double? CarbonErrorKg { get; set; }

    public double? ReferenceCarbonKg { get; set; }

    public bool Reviewed { get; set; }
}

public class EvaluationSummary
{
    public string Ranker { get; set; }
    /// <summary>
    /// Counts every entry. The rate fields are shares of WithPool instead: with 10 entries, 8
    /// pooled and 6 pools holding an acceptable candidate, RetrievalRecall is 0.75.
    /// </summary>
    public int Entries { get; set; }

    /// <summary>Entries for which a pool was supplied.</summary>
    public int WithPool { get; set; }

    /// <summary>Share of pooled entries whose pool contains an acceptable candidate (the ceiling).</summary>
    public double RetrievalRecall { get; set; }

    /// <summary>
    /// Share of pooled entries where the ranker picked an acceptable candidate.
    /// </summary>
    public double Top1 { get; set; }

    /// <summary>Share where *any* of the ranker's top three is acceptable.</summary>
    public double Top3 { get; set; }

    /// <summary>
    /// Sum of absolute carbon error over the comparable entries, in kg CO₂e. Lower is better.
    /// </summary>
    public double CarbonWeightedError { get; set; }

    /// <summary>Entries that contribute to <see cref="CarbonWeightedError"/>.</summary>
    public int ComparableForCarbon { get; set; }

    public int ReviewedEntries { get; set; }

    public List<EntryResult> Results { get; set; } = new();
}
