using BrasaVan.AI.UI.Helpers;
using Xunit;

namespace BrasaVan.AI.UI.Tests;

public class InlineWidgetDetectorTests
{
    [Fact]
    public void FindsCapacityBandRatingDeltaAndQuantity()
    {
        var text = "Beam B1 is **Optimal (CR 0.72)**, rated C – Average. Cost €895 → €893 (−0.2%) for 12 kg CO2e.";

        var found = InlineWidgetDetector.FindMatches(text).Select(m => text.Substring(m.Start, m.Length));

        Assert.Equal(new[] { "**Optimal (CR 0.72)**", "C – Average", "€895 → €893 (−0.2%)", "12 kg CO2e" }, found);
    }
}
