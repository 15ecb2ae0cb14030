using System.Reflection;
using System.Text.RegularExpressions;
using BrasaVan.AI.UI.Helpers;
using Xunit;

namespace BrasaVan.AI.UI.Tests;

/// <summary>
/// FindMatches cannot run without WPF: each match carries a factory typed on a WPF inline. The
/// detector's patterns themselves are plain regexes, so they are read and run here.
/// </summary>
public class InlineWidgetDetectorTests
{
    private static string Detect(string pattern, string text) =>
        ((Regex)typeof(InlineWidgetDetector).GetField(pattern, BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!)
            .Match(text).Value;

    [Fact]
    public void DetectsCapacityBandRatingDeltaAndQuantity()
    {
        const string text = "Beam B1 is **Optimal (CR 0.72)**, rated C – Average. Cost €895 → €893 (−0.2%) for 1.5 kg and 12 kg CO2e.";

        Assert.Equal("Optimal (CR 0.72)", Detect("CapacityBandRegex", text));
        Assert.Equal("", Detect("CapacityBandRegex", "The layout is optimal."));
        Assert.Equal("C – Average", Detect("SsdRatingRegex", text));
        Assert.Equal("€895 → €893 (−0.2%)", Detect("DeltaRegex", text));
        Assert.Equal("1.5 kg", Detect("QuantityUnitRegex", text));
        Assert.Equal("12 kg CO2e", Detect("QuantityUnitRegex", text.Substring(text.IndexOf("12 kg"))));
    }
}
