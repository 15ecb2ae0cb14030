using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using BrasaVan.Sustainability.Contracts.Domain;

namespace BrasaVan.Revit.Services
{
    /// <summary>
    /// Service for applying color heatmaps to Revit elements based on cost/carbon metrics
    /// </summary>
    public class HeatmapService
    {
        /// <summary>
        /// All overrides are written to this one view, and element ids are resolved against this
        /// document.
        /// </summary>
        private readonly Document _doc;
        private readonly View _activeView;

        // Cached solid fill + line patterns, looked up once per service instance.
        private FillPatternElement? _solidFill;
        private LinePatternElement? _solidLine;

        public HeatmapService(Document doc, View activeView)
        {
            _doc = doc ?? throw new ArgumentNullException(nameof(doc));
            _activeView = activeView ?? throw new ArgumentNullException(nameof(activeView));
        }

        /// <summary>
        /// Check if current view allows color overrides (3D, plan or section views)
        /// </summary>
        public bool IsViewCompatible()
        {
            // Any other view type returns false.
            return _activeView is View3D || _activeView is ViewPlan || _activeView is ViewSection;
        }

        /// <summary>
        /// Apply heatmap colors to selected elements based on metric type
        /// </summary>
        public int ApplyHeatmap(List<ElementData> elements, HeatmapType heatmapType, bool includeCarbonCost)
        {
            // Null or empty input returns 0 without opening a transaction.
            if (elements == null || elements.Count == 0)
                return 0;

            int appliedCount = 0;

            using (Transaction trans = new Transaction(_doc, "Apply Heatmap"))
            {
                trans.Start();

                try
                {
                    // Calculate metric values per element
                    var metricValues = elements
                        .Select(e => GetValueForHeatmap(e, heatmapType, includeCarbonCost))
                        .ToList();

                    double minValue, maxValue;

                    // Capacity colours come from the fixed bands in Pass 2, not from this min/max.
                    if (heatmapType == HeatmapType.CapacityUtilization)
                    {
                        // Capacity Ratio is a fixed 0–1.5 band scale, so we
                        // normalise against the known bounds rather than the
                        // analysed set.
                        minValue = 0;
                        maxValue = 1.5;
                    }
                    else
                    {
                        // For other metrics, ignore unanalyzed (0) elements
                        // when determining the normalisation scale.
                        var validValues = metricValues.Where(v => v > 0).ToList();
                        // If nothing has a positive value, no overrides are applied at all, not
                        // even the grey first pass.
                        if (validValues.Count == 0)
                        {
                            // Rolling back here means the started transaction keeps no changes
                            // when we return early.
                            trans.RollBack();
                            return 0;
                        }
                        minValue = validValues.Min();
                        maxValue = validValues.Max();
                    }

                    // Ids of the heatmapped elements, used to skip them in Pass 1.
                    var heatmapElementIds = new HashSet<long>(
                        elements.Select(e => e.ElementId));

                    // Pass 1 — paint every other element in the active view
                    // with a neutral "unanalyzed" override before we paint
                    // the heatmapped elements, so that elements outside the
                    // analysis stay visibly distinct from the analyzed ones.
                    var unanalyzedOverride = new OverrideGraphicSettings();
                    // The grey override sets projection lines and surface and cut fills, but not
                    // cut lines, so cut edges of unanalysed elements keep their normal line
                    // colour.
                    unanalyzedOverride.SetProjectionLineColor(CapacityUnanalyzedColor);
                    unanalyzedOverride.SetSurfaceForegroundPatternColor(CapacityUnanalyzedColor);
                    unanalyzedOverride.SetCutForegroundPatternColor(CapacityUnanalyzedColor);
                    // Solid fill is required so the surface picks up our
                    // surface-pattern-colour override.
                    if (_solidFill == null)
                    {
                        // First throws if the document has no solid fill pattern. That exception
                        // is caught below and the whole transaction is rolled back.
                        _solidFill = new FilteredElementCollector(_doc)
                            .OfClass(typeof(FillPatternElement))
                            .Cast<FillPatternElement>()
                            .First(fp => fp.GetFillPattern().IsSolidFill);
                    }
                    unanalyzedOverride.SetSurfaceForegroundPatternId(_solidFill.Id);
                    unanalyzedOverride.SetCutForegroundPatternId(_solidFill.Id);

                    // Enumerate every element instance in the view, with no
                    // class filter.
                    var allInViewIds = new FilteredElementCollector(_doc, _activeView.Id)
                        .WhereElementIsNotElementType()
                        .ToElementIds();

                    foreach (var viewElementId in allInViewIds)
                    {
                        // Ids are compared as long values through ElementIdCompat.IdValue because
                        // ElementData carries a long, not an ElementId. Anything in the list is
                        // left to Pass 2, even if it later fails to resolve.
                        if (heatmapElementIds.Contains(ElementIdCompat.IdValue(viewElementId))) continue; // handled in Pass 2

                        _activeView.SetElementOverrides(viewElementId, unanalyzedOverride);
                    }

                    // Pass 2 — apply the per-element heatmap colours.
                    for (int i = 0; i < elements.Count; i++)
                    {
                        var elementData = elements[i];
                        var element = _doc.GetElement(ElementIdCompat.ToElementId(elementData.ElementId));

                        if (element == null)
                            continue;

                        Color color;

                        if (heatmapType == HeatmapType.CapacityUtilization)
                        {
                            // No capacity ratio = unanalyzed; paint it in
                            // the neutral unanalyzed colour.
                            if (!elementData.CapacityRatio.HasValue)
                                color = CapacityUnanalyzedColor;
                            else
                                color = GetCapacityUtilizationColor(elementData.CapacityRatio.Value);
                        }
                        else
                        {
                            // Other metrics still use the per-document
                            // valid-values min/max normalisation.
                            double value = metricValues[i];

                            // Unanalyzed element — paint it at the low end
                            // of the gradient.
                            if (value <= 0)
                            {
                                // This is the same colour as the smallest analysed value
                                // (normalized 0), so the gradient alone does not tell unanalysed
                                // elements apart from the cheapest ones.
                                color = MapValueToColor(0, heatmapType);
                            }
                            else
                            {
                                // Example: with min 100 and max 500, a value of 300 maps to 0.5.
                                // When every analysed value is equal, every analysed element gets
                                // the middle colour.
                                double normalizedValue = maxValue > minValue
                                    ? (value - minValue) / (maxValue - minValue)
                                    : 0.5; // Fallback when all values are the same

                                color = MapValueToColor(normalizedValue, heatmapType);
                            }
                        }

                        // Apply color override to element surface AND projection/cut lines
                        ApplyColorOverride(element, color);

                        // Only elements that resolve in the document are counted, so the result
                        // can be smaller than the input list.
                        appliedCount++;
                    }

                    trans.Commit();
                }
                catch (Exception ex)
                {
                    // The rollback also undoes the grey overrides from Pass 1. The original
                    // exception is kept as the inner exception.
                    trans.RollBack();
                    throw new Exception($"Failed to apply heatmap: {ex.Message}", ex);
                }
            }

            return appliedCount;
        }

