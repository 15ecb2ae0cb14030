using System.Collections.Generic;
using BrasaVan.StructuralAnalysis.Api;
using BrasaVan.StructuralAnalysis.Core.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BrasaVan.StructuralAnalysis.Core.Models.Tests;

public class ModelsTests
{
    [Theory]
    [InlineData(0.64, 0, "#D97706")]
    [InlineData(0.65, 1, "#2D9A63")]
    [InlineData(0.80, 1, "#2D9A63")]
    [InlineData(0.81, 2, "#EF4444")]
    [InlineData(double.NaN, 2, "#EF4444")]
    public void ColourScale_PutsRatiosInTheirBands(double ratio, int band, string hex)
    {
        Assert.Equal(band, CapacityColorScale.BandIndex(ratio));
        Assert.Equal(hex, CapacityColorScale.Hex(ratio));
    }

    [Fact]
    public void SkyCivModel_SerialisesUnderTheSolverNames()
    {
        var model = new SkyCivModel();
        model.Nodes["1"] = new SkyCivNode { X = 1, Y = 2, Z = 3 };
        model.Members["1"] = new SkyCivMember { NodeA = 1, NodeB = 2, SectionId = 4 };
        model.SkyCivMemberToRevitId[1] = 99;

        var json = JObject.Parse(JsonConvert.SerializeObject(model));

        Assert.Equal(2.0, (double)json["nodes"]!["1"]!["y"]!);
        Assert.Equal(2, (int)json["members"]!["1"]!["node_B"]!);
        Assert.Equal("FFFFFF", (string)json["members"]!["1"]!["fixity_A"]!);
        Assert.Null(json["plates"]);                      // unset, left out
        Assert.Null(json["SkyCivMemberToRevitId"]);        // id maps stay on the client
        Assert.NotNull(json["self_weight"]!["1"]);
    }

    [Fact]
    public void JobStatus_ReadsTheServersStatusText()
    {
        var status = JsonConvert.DeserializeObject<StrAnalysisJobStatus>(
            "{\"JobId\":\"j1\",\"Status\":\"Succeeded\",\"Result\":{\"Success\":true,\"Stability\":{\"Status\":\"unstable\",\"Reason\":\"mechanism\"}}}")!;

        Assert.Equal(StrJobStatus.Succeeded, status.Status);
        Assert.Equal("unstable", status.Result.Stability.Status);
    }

    [Fact]
    public void RequestParameters_NestedObjectWinsOverFlatFields()
    {
        var flat = new StrAnalysisRequest { LiveLoad_kNm2 = 5.0 }.ResolveParameters();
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
        Assert.Equal(expected, m.GetDesignStrength(), 3);
        Assert.Throws<System.NotSupportedException>(() => new MaterialStrength { Class = "glass" }.GetDesignStrength());
    }

    [Fact]
    public void CalcNote_SplitsClauseValueSourceAndTags()
    {
        var trace = new CapacityTrace
        {
            CheckType = "Bending", CapacityValue = 10, Ratio = 0.9, Reliability = "indicative", ReliabilityReason = "section assumed",
            Inputs = new List<TraceInput> { new() { Label = "Section", Value = "IPE 200 (catalog)" }, new() { Label = "fy", Value = "355", IsAssumed = true } },
            Steps = new List<TraceStep> { new() { Formula = "[EN 1993-1-1 6.2.5] M / Mc" } },
        };

        Assert.Equal("IPE 200", CalcNoteFormat.Section(trace));
        Assert.Equal(("355", ""), CalcNoteFormat.SplitValueSource("355"));
        Assert.Equal("EN 1993-1-1 6.2.5", CalcNoteFormat.StepClause(trace.Steps[0].Formula));
        Assert.Equal("M / Mc", CalcNoteFormat.StepFormula(trace.Steps[0].Formula));
        Assert.Single(CalcNoteFormat.ListedInputs(trace));
        Assert.Contains(CalcNoteFormat.RowTags(trace), t => t.Label == "indicative" && t.Reason == "section assumed");
        Assert.Equal("Over capacity", CalcNoteFormat.VerdictLabel(new CapacityTrace { CapacityValue = 1, Ratio = 1.2 }));
        Assert.False(CalcNoteFormat.HasRatio(new CapacityTrace { IsNoDemand = true, CapacityValue = 1 }));
    }
}
