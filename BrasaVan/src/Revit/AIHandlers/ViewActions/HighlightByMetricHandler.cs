/*
 * Colours elements in the active Revit view in one of three ways chosen from the AI tool input:
 * painting a given list of UniqueIds, painting whatever an AIElementFilter match returns, or
 * drawing a heat map over analysis values. Prepare parses the input into fields and picks the
 * mode; Revit then calls Execute on its API thread. Execute tries the id path first, then the
 * filter path, then the heat map, and each path ends with one transaction and a JSON result. The
 * caller awaits WaitAsync, which is released once per Execute, and then reads GetResultJson. All
 * state lives in instance fields, so runs must not overlap.
 */
using BrasaVan.AI.Commands;
using BrasaVan.Sustainability.Contracts.Api.V2;
using BrasaVan.Revit.Services;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System;
using System.Collections.Generic;

namespace BrasaVan.Revit.AIHandlers.ViewActions;

public class HighlightByMetricHandler : IRevitAICommand, IExternalEventHandler
{
    /// <summary>
    /// Starts at zero with a maximum of one; Execute releases it once in its finally block, and
    /// that release is what WaitAsync waits for.
    /// </summary>
    private readonly SemaphoreSlim _done = new(0, 1);
    private UIApplication _uiApp = null!;
    /// <summary>
    /// This is the heat-map metric; Prepare falls back to 'carbon' when none is given, and any
    /// unrecognised value is also scored as carbon.
    /// </summary>
    private string _metric = "carbon";
    private string _resultJson = "{}";
    private string? _customColor;
    private UnifiedAnalysisResponse? _context;
    /// <summary>
    /// Null unless element_ids arrived as a JSON array; an empty array leaves an empty list, which
    /// Execute treats as if no ids were given, so the run falls through to the heat map.
    /// </summary>
    private List<string>? _elementIds;
    private bool _preserveExisting;
    /// <summary>
    /// True only when a colour and at least one filter criterion were given without element_ids; a
    /// request with no colour falls through to the heat map instead.
    /// </summary>
    private bool _filterMode;
    private JObject? _input;

    public string CommandName => "highlight_elements";
    public string Description => "Color-code elements in the active view — either by metric heat-map across all elements, or by painting a specific list of element IDs a fixed colour (e.g. red) while greying everything else out.";