        /// <summary>
        /// Apply color override to element surface, cut, and projection lines:
        /// solid fill pattern + line pattern + projection AND cut colour +
        /// projection AND cut line pattern.
        /// </summary>
        private void ApplyColorOverride(Element element, Color color)
        {
            // Lazy-load the solid-fill + line patterns once per
            // service instance.
            if (_solidFill == null)
            {
                _solidFill = new FilteredElementCollector(_doc)
                    .OfClass(typeof(FillPatternElement))
                    .Cast<FillPatternElement>()
                    .First(fp => fp.GetFillPattern().IsSolidFill);
            }
            if (_solidLine == null)
            {
                _solidLine = new FilteredElementCollector(_doc)
                    .OfClass(typeof(LinePatternElement))
                    .Cast<LinePatternElement>()
                    .FirstOrDefault(); // any line pattern works; first is fine
            }

            OverrideGraphicSettings settings = new OverrideGraphicSettings();

            // Projection lines (element edges)
            settings.SetProjectionLineColor(color);
            settings.SetProjectionLinePatternId(_solidLine.Id);

            // Cut lines (if element is cut in the view)
            settings.SetCutLineColor(color);
            settings.SetCutLinePatternId(_solidLine.Id);

            // Surface foreground (the big fill area).
            settings.SetSurfaceForegroundPatternColor(color);
            settings.SetSurfaceForegroundPatternId(_solidFill.Id);

            // Cut foreground (when the element is cut).
            settings.SetCutForegroundPatternColor(color);
            settings.SetCutForegroundPatternId(_solidFill.Id);

            _activeView.SetElementOverrides(element.Id, settings);
        }

