// Stand-in for Revit's MEP curve elements (Autodesk.Revit.DB.Plumbing.Pipe, .Mechanical.FlexDuct, .Electrical.Conduit;
// RevitAPI.dll): elements laid along a curve, each with its category.
namespace Autodesk.Revit.DB
{
    public class MEPCurve : Element
    {
        internal MEPCurve(Document document, BuiltInCategory category) : base(document, category) { }
    }
}

namespace Autodesk.Revit.DB.Plumbing
{
    public class Pipe : MEPCurve { internal Pipe(Document document) : base(document, BuiltInCategory.OST_PipeCurves) { } }
}

namespace Autodesk.Revit.DB.Mechanical
{
    public class FlexDuct : MEPCurve { internal FlexDuct(Document document) : base(document, BuiltInCategory.OST_FlexDuctCurves) { } }
}

namespace Autodesk.Revit.DB.Electrical
{
    public class Conduit : MEPCurve { internal Conduit(Document document) : base(document, BuiltInCategory.OST_Conduit) { } }
}
