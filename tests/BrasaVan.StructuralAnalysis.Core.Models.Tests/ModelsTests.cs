/*
 * Checks the capacity colour bands, how analysis requests resolve their parameters, and design
 * strength by material class.
 */
using BrasaVan.StructuralAnalysis.Api;
using BrasaVan.StructuralAnalysis.Core.Models;
using Xunit;

namespace BrasaVan.StructuralAnalysis.Core.Models.Tests;

public class ModelsTests
{
    /// <summary>
    /// 0.80 still falls in band 1, while 0.81 moves to band 2; NaN also lands in band 2.
    /// </summary>
    [Theory]
    [InlineData(0.64, 0, "#D97706")]
    [InlineData(0.80, 1, "#2D9A63")]
    [InlineData(0.81, 2, "#EF4444")]
    [InlineData(double.NaN, 2, "#EF4444")]
    public void ColourScale_PutsRatiosInTheirBands(double ratio, int band, string hex)
    {
        Assert.Equal(band, CapacityColorScale.BandIndex(ratio));
        Assert.Equal(hex, CapacityColorScale.Hex(ratio));
    }

    [Fact]
    public void RequestParameters_NestedObjectWinsOverFlatFields()
    {
        var flat = new StrAnalysisRequest { LiveLoad_kNm2 = 5.0 }.ResolveParameters();
        // A nested Parameters object replaces the flat fields as a whole, so its default live load
        // of 3.0 wins over the flat 5.0.
        var nested = new StrAnalysisRequest { LiveLoad_kNm2 = 5.0, Parameters = new CapacityCheckParameters() }.ResolveParameters();

        Assert.Equal(5.0, flat.LiveLoad_kNm2);
        Assert.Equal(3.0, nested.LiveLoad_kNm2);
        Assert.Equal(150.0, nested.ReinforcementKgPerM3[MemberKind.Slab]);
    }

    [Theory]
    [InlineData("steel", 355.0, 355.0)]
    [InlineData("Timber", 24.0, 14.769)]
    public void DesignStrength_FollowsTheMaterialClass(string cls, double strength, double expected)
    {
        var m = new MaterialStrength { Class = cls, Fy = strength, Fmk = strength };
        // Timber's Fmk of 24 gives 14.769, about 0.615 of it, while steel's Fy of 355 passes
        // unchanged; an unknown class such as glass throws.
        Assert.Equal(expected, m.GetDesignStrength(), 3);
        Assert.Throws<System.NotSupportedException>(() => new MaterialStrength { Class = "glass" }.GetDesignStrength());
    }
}