        /// <summary>
        /// Clear heatmap colors from elements
        /// </summary>
        public int ClearHeatmap(List<ElementData> elements)
        {
            // Null or empty input returns 0 without opening a transaction.
            if (elements == null || elements.Count == 0)
                return 0;

            int clearedCount = 0;

            using (Transaction trans = new Transaction(_doc, "Clear Heatmap"))
            {
                trans.Start();

                try
                {
                    foreach (var elementData in elements)
                    {
                        var element = _doc.GetElement(ElementIdCompat.ToElementId(elementData.ElementId));
                        if (element == null)
                            continue;

                        // Reset to default graphics (no override)
                        OverrideGraphicSettings settings = new OverrideGraphicSettings();
                        // An empty OverrideGraphicSettings removes the override. Only the listed
                        // elements are reset: elements greyed out by ApplyHeatmap's first pass
                        // keep their grey unless they are passed here too.
                        _activeView.SetElementOverrides(element.Id, settings);

                        clearedCount++;
                    }

                    trans.Commit();
                }
                catch (Exception ex)
                {
                    trans.RollBack();
                    throw new Exception($"Failed to clear heatmap: {ex.Message}", ex);
                }
            }

            return clearedCount;
        }

        /// <summary>
        /// Get legend information for heatmap display
        /// </summary>
        public List<HeatmapLegendItem> GetLegend(List<ElementData> elements, HeatmapType heatmapType, bool includeCarbonCost)
        {
            // Capacity Ratio uses a fixed 0–1.5 band scale. This branch is
            // independent of `elements`.
            if (heatmapType == HeatmapType.CapacityUtilization)
            {
                // This is returned before the null check, so a null or empty list still yields the
                // full band legend.
                return GetCapacityUtilizationLegend();
            }

            var legend = new List<HeatmapLegendItem>();

            if (elements == null || elements.Count == 0)
                return legend;

            // Min and max must be computed exactly as in ApplyHeatmap, using only positive values,
            // or the legend colours will not match the painted elements.
            var metricValues = elements
                .Select(e => GetValueForHeatmap(e, heatmapType, includeCarbonCost))
                .ToList();

            // For the non-CR branch, count only the analyzed elements.
            var validValues = metricValues.Where(v => v > 0).ToList();
            if (validValues.Count == 0)
                return legend;

            double minValue = validValues.Min();
            double maxValue = validValues.Max();

            // Create 5 legend samples across the normalized range
            for (int i = 0; i < 5; i++)
            {
                // Samples fall at 0, 0.25, 0.5, 0.75 and 1. With min 100 and max 500 the labels
                // read 100, 200, 300, 400 and 500.
                double normalized = i / 4.0;
                double value = minValue + (maxValue - minValue) * normalized;
                Color color = MapValueToColor(normalized, heatmapType);

                string label = i == 0 ? $"Low: {FormatValue(value, heatmapType)}"
                    : i == 4 ? $"High: {FormatValue(value, heatmapType)}"
                    : FormatValue(value, heatmapType);

                legend.Add(new HeatmapLegendItem
                {
                    Label = label,
                    Color = ColorToHex(color),
                    WpfBrush = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(color.Red, color.Green, color.Blue))
                });
            }

            return legend;
        }

