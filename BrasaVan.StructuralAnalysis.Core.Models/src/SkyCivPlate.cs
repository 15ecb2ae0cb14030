/*
 * Describes a plate as an ordered list of node ids with a thickness, a type and a material
 * reference.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace BrasaVan.StructuralAnalysis.Core.Models
{
    public class SkyCivPlate
    {
        /// <summary>
        /// These entries are node ids, not coordinates, and their order gives the plate outline.
        /// </summary>
        [JsonProperty("nodes")] public List<int> Nodes { get; set; } = new List<int>();
        [JsonProperty("thickness")] public double Thickness { get; set; }
        /// <summary>
        /// Defaults to "shell".
        /// </summary>
        [JsonProperty("type")] public string Type { get; set; } = "shell";
        /// <summary>
        /// Refers to a SkyCivMaterial Id.
        /// </summary>
        [JsonProperty("material_id")] public int MaterialId { get; set; }
        // Emitted only when set.
        [JsonProperty("composite_deck", NullValueHandling = NullValueHandling.Ignore)] public bool? CompositeDeck { get; set; }
    }
}
