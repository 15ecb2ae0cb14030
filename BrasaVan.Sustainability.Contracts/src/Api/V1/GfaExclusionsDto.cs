namespace BrasaVan.Sustainability.Contracts.Api.V1;

/// <summary>
/// Declared gross floor area (GFA) exclusions: roof and exterior deck slabs and the
/// exterior enclosure areas gathered from the request elements.
/// </summary>
public class GfaExclusionsDto
{
    /// <summary>Number of roof deck slabs found.</summary>
    public int RoofDeckCount { get; set; }

    /// <summary>Total area of the roof deck slabs (m²).</summary>
    public double RoofDeckAreaM2 { get; set; }

    /// <summary>Number of exterior deck slabs found.</summary>
    public int ExteriorFloorCount { get; set; }

    /// <summary>Total area of the exterior deck slabs (m²).</summary>
    public double ExteriorFloorAreaM2 { get; set; }

    /// <summary>True when the roof decks are counted.</summary>
    public bool RoofDecksCounted { get; set; }

    /// <summary>Enclosed area (m²).</summary>
    public double EnclosedAreaM2 { get; set; }

    /// <summary>Exterior but sheltered area (m²).</summary>
    public double ShelteredAreaM2 { get; set; }

    /// <summary>Exterior, not sheltered area (m²).</summary>
    public double ExternalAreaM2 { get; set; }

    /// <summary>Other open area (m²).</summary>
    public double OtherOpenAreaM2 { get; set; }

    /// <summary>Number of exterior elements that could not be checked.</summary>
    public int NotCheckedCount { get; set; }

    /// <summary>Number of exterior enclosures that could not be checked.</summary>
    public int EnclosureNotCheckedCount { get; set; }
}
