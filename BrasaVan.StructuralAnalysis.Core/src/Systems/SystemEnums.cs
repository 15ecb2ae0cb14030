namespace BrasaVan.StructuralAnalysis.Core.Systems;

/// <summary>Structural system family — selects which method template is instantiated.</summary>
public enum StructuralSystemType
{
    /// <summary>
    /// Members use implicit ordinals, so inserting one before another renumbers every later value
    /// if stored numerically.
    /// </summary>
    FlatSlab,
    FlatSlabWithDropPanels,
    OneWayBeamAndSlab,
    TwoWayBeamAndSlab,
    WaffleSlab,
    RibbedSlab,
    CompositeSteelDeck,

    /// <summary>Wall-bearing (cross-wall) one-way slab.
    /// No beam grid; slab spans existing partition lines.</summary>
    LoadBearingWallOneWaySlab,

    /// <summary>Precast hollow-core / plank over cross-walls.
    /// Prefab one-way spanning element.</summary>
    PrecastPlankOnWalls,
}

/// <summary>Which support topology a method template requires.</summary>
public enum SupportRequirement
{
    Columned,
    WallBearing,
    /// <summary>Valid on either topology.</summary>
    Any,
}
