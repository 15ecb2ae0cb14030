/*
 * Counts from T-junction subdivision; single-pass results fill CandidatesTested, but summed totals
 * leave it zero.
 */
#nullable enable
namespace BrasaVan.StructuralAnalysis.Core.Geometry;

public sealed record TjunctionSubdivisionResult(
    int MembersSplit,
    int SubMembersCreated,
    int NodesSnapped,
    long CandidatesTested = 0)
{
    /// <summary>
    /// All-zero result returned by passes that find nothing to split.
    /// </summary>
    public static TjunctionSubdivisionResult Empty { get; } =
        new(0, 0, 0, 0);
}
