// Stand-in for Revit's graphics settings (Autodesk.Revit.DB, RevitAPI.dll): Color, OverrideGraphicSettings,
// DisplayStyle, FillPattern.
namespace Autodesk.Revit.DB
{
    public partial class Color
    {
        readonly bool _valid;

        public Color(byte red, byte green, byte blue) { Red = red; Green = green; Blue = blue; _valid = true; }
        Color() { }

        public static Color InvalidColorValue => new Color();

        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }
        public bool IsValid => _valid;
        public override string ToString() => _valid ? $"#{Red:X2}{Green:X2}{Blue:X2}" : "(none)";
    }

    public enum DisplayStyle { Undefined, Wireframe, HLR, Shading, ShadingWithEdges, Rendering, Realistic, FlatColors }

    public partial class OverrideGraphicSettings
    {
        public Color ProjectionLineColor { get; private set; } = Color.InvalidColorValue;
        public Color CutLineColor { get; private set; } = Color.InvalidColorValue;
        public Color SurfaceForegroundPatternColor { get; private set; } = Color.InvalidColorValue;
        public ElementId SurfaceForegroundPatternId { get; private set; } = ElementId.InvalidElementId;
        public Color CutForegroundPatternColor { get; private set; } = Color.InvalidColorValue;
        public ElementId CutForegroundPatternId { get; private set; } = ElementId.InvalidElementId;
        public int Transparency { get; private set; }

        public OverrideGraphicSettings SetProjectionLineColor(Color color) { ProjectionLineColor = color; return this; }
        public OverrideGraphicSettings SetCutLineColor(Color color) { CutLineColor = color; return this; }
        public OverrideGraphicSettings SetSurfaceForegroundPatternColor(Color color) { SurfaceForegroundPatternColor = color; return this; }
        public OverrideGraphicSettings SetSurfaceForegroundPatternId(ElementId id) { SurfaceForegroundPatternId = id; return this; }
        public OverrideGraphicSettings SetCutForegroundPatternColor(Color color) { CutForegroundPatternColor = color; return this; }
        public OverrideGraphicSettings SetCutForegroundPatternId(ElementId id) { CutForegroundPatternId = id; return this; }
        /// <summary>
        /// Any integer is stored here. Revit throws for transparency values outside 0 to 100.
        /// </summary>
        public OverrideGraphicSettings SetSurfaceTransparency(int transparency) { Transparency = transparency; return this; }

        /// <summary>True when nothing is overridden (what Revit's default settings are).</summary>
        internal bool IsEmpty => !ProjectionLineColor.IsValid && !CutLineColor.IsValid && !SurfaceForegroundPatternColor.IsValid
            && !CutForegroundPatternColor.IsValid && SurfaceForegroundPatternId == ElementId.InvalidElementId && Transparency == 0;
    }

    public class FillPattern
    {
        internal FillPattern(string name, bool solid) { Name = name; IsSolidFill = solid; }
        public string Name { get; }
        public bool IsSolidFill { get; }
    }
}
