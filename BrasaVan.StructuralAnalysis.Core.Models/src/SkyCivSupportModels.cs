using System.Collections.Generic;
using Newtonsoft.Json;

namespace BrasaVan.StructuralAnalysis.Core.Models
{
    /// <summary>
    /// Support, load and combination types the client converts Revit supports /
    /// loads into, so the assessment-only Revit path can send a robust JSON
    /// object without invoking SkyCiv.SDK here.
    /// </summary>
    public class SkyCivSupport
    {
        /// <summary>
        /// Node id this support is attached to.
        /// </summary>
        [JsonProperty("node")] public int Node { get; set; }
        /// <summary>
        /// SkyCiv point-support stiffness values.
        /// </summary>
        [JsonProperty("tx", NullValueHandling = NullValueHandling.Ignore)] public double? Tx { get; set; }
        /// <summary>
        /// As with Tx, a null stiffness drops the key from the JSON rather than sending 0.
        /// </summary>
        [JsonProperty("ty", NullValueHandling = NullValueHandling.Ignore)] public double? Ty { get; set; }
        [JsonProperty("tz", NullValueHandling = NullValueHandling.Ignore)] public double? Tz { get; set; }
        [JsonProperty("rx", NullValueHandling = NullValueHandling.Ignore)] public double? Rx { get; set; }
        [JsonProperty("ry", NullValueHandling = NullValueHandling.Ignore)] public double? Ry { get; set; }
        [JsonProperty("rz", NullValueHandling = NullValueHandling.Ignore)] public double? Rz { get; set; }
        /// <summary>
        /// Six characters, one per degree of freedom. It is always serialized, even when every
        /// stiffness above is null.
        /// </summary>
        [JsonProperty("restraint_code")] public string RestraintCode { get; set; } = "FFFFFF";
    }

    /// <summary>
    /// A <b>Line Support</b> — SkyCiv's restraint along one edge of a plate.
    /// </summary>
    public class SkyCivLineSupport
    {
        /// <summary>
        /// The edge runs from NodeA to NodeB. Both ids should lie on the plate named below.
        /// </summary>
        [JsonProperty("node_A")] public int NodeA { get; set; }
        [JsonProperty("node_B")] public int NodeB { get; set; }
        /// <summary>Plate id (1-based sequence) the edge is attached to.</summary>
        [JsonProperty("plate")] public int Plate { get; set; }
        /// <summary>
        /// SkyCiv uses <c>F</c> = free, <c>R</c> = restrained.
        /// </summary>
        [JsonProperty("restraint_code")] public string RestraintCode { get; set; } = "FFFRRR";
    }

    /// <summary>Point load or uniform force on a node/member.</summary>
    public class SkyCivPointLoad
    {
        /// <summary>
        /// One class covers both cases. Set Node for a nodal load, or Member plus Position for an
        /// internal one. An id left null is omitted from the JSON.
        /// </summary>
        [JsonProperty("node", NullValueHandling = NullValueHandling.Ignore)] public int? Node { get; set; }
        [JsonProperty("member", NullValueHandling = NullValueHandling.Ignore)] public int? Member { get; set; }
        /// <summary>Ratio along member for point/uniform load (0..1).</summary>
        [JsonProperty("position", NullValueHandling = NullValueHandling.Ignore)] public double? Position { get; set; }
        [JsonProperty("x_mag")] public double XMag { get; set; }
        [JsonProperty("y_mag")] public double YMag { get; set; }
        [JsonProperty("z_mag")] public double ZMag { get; set; }
        /// <summary>SkyCiv load type for point loads: "n" = nodal, "i" = internal.</summary>
        [JsonProperty("type")] public string Type { get; set; } = "n";
        /// <summary>
        /// The default group DL is one of the keys SkyCivLoadCombination carries a factor for.
        /// </summary>
        [JsonProperty("load_group")] public string LoadGroup { get; set; } = "DL";
    }

    /// <summary>Uniformly distributed load along a member.</summary>
    public class SkyCivDistributedLoad
    {
        [JsonProperty("member")] public int Member { get; set; }
        [JsonProperty("x_mag_A")] public double XMagA { get; set; }
        [JsonProperty("y_mag_A")] public double YMagA { get; set; }
        [JsonProperty("z_mag_A")] public double ZMagA { get; set; }
        [JsonProperty("x_mag_B")] public double XMagB { get; set; }
        [JsonProperty("y_mag_B")] public double YMagB { get; set; }
        [JsonProperty("z_mag_B")] public double ZMagB { get; set; }
        /// <summary>
        /// These are percentages, unlike SkyCivPointLoad.Position, which is a 0..1 ratio. A load
        /// over the middle half of a member is 25 to 75, not 0.25 to 0.75.
        /// </summary>
        [JsonProperty("position_A")] public double PositionA { get; set; } = 0.0; // percentage 0..100
        [JsonProperty("position_B")] public double PositionB { get; set; } = 100.0; // percentage 0..100
        [JsonProperty("load_group")] public string LoadGroup { get; set; } = "DL";
        [JsonProperty("axes")] public string Axes { get; set; } = "global"; // "global" or "local"
    }

    /// <summary>One-way or two-way area load applied to a plate or node set.</summary>
    public class SkyCivAreaLoad
    {
        /// <summary>Magnitude in kN/m2.</summary>
        [JsonProperty("mag")] public double Magnitude { get; set; }
        /// <summary>SkyCiv: one_way | two_way</summary>
        [JsonProperty("type")] public string Type { get; set; } = "one_way";
        [JsonProperty("nodes")] public List<int> Nodes { get; set; } = new List<int>();
        /// <summary>
        /// -Y points down only while SkyCivSettings.VerticalAxis stays at "Y".
        /// </summary>
        [JsonProperty("direction")] public string Direction { get; set; } = "-Y";
        [JsonProperty("load_group")] public string LoadGroup { get; set; } = "DL";
    }

    /// <summary>
    /// Each factor is keyed by load-group name. A null factor is left out of the JSON rather than
    /// sent as 0. For example, DL = 1.2 and LL = 1.5 with the rest null serialize as
    /// {"DL":1.2,"LL":1.5,"name":""}.
    /// </summary>
    public class SkyCivLoadCombination
    {
        [JsonProperty("SW1", NullValueHandling = NullValueHandling.Ignore)] public double? SW1 { get; set; }
        [JsonProperty("DL", NullValueHandling = NullValueHandling.Ignore)] public double? DL { get; set; }
        [JsonProperty("LL", NullValueHandling = NullValueHandling.Ignore)] public double? LL { get; set; }
        [JsonProperty("WIND", NullValueHandling = NullValueHandling.Ignore)] public double? WIND { get; set; }
        [JsonProperty("SNOW", NullValueHandling = NullValueHandling.Ignore)] public double? SNOW { get; set; }
        /// <summary>
        /// Always sent, as an empty string when unset.
        /// </summary>
        [JsonProperty("name")] public string Name { get; set; } = string.Empty;
    }
}
