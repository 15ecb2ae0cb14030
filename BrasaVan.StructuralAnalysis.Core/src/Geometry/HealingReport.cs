using System.Collections.Generic;

namespace BrasaVan.StructuralAnalysis.Core.Geometry;

/// <summary>
/// Outcome of a <see cref="GeometryHealer.Heal"/> run. All distance fields are in millimetres.
/// <see cref="QualityGatePassed"/> is true when the residual disconnected member
/// endpoints stay within the healer's threshold; <see cref="ResidualDisconnectedNodeIds"/>
/// lists the member endpoints outside the largest connected component.
/// </summary>
public sealed record HealingReport(
    int NodesBefore,
    int NodesAfter,
    int MembersBefore,
    int MembersAfter,
    int ConnectedComponentsBefore,
    int ConnectedComponentsAfter,
    double MaxMergeDistanceMm,
    int StageReached,
    int TotalMerges,
    bool QualityGatePassed,
    IReadOnlyList<int> ResidualDisconnectedNodeIds);
