/*
 * Describes a frame member between two nodes, with a section, a rotation and end offsets along
 * each axis at both ends. Each end also has a six-character fixity code.
 */
using System;
using Newtonsoft.Json;

namespace BrasaVan.StructuralAnalysis.Core.Models
{
    public class SkyCivMember
    {
        [JsonProperty("node_A")] public int NodeA { get; set; }
        [JsonProperty("node_B")] public int NodeB { get; set; }
        /// <summary>
        /// Every member defaults to "normal" unless the caller sets another type.
        /// </summary>
        [JsonProperty("type")] public string Type { get; set; } = "normal";
        [JsonProperty("section_id")] public int SectionId { get; set; }
        [JsonProperty("rotation_angle")] public double RotationAngle { get; set; }
        [JsonProperty("offset_Ax")] public double OffsetAx { get; set; }
        [JsonProperty("offset_Ay")] public double OffsetAy { get; set; }
        [JsonProperty("offset_Az")] public double OffsetAz { get; set; }
        [JsonProperty("offset_Bx")] public double OffsetBx { get; set; }
        [JsonProperty("offset_By")] public double OffsetBy { get; set; }
        [JsonProperty("offset_Bz")] public double OffsetBz { get; set; }
        /// <summary>
        /// Both ends default to the same six-character code, so an unset member gets identical
        /// fixity at A and B.
        /// </summary>
        [JsonProperty("fixity_A")] public string FixityA { get; set; } = "FFFFFF";
        [JsonProperty("fixity_B")] public string FixityB { get; set; } = "FFFFFF";
    }
}
