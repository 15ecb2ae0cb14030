/*
 * Immutable value record pairing two node ids with three distances and a projection parameter.
 */
namespace BrasaVan.StructuralAnalysis.Core.Geometry;

public sealed record NearestSegmentInfo(
    int NodeA,
    int NodeB,
    double DistM,
    double HDistM,
    double VDistM,
    double ProjectionT);
