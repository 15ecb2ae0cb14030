/*
 * Solver settings with defaults, covering metric units, fixed precision to 3 values and 9
 * evaluation points. The Y axis is vertical and both buckling options are off.
 */
using Newtonsoft.Json;

namespace BrasaVan.StructuralAnalysis.Core.Models
{
    public class SkyCivSettings
    {
        [JsonProperty("units")] public string Units { get; set; } = "metric";
        [JsonProperty("precision")] public string Precision { get; set; } = "fixed";
        [JsonProperty("precision_values")] public int PrecisionValues { get; set; } = 3;
        [JsonProperty("evaluation_points")] public int EvaluationPoints { get; set; } = 9;
        /// <summary>
        /// Defines which axis counts as vertical, the same axis that self-weight and area loads
        /// default to acting along (negative Y).
        /// </summary>
        [JsonProperty("vertical_axis")] public string VerticalAxis { get; set; } = "Y";
        /// <summary>
        /// Defaults to 600. The unit is not stated here.
        /// </summary>
        [JsonProperty("solver_timeout")] public int SolverTimeout { get; set; } = 600;
        [JsonProperty("accurate_buckling_shape")] public bool AccurateBucklingShape { get; set; } = false;
        [JsonProperty("buckling_johnson")] public bool BucklingJohnson { get; set; } = false;
    }
}
