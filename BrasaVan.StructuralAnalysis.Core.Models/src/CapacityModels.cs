using System;
using System.Collections.Generic;

namespace BrasaVan.StructuralAnalysis.Core.Models;

/// <summary>
/// Capacity database: section properties, material strengths and members.
/// </summary>
public class CapacityDatabase
{
    public Dictionary<int, SectionCapacity> Sections { get; set; } = new();
    public Dictionary<int, MaterialStrength> Materials { get; set; } = new();
    public Dictionary<int, MemberInfo> Members { get; set; } = new();
}

/// <summary>
/// Section properties and capacities.
/// </summary>
public class SectionCapacity
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public double Area { get; set; }
    public double Iy { get; set; }
    public double Iz { get; set; }
    public double Wply { get; set; }
    public double Wplz { get; set; }
    public double Wely { get; set; }
    public double Welz { get; set; }
    public double AvY { get; set; }
    public double AvZ { get; set; }
    public double J { get; set; }
    /// <summary>
    /// These plastic capacities are stored values, not worked out here from Wply, Wplz or Area.
    /// Keep them in step when the section or its material changes.
    /// </summary>
    public double MplRdY { get; set; }
    public double MplRdZ { get; set; }
    public double NplRd { get; set; }
    public double VplRdY { get; set; }
    public double VplRdZ { get; set; }
}

/// <summary>
/// Material strengths and partial safety factors.
/// </summary>
public class MaterialStrength
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Class { get; set; } = string.Empty;
    public string Grade { get; set; } = string.Empty;
    public double Density { get; set; }
    public double ElasticityModulus { get; set; }
    public double PoissonsRatio { get; set; }
    /// <summary>
    /// A missing Fy, Fck or Fmk is read as 0 by GetDesignStrength. The result is a design strength
    /// of 0 rather than an error.
    /// </summary>
    public double? Fy { get; set; }
    public double? Fu { get; set; }
    /// <summary>
    /// With the default GammaM0 of 1.0 the design strength is just Fy. For example, Fy 355 gives
    /// 355 / 1.0 = 355 MPa.
    /// </summary>
    public double GammaM0 { get; set; } = 1.0;
    public double GammaM1 { get; set; } = 1.0;
    public double? Fck { get; set; }
    public double AlphaCC { get; set; } = 1.0;
    /// <summary>
    /// With the defaults, fck 30 gives 1.0 × 30 / 1.5 = 20 MPa.
    /// </summary>
    public double GammaC { get; set; } = 1.5;
    public double GammaS { get; set; } = 1.15;
    public double MinReinforcementRatio { get; set; } = 0.02;
    public double? Fctm { get; set; }
    public double? Fmk { get; set; }
    public double? Fc0k { get; set; }
    public double? Ft0k { get; set; }
    public double? Fvk { get; set; }
    /// <summary>
    /// With the defaults, fmk 24 gives 0.8 × 24 / 1.3 ≈ 14.77 MPa. A zero gamma divides to infinity
    /// instead of throwing.
    /// </summary>
    public double Kmod { get; set; } = 0.8;
    public double GammaM { get; set; } = 1.3;

    /// <summary>
    /// Get design strength based on material class.
    /// Steel: Fy / γM0; Concrete: αcc × fck / γc; Timber: kmod × fm / γM.
    /// </summary>
    public double GetDesignStrength()
    {
        // The class name is matched case-insensitively, and "wood" and "timber" mean the same
        // thing. Any other name, including the empty default, throws NotSupportedException. A null
        // Class throws NullReferenceException.
        return Class.ToLowerInvariant() switch
        {
            "steel" => (Fy ?? 0) / GammaM0,
            "concrete" => AlphaCC * (Fck ?? 0) / GammaC,
            "wood" or "timber" => Kmod * (Fmk ?? 0) / GammaM,
            _ => throw new NotSupportedException($"Material class '{Class}' not supported")
        };
    }
}

/// <summary>
/// A strength value with its grade and where it came from.
/// </summary>
public sealed record StrengthFromName(double Value_MPa, string Grade, string Source);

/// <summary>
/// Member information.
/// </summary>
public class MemberInfo
{
    public int MemberId { get; set; }
    public int SectionId { get; set; }
    public int MaterialId { get; set; }
    public double Length { get; set; }
    /// <summary>
    /// Defaults to "beam" when no type is set.
    /// </summary>
    public string MemberType { get; set; } = "beam";
    public long RevitElementId { get; set; }
}

/// <summary>
/// Capacity ratio result for a single member at its governing load combination.
/// Ratios: demand / design_capacity (dimensionless).
/// </summary>
public class MemberCapacityResult
{
    public int MemberId { get; set; }
    public long RevitElementId { get; set; }
    /// <summary>
    /// Each ratio is demand over design capacity, so 1.0 means fully used. CapacityColorScale puts
    /// anything above 0.8 in red.
    /// </summary>
    public double AxialRatio { get; set; }
    public double BendingYRatio { get; set; }
    public double BendingZRatio { get; set; }
    public double ShearYRatio { get; set; }
    public double ShearZRatio { get; set; }
    public double CombinedRatio { get; set; }
    /// <summary>
    /// Governing mode of the combined check; empty when not set.
    /// </summary>
    public string GoverningMode { get; set; } = string.Empty;
    public int GoverningLoadCombo { get; set; }
    public string GoverningCheck { get; set; } = string.Empty;
    public CapacityStatus Status { get; set; }
    /// <summary>
    /// The grey default is not one of the CapacityColorScale band colours. A result that was never
    /// coloured stays visibly apart from graded ones.
    /// </summary>
    public string StatusColor { get; set; } = "#808080";

    /// <summary>
    /// Trust level of this result; "reliable" by default.
    /// </summary>
    public string Reliability { get; set; } = "reliable";

    /// <summary>
    /// Reason when <see cref="Reliability"/> is not "reliable".
    /// </summary>
    public string? ReliabilityReason { get; set; }

    /// <summary>
    /// Calculation that was intentionally skipped (e.g. "ShearZ"); null when the
    /// full result set ran.
    /// </summary>
    public string? SizingExcluded { get; set; }

    /// <summary>True when the result is reliable or carries no reliability at all.</summary>
    public bool IsReliable() => Reliability == null || Reliability == "reliable";
}

/// <summary>
/// Shell capacity (Von Mises) ratio result for a single plate.
/// Ratios: demand / design_capacity.
/// </summary>
public class PlateCapacityResult
{
    public int PlateId { get; set; }
    public long RevitElementId { get; set; }
    public double VonMisesRatio { get; set; }
    public double CombinedRatio { get; set; }
    public string GoverningMode { get; set; } = string.Empty;
    public string GoverningCheck { get; set; } = string.Empty;
    public CapacityStatus Status { get; set; }
    public string StatusColor { get; set; } = "#808080";

    /// <summary>
    /// Trust level — see <see cref="MemberCapacityResult.Reliability"/>.
    /// </summary>
    public string Reliability { get; set; } = "reliable";

    /// <summary>
    /// Reason when not reliable — see <see cref="MemberCapacityResult.ReliabilityReason"/>.
    /// </summary>
    public string? ReliabilityReason { get; set; }

    /// <summary>
    /// Calculation that was intentionally skipped, if any — see
    /// <see cref="MemberCapacityResult.SizingExcluded"/>.
    /// </summary>
    public string? SizingExcluded { get; set; }

    /// <summary>True when the result is reliable or carries no reliability at all.</summary>
    public bool IsReliable() => Reliability == null || Reliability == "reliable";
}