        /// <summary>
        /// Build the legend for the capacity ratio heatmap from the fixed
        /// Capacity Ratio bands. Independent of analysed values because the
        /// scale is fixed by the 1.5 ceiling.
        /// </summary>
        internal static List<HeatmapLegendItem> GetCapacityUtilizationLegend()
        {
            var legend = new List<HeatmapLegendItem>();
            foreach (var band in ViewFilterHeatmapService.CapacityRatioBands)
            {
                var color = band.Color;
                legend.Add(new HeatmapLegendItem
                {
                    Label = band.Label,
                    Color = $"#{color.Red:X2}{color.Green:X2}{color.Blue:X2}",
                    WpfBrush = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(color.Red, color.Green, color.Blue))
                });
            }
            return legend;
        }

        /// <summary>
        /// Format value for legend display based on heatmap type
        /// </summary>
        private string FormatValue(double value, HeatmapType type)
        {
            switch (type)
            {
                case HeatmapType.Carbon:
                    // Value is kgCO2e
                    if (value >= 1000)
                        return $"{value / 1000.0:N2} tCO₂e";
                    return $"{value:N1} kgCO₂e";

                case HeatmapType.EnergyConsumption:
                    // Value is kWh/yr. Use MWh above 1000.
                    if (value >= 1000)
                        return $"{value / 1000.0:N1} MWh/yr";
                    return $"{value:N0} kWh/yr";

                case HeatmapType.TotalCost:
                case HeatmapType.MaterialCost:
                case HeatmapType.CarbonCost:
                case HeatmapType.EnergyCost:
                    // The euro sign is fixed while N0 rounds to whole units, so 1234.6 becomes
                    // "€1,235" where the culture groups with commas.
                    return $"€{value:N0}";

                default:
                    return $"{value:N2}";
            }
        }

        private string GetUnitLabel(HeatmapType type) => type switch
        {
            HeatmapType.Carbon => "kgCO₂e",
            HeatmapType.EnergyConsumption => "kWh/yr",
            HeatmapType.TotalCost or HeatmapType.MaterialCost
                or HeatmapType.CarbonCost or HeatmapType.EnergyCost => "€",
            _ => ""
        };

        /// <summary>
        /// Get metric value from element based on heatmap type.
        /// TotalCost optionally includes the carbon cost and always adds the
        /// operational energy cost.
        /// </summary>
        private double GetValueForHeatmap(ElementData element, HeatmapType type, bool includeCarbonCost)
        {
            switch (type)
            {
                case HeatmapType.TotalCost:
                    var totalCost = element.TotalCost;
                    if (includeCarbonCost)
                        totalCost += element.CarbonCost;
                    // Energy cost is always added, and carbon cost only when requested. For
                    // example, 1000 + 200 carbon + 50 energy gives 1250 with the flag and 1050
                    // without it.
                    totalCost += element.OperationalEnergyCost;
                    return totalCost;

                case HeatmapType.Carbon:
                    return element.TotalCarbon;

                case HeatmapType.MaterialCost:
                    return element.TotalCost;

                case HeatmapType.CarbonCost:
                    return element.CarbonCost;

                case HeatmapType.EnergyCost:
                    return element.OperationalEnergyCost;

                case HeatmapType.EnergyConsumption:
                    // kWh/yr
                    return element.OperationalEnergyAnnual;

                case HeatmapType.CapacityUtilization:
                    // ApplyHeatmap reads CapacityRatio directly for capacity colours, so a missing
                    // ratio is painted grey there rather than treated as 0.
                    return element.CapacityRatio ?? 0.0;

                default:
                    return element.TotalCost;
            }
        }

        private string GetLegendLabel(HeatmapType type) => type switch
        {
            HeatmapType.TotalCost => "Total Cost (€)",
            HeatmapType.Carbon => "Carbon (kgCO₂e)",
            HeatmapType.MaterialCost => "Material Cost (€)",
            HeatmapType.CarbonCost => "Carbon Cost (€)",
            HeatmapType.EnergyCost => "Energy Cost (€)",
            HeatmapType.EnergyConsumption => "Energy Consumption (kWh/yr)",
            HeatmapType.CapacityUtilization => "Capacity Ratio (0.0–1.5)",
            _ => "Value"
        };

        /// <summary>
        /// Five-band 0–1.5 capacity ratio gradient — same thresholds and
        /// colours as <see cref="ViewFilterHeatmapService.CapacityRatioBands"/>.
        /// Internal so the ApplyHeatmap pipeline can read it directly
        /// without round-tripping through the legend.
        /// </summary>
        internal static Color GetCapacityUtilizationColor(double cr)
        {
            double clampedCr = Math.Max(cr, 0.0);
            // The first band whose Hi exceeds the ratio wins, so this relies on the bands being
            // ordered by ascending Hi. Negative ratios are clamped to 0 and land in the first
            // band.
            foreach (var band in ViewFilterHeatmapService.CapacityRatioBands)
            {
                if (clampedCr < band.Hi)
                    return band.Color;
            }
            // A ratio at or above every band's Hi falls through to the last band.
            return ViewFilterHeatmapService.CapacityRatioBands[
                ViewFilterHeatmapService.CapacityRatioBands.Count - 1].Color;
        }

        private Color[] GetGradient(HeatmapType heatmapType)
        {
            switch (heatmapType)
            {
                case HeatmapType.TotalCost:           return TotalCostGradient;
                case HeatmapType.Carbon:              return CarbonGradient;
                case HeatmapType.MaterialCost:        return MaterialCostGradient;
                case HeatmapType.CarbonCost:          return CarbonCostGradient;
                case HeatmapType.EnergyCost:          return EnergyCostGradient;
                case HeatmapType.EnergyConsumption:   return EnergyConsumptionGradient;
                default:                              return TotalCostGradient;
            }
        }

        private Color MapValueToColor(double normalizedValue, HeatmapType type)
        {
            Color[] gradient = GetGradient(type);

            // Clamp normalized value to [0.0, 1.0]
            normalizedValue = Math.Max(0, Math.Min(1, normalizedValue));

            // Map normalized value to gradient index
            double gradientPosition = normalizedValue * (gradient.Length - 1);
            // With five stops, normalized 0.6 gives position 2.4, so the colour blends 40% of the
            // way from stop 2 to stop 3.
            int color1Index = (int)Math.Floor(gradientPosition);
            double blend = gradientPosition - color1Index;

            // Handle edge case where normalized value is exactly 1.0
            if (color1Index >= gradient.Length - 1)
                return gradient[gradient.Length - 1];

            // Interpolate between two gradient colors
            Color color1 = gradient[color1Index];
            Color color2 = gradient[color1Index + 1];

            // The byte cast truncates, and blend stays in [0, 1), so each channel stays between
            // the two stop values and cannot overflow. For example, red 255 to 244 at blend 0.5
            // gives 249.5, which becomes 249.
            byte red = (byte)(color1.Red + (color2.Red - color1.Red) * blend);
            byte green = (byte)(color1.Green + (color2.Green - color1.Green) * blend);
            byte blue = (byte)(color1.Blue + (color2.Blue - color1.Blue) * blend);

            return new Color(red, green, blue);
        }

        private string ColorToHex(Color color)
        {
            // Produces two upper-case hex digits per channel, so (244, 67, 54) becomes "#F44336".
            return $"#{color.Red:X2}{color.Green:X2}{color.Blue:X2}";
        }

        private static readonly Color[] TotalCostGradient =
        {
            new Color(46, 125, 50),
            new Color(139, 195, 74),
            new Color(255, 235, 59),
            new Color(255, 152, 0),
            new Color(244, 67, 54)
        };

        private static readonly Color[] CarbonGradient =
        {
            new Color(33, 150, 243),
            new Color(3, 169, 244),
            new Color(255, 235, 59),
            new Color(255, 87, 34),
            new Color(183, 28, 28)
        };

        private static readonly Color[] MaterialCostGradient =
        {
            new Color(0, 200, 83),
            new Color(255, 193, 7),
            new Color(255, 87, 34),
            new Color(213, 0, 0),
            new Color(123, 31, 162)
        };

        private static readonly Color[] CarbonCostGradient =
        {
            new Color(0, 150, 136),
            new Color(255, 235, 59),
            new Color(255, 87, 34),
            new Color(198, 40, 40),
            new Color(121, 85, 72)
        };

        private static readonly Color[] EnergyCostGradient =
        {
            new Color(76, 175, 80),
            new Color(255, 235, 59),
            new Color(255, 152, 0),
            new Color(244, 67, 54),
            new Color(63, 81, 181)
        };

        private static readonly Color[] EnergyConsumptionGradient =
        {
            new Color(13, 71, 161),
            new Color(33, 150, 243),
            new Color(255, 235, 59),
            new Color(255, 152, 0),
            new Color(198, 40, 40)
        };

        // Neutral grey for elements outside the analysis.
        internal static readonly Color CapacityUnanalyzedColor = new Color(160, 160, 160);
    }

    /// <summary>
    /// Legend item for heatmap display
    /// </summary>
    public class HeatmapLegendItem
    {
        public string Label { get; set; }
        /// <summary>
        /// Holds a "#RRGGBB" hex string, not a Revit Color.
        /// </summary>
        public string Color { get; set; }
        public System.Windows.Media.SolidColorBrush? WpfBrush { get; set; }
    }
}
