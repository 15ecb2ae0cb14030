/*
 * Provides three ways to define a member section, each tied to a material through material_id. A
 * library section is named by a string path, a custom section by its area and inertia values, and
 * a template section by a shape plus named dimensions.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace BrasaVan.StructuralAnalysis.Core.Models
{
    public class SkyCivLibrarySection
    {
        [JsonProperty("material_id")] public int MaterialId { get; set; }
        /// <summary>
        /// Starts as an empty array rather than null, so an unset path serializes as [] and not
        /// null.
        /// </summary>
        [JsonProperty("load_section")] public string[] LoadSection { get; set; } = Array.Empty<string>();
    }

    public class SkyCivCustomSection
    {
        [JsonProperty("material_id")] public int MaterialId { get; set; }
        [JsonProperty("area")] public double Area { get; set; }
        [JsonProperty("Iy")] public double Iy { get; set; }
        [JsonProperty("Iz")] public double Iz { get; set; }
        [JsonProperty("J")] public double J { get; set; }
        /// <summary>
        /// The shear areas are omitted from the JSON when null, while area, Iy, Iz and J are always
        /// written, as 0 if unset.
        /// </summary>
        [JsonProperty("shear_area_y", NullValueHandling = NullValueHandling.Ignore)] public double? ShearAreaY { get; set; }
        [JsonProperty("shear_area_z", NullValueHandling = NullValueHandling.Ignore)] public double? ShearAreaZ { get; set; }
        [JsonProperty("name")] public string Name { get; set; } = string.Empty;
    }

    public class SkyCivTemplateSection
    {
        [JsonProperty("material_id")] public int MaterialId { get; set; }
        /// <summary>
        /// Created eagerly, so Info is never null on a new instance and always serializes with a
        /// shape and a dimensions map.
        /// </summary>
        [JsonProperty("info")] public SkyCivTemplateSectionInfo Info { get; set; } = new SkyCivTemplateSectionInfo();
        /// <summary>
        /// Registry section name. Serialized only when set.
        /// </summary>
        [JsonProperty("name", NullValueHandling = NullValueHandling.Ignore)] public string Name { get; set; }
    }

    public class SkyCivTemplateSectionInfo
    {
        [JsonProperty("shape")] public string Shape { get; set; } = string.Empty;
        /// <summary>
        /// Dimension names are free-form string keys, and nothing here checks them against the
        /// shape.
        /// </summary>
        [JsonProperty("dimensions")]
        public Dictionary<string, double> Dimensions { get; set; } = new Dictionary<string, double>();
    }
}