    /// <summary>
    /// Parsed from a literal on each access; the description steers the model between the modes,
    /// while Prepare and Execute decide which path actually runs.
    /// </summary>
    public JObject ToolDefinition => JObject.Parse(@"{
            ""name"": ""highlight_elements"",
            ""description"": ""Color-code elements in the active Revit view.\n\nFOUR MODES — pick the right one:\n1. element_ids + color: paint specific elements by UniqueId, grey everything else. Use when you have the IDs.\n2. element_ids + color + preserve_existing=true: paint ONLY those elements, leave all other overrides untouched. Use when a heat-map or filter is already active and the user wants to annotate on top ('mark this one purple without changing the rest').\n3. category/filter + color [+ preserve_existing]: paint ALL elements matching a category/material/structural filter in a solid colour — no IDs needed. Use when the user says 'highlight all columns in yellow', 'colour all walls red', 'paint overstressed elements orange'. Supply category and/or metric+operator+value and a color. Add preserve_existing=true to keep existing overrides on non-matching elements.\n4. metric (heat map): supply only a metric name — ALL elements get a green-to-red gradient. Use for 'colour by carbon', 'heat map by capacity ratio'.\n\nDecision guide:\n- Have specific UniqueIds? → mode 1 or 2.\n- 'highlight all [category]' / 'colour all [type]' / no IDs available? → mode 3 (category filter).\n- 'colour by carbon/cost/energy/CR' with no specific target? → mode 4 (heat map).\n- Existing highlights must be preserved? → add preserve_existing=true."",
            ""input_schema"": {
                ""type"": ""object"",
                ""properties"": {
                    ""element_ids"": {
                        ""type"": ""array"",
                        ""items"": { ""type"": ""string"" },
                        ""description"": ""UniqueId strings to highlight. When supplied, category/filter fields are ignored.""
                    },
                    ""category"": {
                        ""type"": ""string"",
                        ""description"": ""Revit category name to match, e.g. 'Structural Columns', 'Walls', 'Floors', 'Structural Framing'. Used in filter mode (mode 3).""
                    },
                    ""material"": {
                        ""type"": ""string"",
                        ""description"": ""Material name filter, e.g. 'Concrete', 'Steel'. Used in filter mode (mode 3).""
                    },
                    ""structural_status"": {
                        ""type"": ""string"",
                        ""enum"": [""Overstressed"", ""Critical"", ""Optimal"", ""Underutilised""],
                        ""description"": ""Filter by structural status band. Used in filter mode (mode 3).""
                    },
                    ""metric"": {
                        ""type"": ""string"",
                        ""enum"": [""carbon"", ""cost"", ""energy"", ""capacity_ratio""],
                        ""description"": ""In heat-map mode (no color supplied): gradient metric for all elements. In filter mode (color supplied + operator + value): filter criterion.""
                    },
                    ""operator"": {
                        ""type"": ""string"",
                        ""enum"": [""greaterThan"", ""lessThan"", ""between"", ""equals""],
                        ""description"": ""Comparison operator for metric filter (mode 3).""
                    },
                    ""value"": {
                        ""type"": ""number"",
                        ""description"": ""Threshold value for metric filter (mode 3).""
                    },
                    ""color"": {
                        ""type"": ""string"",
                        ""description"": ""Solid hex colour to apply, e.g. '#ef6259' (red/attention), '#e0b04d' (amber/caution), '#34c08a' (green/good), '#5b8def' (blue/structural), '#3fb8c9' (teal/brand). Required for modes 1–3; omit for heat-map mode 4.""
                    },
                    ""preserve_existing"": {
                        ""type"": ""boolean"",
                        ""description"": ""When true: only target elements are painted, all other elements keep their current overrides. When false (default): non-matching elements are greyed out.""
                    }
                }
            }
        }");

    public void Prepare(JObject input, UnifiedAnalysisResponse context)
    {
        _input           = input;
        _metric          = input["metric"]?.ToString() ?? "carbon";
        _customColor     = input["color"]?.ToString();
        _context         = context;
        _resultJson      = "{}";
        // When the key is absent the default is false, which means non-target elements get greyed
        // out.
        _preserveExisting = input["preserve_existing"]?.Value<bool>() ?? false;

        var idsToken = input["element_ids"];
        // element_ids takes priority over every filter field: once it is an array, filter mode is
        // switched off regardless of category or metric.
        if (idsToken is { Type: JTokenType.Array })
        {
            _elementIds  = idsToken.ToObject<List<string>>() ?? [];
            _filterMode  = false;
        }
        else
        {
            _elementIds = null;
            // Filter mode: only when at least one filter criterion is present
            bool hasFilter = input["category"] != null || input["material"] != null
                          || input["structural_status"] != null || input["name_contains"] != null
                          || input["level_name"] != null || input["filter_parameters"] != null
                          || (input["operator"] != null && input["value"] != null);
            // Example: {category:'Walls', color:'#e0b04d'} turns filter mode on, but
            // {category:'Walls'} with no colour does not, so Execute draws a metric heat map
            // instead; operator only counts as a criterion together with value.
            _filterMode = hasFilter && _customColor != null;
        }
    }

    public string GetResultJson() => _resultJson;
    public Task WaitAsync(CancellationToken ct) => _done.WaitAsync(ct);
    public string GetName() => "BrasaVan AI: Highlight by Metric";

