/*
 * Decides which elements in a Revit view match criteria supplied as JSON, and publishes the JSON
 * shape of those criteria for a tool caller. Apply reads the input once and collects the view's
 * non-type elements. It runs each element through a chain of checks: Revit category, name and
 * level first, then the BrasaVan analysis record found by unique id for material, status and
 * metric, and last the native parameter conditions. Each element with a category lands in one of
 * two lists, and BuildDescription turns the same input into a readable summary. Helpers scale
 * millimetre thresholds to Revit internal feet and compare text without regard to case.
 */
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;
using BrasaVan.Sustainability.Contracts.Api.V2;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrasaVan.Revit.AIHandlers.ViewActions
{
    /// <summary>
    /// Shared filter engine.
    /// Applies AI-supplied filter criteria against Revit elements and their BrasaVan analysis data.
    /// </summary>
    internal static class AIElementFilter
    {
        /// <summary>
        /// JSON Schema text for the filter input; its property names are the keys that Apply and
        /// BuildDescription read. The enum lists only guide a schema-aware caller, because Apply
        /// does not check them and sends unknown operators or metrics to its fallbacks.
        /// </summary>
        private const string FilterSchemaJson = """
            {
              "type": "object",
              "properties": {
                "category": {
                  "type": "string",
                  "description": "Revit category name, e.g. 'Walls', 'Floors', 'Structural Framing', 'Structural Columns'"
                },
                "material": {
                  "type": "string",
                  "description": "BrasaVan material class: 'Concrete', 'Steel', 'Timber', 'Masonry'"
                },
                "structural_status": {
                  "type": "string",
                  "enum": ["Pass", "Fail", "Warning", "Caution"],
                  "description": "BrasaVan structural utilisation status"
                },
                "name_contains": {
                  "type": "string",
                  "description": "Match elements whose Revit name or type name contains this text (case-insensitive)"
                },
                "level_name": {
                  "type": "string",
                  "description": "Filter by level name, e.g. 'Ground Floor', 'Level 1'. Partial match supported."
                },
                "metric": {
                  "type": "string",
                  "enum": ["carbon", "cost", "energy", "capacity_ratio", "volume"],
                  "description": "BrasaVan metric to threshold on"
                },
                "operator": {
                  "type": "string",
                  "enum": ["greaterThan", "lessThan", "greaterThanOrEqual", "lessThanOrEqual", "equals", "between"],
                  "description": "Comparison operator for the metric threshold"
                },
                "value": {
                  "type": "number",
                  "description": "Threshold value (carbon in kg CO2, cost/energy in EUR, volume in m3, capacity_ratio unitless)"
                },
                "value2": {
                  "type": "number",
                  "description": "Upper bound when operator is 'between'"
                },
                "filter_parameters": {
                  "type": "array",
                  "description": "Filter by any native Revit parameters. All items AND-combined. Use mm for Length, mm2 for Area, mm3 for Volume.",
                  "items": {
                    "type": "object",
                    "properties": {
                      "parameterName": {
                        "type": "string",
                        "description": "Revit parameter name, e.g. 'Unconnected Height', 'Width', 'Area', 'Volume', 'Mark', 'Comments'"
                      },
                      "parameterValue": {
                        "type": "string",
                        "description": "Value to compare. Lengths in mm, areas in mm2, volumes in mm3. Omit for hasValue/isEmpty."
                      },
                      "parameterValue2": {
                        "type": "string",
                        "description": "Upper bound for 'between' operator, same units as parameterValue."
                      },
                      "comparisonOperator": {
                        "type": "string",
                        "enum": ["equals","notEquals","greaterThan","lessThan","greaterThanOrEqual","lessThanOrEqual","contains","notContains","beginWith","endsWith","hasValue","isEmpty","between","regex"],
                        "description": "Comparison operator. Defaults to 'equals'."
                      },
                      "isNumeric": {
                        "type": "boolean",
                        "description": "true for numeric/unit parameters (Height, Area, Volume, Width). false for text."
                      },
                      "unitType": {
                        "type": "string",
                        "enum": ["Length", "Area", "Volume", "None"],
                        "description": "'Length' for mm, 'Area' for mm2, 'Volume' for mm3, 'None' for text/integer. Required when isNumeric=true."
                      }
                    },
                    "required": ["parameterName"]
                  }
                }
              }
            }
            """;

        /// <summary>
        /// Parses the text on every access, so each caller gets its own JObject and editing it does
        /// not affect later callers.
        /// </summary>
        public static JObject FilterInputSchema
            => JObject.Parse(FilterSchemaJson);

        /// Shared direct properties.
        public static object SharedProperties => new
        {
            category        = new { type = "string", description = "Revit category name, e.g. 'Walls', 'Floors', 'Structural Framing', 'Structural Columns'" },
            material        = new { type = "string", description = "BrasaVan material class: 'Concrete', 'Steel', 'Timber', 'Masonry'" },
            structural_status = new { type = "string", description = "BrasaVan structural utilisation status: 'Pass', 'Fail', 'Warning', 'Caution'" },
            name_contains   = new { type = "string", description = "Match elements whose Revit name or type name contains this text (case-insensitive)" },
            level_name      = new { type = "string", description = "Filter by level name, e.g. 'Ground Floor', 'Level 1'. Partial match supported." },
            metric          = new { type = "string", description = "BrasaVan metric: carbon | cost | energy | capacity_ratio | volume" },
            @operator       = new { type = "string", description = "Operator for metric: greaterThan | lessThan | greaterThanOrEqual | lessThanOrEqual | equals | between" },
            value           = new { type = "number", description = "Threshold for metric (kg CO₂, EUR, or m³)" },
            value2          = new { type = "number", description = "Upper bound when operator is 'between'" },
            filter_parameters = new
            {
                type = "array",
                description = "Filter by any native Revit parameters. All items must pass (AND logic).",
                items = new
                {
                    type = "object",
                    properties = new
                    {
                        parameterName     = new { type = "string",  description = "Revit parameter name, e.g. 'Unconnected Height', 'Area', 'Volume', 'Width', 'Thickness', 'Mark', 'Comments'" },
                        parameterValue    = new { type = "string",  description = "Value to compare. Lengths in mm, areas in mm², volumes in mm³. Not required for hasValue/isEmpty." },
                        parameterValue2   = new { type = "string",  description = "Upper bound value for 'between' operator. Same units as parameterValue." },
                        comparisonOperator = new { type = "string", @enum = new[]{"equals","notEquals","greaterThan","lessThan","greaterThanOrEqual","lessThanOrEqual","contains","notContains","beginWith","endsWith","hasValue","isEmpty","between","regex"}, description = "Comparison operator. Defaults to 'equals'." },
                        isNumeric         = new { type = "boolean", description = "true for numeric/unit parameters (Height, Area, Volume). false for text parameters." },
                        unitType          = new { type = "string", @enum = new[]{"Length","Area","Volume","None"}, description = "'Length' for mm, 'Area' for mm², 'Volume' for mm³, 'None' for text/integer. Required when isNumeric=true." }
                    },
                    required = new[]{"parameterName"}
                }
            }
        };

        /// <summary>
        /// Outcome of Apply: ids that passed every active check, ids that failed at least one, and
        /// the summary from BuildDescription.
        /// </summary>
        public class FilterResult
        {
            public List<ElementId> Matching { get; }
            public List<ElementId> NonMatching { get; }
            public string Description { get; }

            public FilterResult(List<ElementId> matching, List<ElementId> nonMatching, string description)
            {
                Matching = matching;
                NonMatching = nonMatching;
                Description = description;
            }
        }

        /// <summary>
        /// Applies the filter input JSON against all non-type elements in the given view.
        /// Revit metadata filters are evaluated before the BrasaVan analysis data filters.
        /// </summary>
        public static FilterResult Apply(
            Document doc,
            View view,
            JObject input,
            UnifiedAnalysisResponse? context)
        {
            // Any present token is turned into text with ToString, so a number sent for a text
            // field still becomes a filter string.
            string? category       = input["category"]?.ToString();
            string? material       = input["material"]?.ToString();
            string? structStatus   = input["structural_status"]?.ToString();
            string? nameContains   = input["name_contains"]?.ToString();
            string? levelName      = input["level_name"]?.ToString();
            string? metric         = input["metric"]?.ToString();
            // With no operator a metric filter means greater than, and with no value it compares
            // against 0, so a metric on its own keeps elements whose metric is above zero.
            string thresholdOp     = input["operator"]?.ToString() ?? "greaterThan";
            double  thresholdVal   = input["value"]?.Value<double>() ?? 0;
            double  thresholdVal2  = input["value2"]?.Value<double>() ?? 0;
            // A missing or non-array filter_parameters becomes an empty array, which switches the
            // parameter checks off.
            JArray  filterParams   = input["filter_parameters"] as JArray ?? [];

            // A criterion is active only when its text is non-blank; blank, JSON null or missing
            // values leave it out of the chain.
            bool filterCategory   = !string.IsNullOrWhiteSpace(category);
            bool filterMaterial   = !string.IsNullOrWhiteSpace(material);
            bool filterStatus     = !string.IsNullOrWhiteSpace(structStatus);
            bool filterName       = !string.IsNullOrWhiteSpace(nameContains);
            bool filterLevel      = !string.IsNullOrWhiteSpace(levelName);
            bool filterMetric     = !string.IsNullOrWhiteSpace(metric);
            bool filterParameters = filterParams.Count > 0;

            // Analysis records are keyed by their ElementId, which the loop matches against Revit
            // UniqueId strings. Without analysis context the map is empty, so material and status
            // filters fail every element and, of the metrics, only volume can pass. A duplicate
            // key makes ToDictionary throw.
            var dictByUniqueId = context?.Elements?.ToDictionary(e => e.ElementId, e => e)
                                 ?? new Dictionary<string, UnifiedElementDto>();

            // Only elements collected for the given view are considered, and element types are
            // excluded.
            var allElements = new FilteredElementCollector(doc, view.Id)
                .WhereElementIsNotElementType()
                .ToElementIds()
                .ToList();

            var matching = new List<ElementId>();
            var nonMatching = new List<ElementId>();

            foreach (var eid in allElements)
            {
                Element? elem = doc.GetElement(eid);
                // Elements without a category are skipped entirely and appear in neither result
                // list.
                if (elem?.Category == null) continue;

                bool pass = true;

                // Category is a case-insensitive substring match, so 'Framing' also matches
                // 'Structural Framing'.
                if (filterCategory && !Contains(elem.Category.Name, category!))
                    pass = false;

                if (pass && filterName)
                {
                    bool nameOk = elem.Name != null && Contains(elem.Name, nameContains!);
                    if (!nameOk)
                    {
                        // When the instance name misses, the type name is tried, so either one may
                        // carry the searched text.
                        ElementType? et = doc.GetElement(elem.GetTypeId()) as ElementType;
                        nameOk = et?.Name != null && Contains(et.Name, nameContains!);
                    }
                    if (!nameOk) pass = false;
                }

                if (pass && filterLevel)
                {
                    // An element whose level cannot be resolved fails a level filter.
                    string? levelOnE = GetLevelName(doc, elem);
                    if (levelOnE == null || !Contains(levelOnE, levelName!))
                        pass = false;
                }

                // Looked up even when no analysis criterion is active; data stays null when the
                // element has no record.
                dictByUniqueId.TryGetValue(elem.UniqueId, out UnifiedElementDto? data);

                if (pass && filterMaterial)
                    pass = data?.MaterialClass != null && Contains(data.MaterialClass, material!);

                if (pass && filterStatus)
                    pass = data?.Structural?.Status != null && Contains(data.Structural.Status, structStatus!);

                // Volume is the only metric that can pass without sustainability data: it takes
                // the analysis volume when present, else the Revit computed volume. Every other
                // metric fails the element when the record or its sustainability block is absent,
                // including capacity_ratio, even though that value comes from the structural
                // block.
                if (pass && filterMetric)
                {
                    double actual;
                    if (metric is "volume")
                    {
                        actual = data?.VolumeM3 ?? GetRevitVolume(elem);
                    }
                    else if (data?.Sustainability == null)
                    {
                        actual = 0;
                        pass = false;
                    }
                    else
                    {
                        // Unrecognised metric names fall to carbon. A missing energy cost or
                        // capacity ratio counts as 0, so a lessThan 10 filter keeps such elements.
                        actual = metric switch
                        {
                            "cost" => data.Sustainability.MaterialCostEur,
                            "energy" => data.Sustainability.EnergyCostEur ?? 0,
                            "capacity_ratio" => data.Structural?.CombinedRatio ?? 0,
                            _ => data.Sustainability.CarbonKgCo2eq
                        };
                    }
                    // value2 matters only for between, and both bounds are inclusive: between 100
                    // and 500 keeps an element at 250 or 500 and drops one at 600.
                    if (pass) pass = EvaluateNumericOp(actual, thresholdOp, thresholdVal, thresholdVal2);
                }

                if (pass && filterParameters)
                {
                    // Parameter conditions are AND-combined and stop at the first failure; entries
                    // that are not objects are ignored and cannot fail an element.
                    foreach (JToken pToken in filterParams)
                    {
                        if (pToken is not JObject fp) continue;
                        if (!EvaluateFilterParameter(doc, elem, fp))
                        {
                            pass = false;
                            break;
                        }
                    }
                }

                (pass ? matching : nonMatching).Add(eid);
            }

            // The description comes from the raw input, not from the evaluated results.
            return new FilterResult(matching, nonMatching, BuildDescription(input));
        }

        // ── Revit parameter comparison ─────────────────────────────────────────

        private const double MmToFt     = 0.0032808398950131233;
        /// <summary>
        /// Square and cube of MmToFt (1/304.8, one millimetre in feet), used for mm² and mm³
        /// thresholds.
        /// </summary>
        private const double Mm2ToFt2   = 1.0763910416709721e-05;
        private const double Mm3ToFt3   = 3.5314666721488584e-08;

        /// <summary>
        /// Evaluates a single filter parameter from the filter_parameters array.
        /// Reads the named Revit parameter from element then its type as fallback.
        /// Converts user units (mm/mm²/mm³) to Revit internal feet before numeric comparison.
        /// </summary>
        private static bool EvaluateFilterParameter(Document doc, Element elem, JObject fp)
        {
            // The operator defaults to equals and the unit type to None, and None leaves numeric
            // thresholds unscaled.
            string? paramName  = fp["parameterName"]?.ToString();
            string? paramValue = fp["parameterValue"]?.ToString();
            string  op         = fp["comparisonOperator"]?.ToString() ?? "equals";
            bool    isNumeric  = fp["isNumeric"]?.Value<bool>() ?? false;
            string  unitType   = fp["unitType"]?.ToString() ?? "None";

            // A condition without a parameter name counts as passed.
            if (string.IsNullOrWhiteSpace(paramName)) return true;

            // hasValue and isEmpty test only presence; a parameter missing on both the element and
            // its type counts as empty.
            if (op == "hasValue" || op == "isEmpty")
            {
                Parameter? chk = GetParameter(doc, elem, paramName);
                bool hasVal = chk != null && chk.HasValue;
                return op == "hasValue" ? hasVal : !hasVal;
            }

            Parameter? p = GetParameter(doc, elem, paramName);
            // Every other operator fails when the parameter is absent or unset, including
            // notEquals and notContains.
            if (p == null || !p.HasValue) return false;

            // Text comparison runs when the condition is not numeric or the parameter stores a
            // string. Non-string storage is compared by its AsValueString display text, which
            // follows the document's display units rather than internal feet.
            if (!isNumeric || p.StorageType == StorageType.String)
            {
                string actualStr = p.StorageType == StorageType.String
                    ? p.AsString() ?? ""
                    : p.AsValueString() ?? "";
                return EvaluateStringOp(actualStr, paramValue ?? "", fp["parameterValue2"]?.ToString(), op);
            }

            // Numeric: convert threshold to internal units if needed
            if (!TryParseDouble(paramValue, out double threshold)) return false;
            // A non-numeric threshold fails the condition. For example '3000' with unitType Length
            // becomes about 9.8425 ft, the scale AsDouble reports for a 3 m length.
            double thresholdInternal = ToInternalUnits(p, threshold, unitType);

            // Integer values are compared unscaled, and ElementId storage reads as 0.
            double actualVal = p.StorageType == StorageType.Double  ? p.AsDouble()
                             : p.StorageType == StorageType.Integer ? p.AsInteger()
                             : 0;

            // between needs a parseable parameterValue2 and includes both bounds.
            if (op == "between")
            {
                if (!TryParseDouble(fp["parameterValue2"]?.ToString(), out double t2val)) return false;
                double t2Internal = ToInternalUnits(p, t2val, unitType);
                return actualVal >= thresholdInternal && actualVal <= t2Internal;
            }
            // Operators that EvaluateNumericOp does not name, such as contains, fall to its
            // greater-than default.
            return EvaluateNumericOp(actualVal, op, thresholdInternal, 0);
        }

        /// <summary>
        /// Every comparison ignores case. 'in' and 'notIn' take a comma-separated list with trimmed
        /// items, so 'A, b' matches 'B'. Unlisted operators fall back to a substring match, and an
        /// invalid regex pattern makes IsMatch throw out of Apply.
        /// </summary>
        private static bool EvaluateStringOp(string actual, string filter, string? filter2, string op) => op switch
        {
            "equals"      => string.Equals(actual, filter, StringComparison.OrdinalIgnoreCase),
            "notEquals"   => !string.Equals(actual, filter, StringComparison.OrdinalIgnoreCase),
            "contains"    => Contains(actual, filter),
            "notContains" => !Contains(actual, filter),
            "beginWith"   => actual.StartsWith(filter, StringComparison.OrdinalIgnoreCase),
            "endsWith"    => actual.EndsWith(filter, StringComparison.OrdinalIgnoreCase),
            "in"          => filter.Split(',').Any(v => string.Equals(actual, v.Trim(), StringComparison.OrdinalIgnoreCase)),
            "notIn"       => !filter.Split(',').Any(v => string.Equals(actual, v.Trim(), StringComparison.OrdinalIgnoreCase)),
            "regex"       => System.Text.RegularExpressions.Regex.IsMatch(actual, filter, System.Text.RegularExpressions.RegexOptions.IgnoreCase),
            _             => Contains(actual, filter)
        };

        /// <summary>
        /// greaterThan has no case of its own and is served by the default, as is any unknown
        /// operator. equals and notEquals allow a 1e-6 tolerance, so 2.0000004 equals 2.
        /// </summary>
        private static bool EvaluateNumericOp(double actual, string op, double threshold, double threshold2)
            => op switch
            {
                "lessThan"           => actual < threshold,
                "lessThanOrEqual"    => actual <= threshold,
                "greaterThanOrEqual" => actual >= threshold,
                "equals"             => Math.Abs(actual - threshold) < 1e-6,
                "notEquals"          => Math.Abs(actual - threshold) >= 1e-6,
                "between"            => actual >= threshold && actual <= threshold2,
                "lt"                 => actual < threshold,
                "gt"                 => actual > threshold,
                _                    => actual > threshold
            };

        /// <summary>Converts a user-entered value to Revit internal units based on the declared unit type.</summary>
        private static double ToInternalUnits(Parameter p, double userValue, string unitType)
        {
            // Only double-stored parameters hold feet-based values, so every other storage type
            // keeps the user value unscaled.
            if (p.StorageType != StorageType.Double) return userValue;
            return unitType switch
            {
                "Length" => userValue * MmToFt,
                "Area"   => userValue * Mm2ToFt2,
                "Volume" => userValue * Mm3ToFt3,
                _        => userValue
            };
        }

        /// <summary>Returns element volume in m³ via Revit geometry parameter.</summary>
        private static double GetRevitVolume(Element elem)
        {
            try
            {
                // Reads HOST_VOLUME_COMPUTED in cubic feet; dividing by Mm3ToFt3 gives mm³ and
                // multiplying by 1e-9 gives m³, so 1 ft³ becomes about 2.83e7 mm³, which is about
                // 0.0283 m³. A missing parameter or any API error gives 0.
                Parameter? vp = elem.get_Parameter(BuiltInParameter.HOST_VOLUME_COMPUTED);
                if (vp != null && vp.StorageType == StorageType.Double)
                    return vp.AsDouble() / Mm3ToFt3 * 1e-9; // ft³ → m³
            }
            catch { }
            return 0;
        }

        // ── Parameter discovery ────────────────────────────────────────────────

        private static Parameter? GetParameter(Document doc, Element elem, string paramName)
        {
            // The instance parameter wins only when it holds a value. Otherwise the type is asked,
            // and its parameter is returned even when unset, so callers still check HasValue.
            Parameter? p = elem.LookupParameter(paramName);
            if (p != null && p.HasValue) return p;

            Element? elemType = doc.GetElement(elem.GetTypeId());
            return elemType?.LookupParameter(paramName);
        }

        /// <summary>
        /// Takes the level from LevelId when set, otherwise from the first of three built-in level
        /// parameters that exists on the element. If that parameter does not store an ElementId, or
        /// its id is not a Level, the result is null without trying the rest.
        /// </summary>
        private static string? GetLevelName(Document doc, Element elem)
        {
            if (elem.LevelId != ElementId.InvalidElementId)
                return (doc.GetElement(elem.LevelId) as Level)?.Name;

            Parameter? lvlParam = elem.get_Parameter(BuiltInParameter.FAMILY_LEVEL_PARAM)
                               ?? elem.get_Parameter(BuiltInParameter.INSTANCE_SCHEDULE_ONLY_LEVEL_PARAM)
                               ?? elem.get_Parameter(BuiltInParameter.GROUP_LEVEL);
            if (lvlParam?.StorageType == StorageType.ElementId)
                return (doc.GetElement(lvlParam.AsElementId()) as Level)?.Name;

            return null;
        }

        /// <summary>
        /// Ordinal substring test that ignores case; an empty filter matches everything.
        /// </summary>
        private static bool Contains(string source, string filter)
            => source.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>
        /// Invariant culture makes '2.5' parse the same on any machine locale, and NumberStyles.Any
        /// also accepts thousands separators, so '1,000' reads as 1000.
        /// </summary>
        private static bool TryParseDouble(string? s, out double result)
            => double.TryParse(s, System.Globalization.NumberStyles.Any,
                               System.Globalization.CultureInfo.InvariantCulture, out result);

        /// <summary>
        /// Keys that are missing or JSON null are left out, but blank strings still appear, and a
        /// metric shows only its value, not value2. For example category Walls with metric carbon
        /// and value 500 gives category='Walls', carbon greaterThan 500, and no criteria gives 'all
        /// elements'.
        /// </summary>
        public static string BuildDescription(JObject input)
        {
            var parts = new List<string>();

            if (input["category"]?.Type != JTokenType.Null && input["category"]?.ToString() is string cat)
                parts.Add($"category='{cat}'");
            if (input["material"]?.Type != JTokenType.Null && input["material"]?.ToString() is string mat)
                parts.Add($"material='{mat}'");
            if (input["structural_status"]?.Type != JTokenType.Null && input["structural_status"]?.ToString() is string st)
                parts.Add($"status='{st}'");
            if (input["name_contains"]?.Type != JTokenType.Null && input["name_contains"]?.ToString() is string nm)
                parts.Add($"name~'{nm}'");
            if (input["level_name"]?.Type != JTokenType.Null && input["level_name"]?.ToString() is string lv)
                parts.Add($"level~'{lv}'");
            if (input["metric"]?.Type != JTokenType.Null && input["metric"]?.ToString() is string met)
                parts.Add($"{met} {input["operator"] ?? "greaterThan"} {input["value"] ?? 0}");

            // Each object entry with a name adds one item; the between upper bound and the unit
            // type are not shown.
            if (input["filter_parameters"] is JArray fps && fps.Count > 0)
            {
                foreach (JToken fp in fps)
                {
                    if (fp is not JObject) continue;
                    string? pName = fp["parameterName"]?.ToString();
                    if (pName != null)
                        parts.Add($"{pName} {fp["comparisonOperator"] ?? "equals"} {fp["parameterValue"] ?? ""}");
                }
            }

            return parts.Count > 0 ? string.Join(", ", parts) : "all elements";
        }
    }
}
