/*
 * A node position given as three coordinates under lowercase x, y, z keys.
 */
using Newtonsoft.Json;

namespace BrasaVan.StructuralAnalysis.Core.Models
{
    public class SkyCivNode
    {
        [JsonProperty("x")] public double X { get; set; }
        [JsonProperty("y")] public double Y { get; set; }
        [JsonProperty("z")] public double Z { get; set; }
    }
}