    public void Execute(UIApplication uiapp)
    {
        _uiApp = uiapp;
        try
        {
            var uiDoc = uiapp.ActiveUIDocument;
            var doc   = uiDoc.Document;
            var view  = doc.ActiveView;
            // Looked up once per run and shared by every path; when no solid fill pattern exists,
            // the overrides below carry colours only, with no pattern id.
            var solidFillId = GetSolidFillPatternId(doc);

            // ── Specific element_ids path: paint named elements one colour, grey
            //    (or leave alone, if preserve_existing=true) everything else ────
            if (_elementIds != null && _elementIds.Count > 0)
            {
                // UniqueIds are compared ignoring case, so ids supplied in a different case from
                // the model still match.
                var idSet = new HashSet<string>(_elementIds, StringComparer.OrdinalIgnoreCase);
                // Without a colour, the id path paints RGB 239,68,68.
                var paintColor = _customColor != null ? ParseHexColor(_customColor) : new Autodesk.Revit.DB.Color(239, 68, 68);

                // Non-targets get light grey lines and fills at 60 percent transparency, while the
                // paint override has no transparency, so targets stand out as solid.
                var greyColor = new OverrideGraphicSettings();
                greyColor.SetProjectionLineColor(new Autodesk.Revit.DB.Color(180, 180, 180));
                greyColor.SetSurfaceForegroundPatternColor(new Autodesk.Revit.DB.Color(200, 200, 200));
                greyColor.SetCutForegroundPatternColor(new Autodesk.Revit.DB.Color(200, 200, 200));
                greyColor.SetSurfaceTransparency(60);
                if (solidFillId != ElementId.InvalidElementId)
                {
                    greyColor.SetSurfaceForegroundPatternId(solidFillId);
                    greyColor.SetCutForegroundPatternId(solidFillId);
                }

                var paintOverride = new OverrideGraphicSettings();
                paintOverride.SetProjectionLineColor(paintColor);
                paintOverride.SetSurfaceForegroundPatternColor(paintColor);
                paintOverride.SetCutForegroundPatternColor(paintColor);
                if (solidFillId != ElementId.InvalidElementId)
                {
                    paintOverride.SetSurfaceForegroundPatternId(solidFillId);
                    paintOverride.SetCutForegroundPatternId(solidFillId);
                }

                // Only non-type elements visible in the view are visited, so requested ids that
                // are not in the view are simply not counted.
                var allInView = new FilteredElementCollector(doc, view.Id)
                    .WhereElementIsNotElementType()
                    .ToElementIds().ToList();

                int count = 0;
                using (var tx = new Transaction(doc, "AI Highlight: specific elements"))
                {
                    tx.Start();
                    // With preserve_existing, only targets are written; otherwise every visited
                    // element receives either the paint or the grey override, replacing whatever
                    // override it had.
                    if (_preserveExisting)
                    {
                        // Only touch the target elements — existing overrides on everything else are preserved
                        foreach (var id in allInView)
                        {
                            var elem = doc.GetElement(id);
                            if (elem == null || !idSet.Contains(elem.UniqueId))
                                continue;
                            view.SetElementOverrides(id, paintOverride);
                            count++;
                        }
                    }
                    else
                    {
                        foreach (var id in allInView)
                        {
                            var elem = doc.GetElement(id);
                            if (elem == null) continue;
                            bool isTarget = idSet.Contains(elem.UniqueId);
                            view.SetElementOverrides(id, isTarget ? paintOverride : greyColor);
                            if (isTarget) count++;
                        }
                    }
                    tx.Commit();
                }

                var resultColor = _customColor ?? "#EF6259";
                var preserveNote = _preserveExisting ? " Other elements' highlights are preserved." : " All other elements greyed out.";
                // Comparing totalRequested with elementsHighlighted shows how many requested ids
                // were not found in the view; for example, 5 ids with 3 present reports 3 of 5.
                _resultJson = JsonConvert.SerializeObject(new
                {
                    success            = true,
                    message            = $"Coloured {count} element(s) in {resultColor}.{preserveNote}",
                    elementsHighlighted = count,
                    totalRequested     = _elementIds.Count,
                    color              = resultColor,
                    preserveExisting   = _preserveExisting
                });
                return;
            }

            // ── Filter-mode path: element_ids not supplied, filter criteria + color ──────
            // supplied → use AIElementFilter.
            if (_filterMode && _input != null)
            {
                // The null-forgiving operator holds because Prepare only sets filter mode when a
                // colour is present.
                var paintColor = ParseHexColor(_customColor!);

                var greyColor2 = new OverrideGraphicSettings();
                greyColor2.SetProjectionLineColor(new Autodesk.Revit.DB.Color(180, 180, 180));
                greyColor2.SetSurfaceForegroundPatternColor(new Autodesk.Revit.DB.Color(200, 200, 200));
                greyColor2.SetCutForegroundPatternColor(new Autodesk.Revit.DB.Color(200, 200, 200));
                greyColor2.SetSurfaceTransparency(60);
                if (solidFillId != ElementId.InvalidElementId)
                {
                    greyColor2.SetSurfaceForegroundPatternId(solidFillId);
                    greyColor2.SetCutForegroundPatternId(solidFillId);
                }

                var paintOverride = new OverrideGraphicSettings();
                paintOverride.SetProjectionLineColor(paintColor);
                paintOverride.SetSurfaceForegroundPatternColor(paintColor);
                paintOverride.SetCutForegroundPatternColor(paintColor);
                if (solidFillId != ElementId.InvalidElementId)
                {
                    paintOverride.SetSurfaceForegroundPatternId(solidFillId);
                    paintOverride.SetCutForegroundPatternId(solidFillId);
                }

                // Only a view with neither matching nor non-matching elements counts as a failure;
                // with no matches but some non-matches, the run still succeeds, painting nothing
                // and greying the rest unless preserve_existing is set.
                var filterResult = AIElementFilter.Apply(doc, view, _input, _context);
                if (filterResult.Matching.Count == 0 && filterResult.NonMatching.Count == 0)
                {
                    _resultJson = JsonConvert.SerializeObject(new
                    { success = false, message = "No elements in active view matched the filter." });
                    return;
                }

                int painted = 0;
                using (var tx = new Transaction(doc, $"AI Highlight: filter colour {_customColor}"))
                {
                    tx.Start();
                    foreach (var id in filterResult.Matching)
                    {
                        view.SetElementOverrides(id, paintOverride);
                        painted++;
                    }
                    // With preserve_existing, non-matching elements are not written at all, so an
                    // earlier heat map or highlight on them survives.
                    if (!_preserveExisting)
                        foreach (var id in filterResult.NonMatching)
                            view.SetElementOverrides(id, greyColor2);
                    tx.Commit();
                }

                var fullDesc = _preserveExisting ? "Other elements' highlights preserved." : $"{filterResult.NonMatching.Count} other elements greyed out.";
                _resultJson = JsonConvert.SerializeObject(new
                {
                    success      = true,
                    message      = $"Coloured {painted} elements in {_customColor}. {fullDesc}",
                    matching     = painted,
                    color        = _customColor,
                    preserveExisting = _preserveExisting
                });
                return;
            }

            // ── Heat-map path: gradient by metric, all elements ────────────────────────
            if (_context?.Elements == null || _context.Elements.Count == 0)
            {
                // The heat map needs analysis data; when the context has no elements, nothing is
                // coloured and the run reports failure.
                _resultJson = JsonConvert.SerializeObject(new { success = false, message = "No analysis data loaded." });
                return;
            }

            // Build element ID → metric value map
            var metricValues = new Dictionary<string, double>();
            // Entries are keyed by the analysis ElementId and later looked up with each Revit
            // element's UniqueId, so only entries whose ElementId equals a UniqueId get coloured;
            // a repeated id keeps its last value.
            foreach (var e in _context.Elements)
            {
                if (_metric == "capacity_ratio")
                {
                    // Entries with no structural data, or with a negative combined ratio, are left
                    // out of the map and so stay uncoloured.
                    if (e.Structural == null || e.Structural.CombinedRatio < 0) continue;
                    metricValues[e.ElementId] = e.Structural.CombinedRatio;
                }
                else
                {
                    if (e.Sustainability == null) continue;
                    // cost reads MaterialCostEur, energy reads EnergyCostEur with a missing value
                    // counted as 0, and every other metric name reads CarbonKgCo2eq.
                    double val = _metric switch
                    {
                        "cost"   => e.Sustainability.MaterialCostEur,
                        "energy" => e.Sustainability.EnergyCostEur ?? 0,
                        _        => e.Sustainability.CarbonKgCo2eq   // carbon default
                    };
                    metricValues[e.ElementId] = val;
                }
            }

            // Structural heatmap uses absolute capacity-ratio bands instead of the
            // percentile-stretched scale used for carbon/cost/energy.
            if (_metric == "capacity_ratio")
            {
                // The inverted filter keeps everything except structural foundations, so
                // foundations keep their current look in the capacity view.
                var catFilter = new ElementCategoryFilter(BuiltInCategory.OST_StructuralFoundation, inverted: true);
                var allInView = new FilteredElementCollector(doc, view.Id)
                    .WhereElementIsNotElementType()
                    .WherePasses(catFilter)
                    .ToElementIds().ToList();

                int count2 = 0;
                using (var tx = new Transaction(doc, "AI Highlight: capacity_ratio"))
                {
                    tx.Start();
                    foreach (var id in allInView)
                    {
                        var elem = doc.GetElement(id);
                        if (elem == null) continue;
                        if (!metricValues.TryGetValue(elem.UniqueId, out double ratio)) continue;

                        // A supplied colour replaces the banded colour for every element, giving
                        // one solid colour; otherwise HeatmapService picks the colour from the raw
                        // ratio, with no rescaling.
                        Autodesk.Revit.DB.Color color = _customColor != null
                            ? ParseHexColor(_customColor)
                            : HeatmapService.GetCapacityUtilizationColor(ratio);

                        // Each element gets its own settings object because the colour can differ
                        // per element.
                        var ovr = new OverrideGraphicSettings();
                        ovr.SetProjectionLineColor(color);
                        ovr.SetSurfaceForegroundPatternColor(color);
                        ovr.SetCutForegroundPatternColor(color);
                        if (solidFillId != ElementId.InvalidElementId)
                        {
                            ovr.SetSurfaceForegroundPatternId(solidFillId);
                            ovr.SetCutForegroundPatternId(solidFillId);
                        }
                        view.SetElementOverrides(id, ovr);
                        count2++;
                    }
                    tx.Commit();
                }

                // The bands array is a fixed literal that describes the legend; it is not computed
                // from the values painted here.
                _resultJson = JsonConvert.SerializeObject(new
                {
                    success              = true,
                    message              = $"Highlighted {count2} elements by capacity ratio (3-band absolute thresholds).",
                    elementsHighlighted  = count2,
                    metric               = _metric,
                    bands                = new[]
                    {
                        new { min = 0.0,  max = 0.65, color = "#D97706", label = "Underutilised" },
                        new { min = 0.65, max = 0.8,  color = "#2D9A63", label = "Optimal" },
                        new { min = 0.8,  max = 99.0, color = "#EF4444", label = "Overstressed" }
                    }
                });
                return;
            }

            // ── Clip max to 95th percentile so extreme outliers don't compress the rest ──
            var sorted  = metricValues.Values.OrderBy(v => v).ToList();
            double lo   = sorted[0];
            // The index is (int)(count × 0.95), capped at the last index. With 10 values, 9.5
            // truncates to 9, the maximum; with 21 values it is 19, so only the largest value is
            // dropped; with 100 values it is 95, so the top four values lie at or above hi.
            double hi   = sorted[Math.Min((int)(sorted.Count * 0.95), sorted.Count - 1)];
            double range = hi - lo;
            // Using 1.0 when the values are equal avoids dividing by zero; every ratio then comes
            // out as 0, and all elements share the low-end colour.
            if (range < 1e-9) range = 1.0; // all identical

            // Unlike the capacity path, this collection includes structural foundations.
            var viewElements = new FilteredElementCollector(doc, view.Id)
                .WhereElementIsNotElementType()
                .ToElementIds().ToList();

            int heatCount = 0;
            using (var tx = new Transaction(doc, $"AI Highlight: {_metric}"))
            {
                tx.Start();
                foreach (var id in viewElements)
                {
                    var elem = doc.GetElement(id);
                    if (elem == null) continue;
                    if (!metricValues.TryGetValue(elem.UniqueId, out double val)) continue;

                    // Values are mapped to 0–1 and clamped, so anything above the 95th-percentile
                    // cap takes the top colour; for example, lo 100, hi 500 and val 300 give a
                    // ratio of 0.5.
                    double ratio = Math.Max(0, Math.Min(1.0, (val - lo) / range));
                    // As in the capacity path, a custom colour flattens the gradient into a single
                    // colour.
                    var color = _customColor != null
                        ? ParseHexColor(_customColor)
                        : HeatMapColor(ratio);

                    var ovr = new OverrideGraphicSettings();
                    ovr.SetProjectionLineColor(color);
                    // Also apply surface fill colour for solid in-view highlight
                    ovr.SetSurfaceForegroundPatternColor(color);
                    ovr.SetCutForegroundPatternColor(color);
                    if (solidFillId != ElementId.InvalidElementId)
                    {
                        ovr.SetSurfaceForegroundPatternId(solidFillId);
                        ovr.SetCutForegroundPatternId(solidFillId);
                    }
                    view.SetElementOverrides(id, ovr);
                    heatCount++;
                }
                tx.Commit();
            }

            // scaleMin and scaleMax are rounded to two decimals for the legend; hi is the capped
            // value, not the true maximum.
            _resultJson = JsonConvert.SerializeObject(new
            {
                success             = true,
                message             = $"Highlighted {heatCount} elements by {_metric}. Scale: {Math.Round(lo, 2)} – {Math.Round(hi, 2)} (95th‑pct cap).",
                elementsHighlighted = heatCount,
                metric              = _metric,
                scaleMin            = Math.Round(lo, 2),
                scaleMax            = Math.Round(hi, 2)
            });
        }
        catch (Exception ex)
        {
            // Exceptions from the collectors, the transactions or the index lookups become a
            // failure result, and the finally block still releases the waiter.
            _resultJson = JsonConvert.SerializeObject(new { success = false, message = ex.Message });
        }
        finally { _done.Release(); }
    }

