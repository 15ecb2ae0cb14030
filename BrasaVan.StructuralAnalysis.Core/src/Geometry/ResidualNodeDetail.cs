/*
 * Immutable record holding one node's id, coordinates, attached member ids, categories and a flag.
 */
using System.Collections.Generic;

namespace BrasaVan.StructuralAnalysis.Core.Geometry;

/// <summary>
/// NearestSegment may be null, and record equality compares the two lists by reference, not by
/// contents.
/// </summary>
public sealed record ResidualNodeDetail(
    int NodeId,
    double X,
    double Y,
    double Z,
    IReadOnlyList<int> AttachedMemberIds,
    IReadOnlyList<string> Categories,
    NearestSegmentInfo? NearestSegment,
    bool HasMainComponentSegments);