    /// <summary>
    /// Strips leading '#' characters and needs exactly six hex digits, so '#34c08a' gives
    /// 52,192,138. Shorter forms such as '#fff', or non-hex characters that make Convert.ToByte
    /// throw, fall back to 239,68,68.
    /// </summary>
    private static Autodesk.Revit.DB.Color ParseHexColor(string hex)
    {
        try
        {
            hex = hex.TrimStart('#');
            if (hex.Length == 6)
                return new Autodesk.Revit.DB.Color(Convert.ToByte(hex[..2], 16), Convert.ToByte(hex[2..4], 16), Convert.ToByte(hex[4..6], 16));
        }
        catch { }
        return new Autodesk.Revit.DB.Color(239, 68, 68);
    }

    // Green → yellow → red gradient over a normalised 0–1 ratio
    private static Autodesk.Revit.DB.Color HeatMapColor(double ratio)
    {
        // Blue is always 0. Below 0.5, red rises from 0 while green stays at 180; from 0.5 upward,
        // red is 180 and green falls to 0. For example, 0 gives 0,180,0; 0.25 gives 100,180,0; 0.5
        // gives 180,180,0; 1 gives 180,0,0.
        byte r, g;
        byte b = 0;

        if (ratio < 0.5)
        {
            r = (byte)(ratio * 2.0 * 200.0);
            g = 180;
        }
        else
        {
            r = 180;
            g = (byte)((1.0 - ratio) * 2.0 * 180.0);
        }

        return new Autodesk.Revit.DB.Color(r, g, b);
    }

    /// <summary>
    /// Returns the id of the first fill pattern element whose pattern is a solid fill, or
    /// InvalidElementId when the document has none; callers test for InvalidElementId before
    /// setting pattern ids.
    /// </summary>
    private static ElementId GetSolidFillPatternId(Document doc)
    {
        var collector = new FilteredElementCollector(doc)
            .OfClass(typeof(FillPatternElement));
        foreach (FillPatternElement fpe in collector)
        {
            if (fpe.GetFillPattern().IsSolidFill)
                return fpe.Id;
        }
        return ElementId.InvalidElementId;
    }
}
