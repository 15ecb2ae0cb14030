// Stand-in for Revit's UI view side (Autodesk.Revit.UI: UIView, Selection; Autodesk.Revit.UI.Events: IdlingEventArgs;
// RevitAPIUI.dll): the open views of a document, their zoom rectangle, and the current selection.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    public class UIView
    {
        readonly Document _doc;
        internal UIView(Document document, ElementId viewId) { _doc = document; ViewId = viewId; }

        public ElementId ViewId { get; }

        /// <summary>Stand-in only: the model rectangle the view shows (empty until zoomed).</summary>
        public (XYZ Min, XYZ Max)? Zoom { get; private set; }

        public IList<XYZ> GetZoomCorners() => Zoom is { } z ? new List<XYZ> { z.Min, z.Max } : new List<XYZ> { XYZ.Zero, XYZ.Zero };

        public void ZoomAndCenterRectangle(XYZ viewCorner1, XYZ viewCorner2) => Zoom = (viewCorner1, viewCorner2);

        /// <summary>Fits the view to every element that has geometry.</summary>
        public void ZoomToFit()
        {
            var box = BoundingBoxXYZ.Around(_doc.AllElements().Select(e => e.get_BoundingBox(null)).Where(b => b != null).SelectMany(b => new[] { b.Min, b.Max }));
            if (box != null) Zoom = (box.Min, box.Max);
        }

        public void Close() { }
    }
}

namespace Autodesk.Revit.UI.Selection
{
    /// <summary>The elements selected in the document's window.</summary>
    public class Selection
    {
        List<ElementId> _ids = new();
        internal Selection() { }
        public ICollection<ElementId> GetElementIds() => _ids.ToList();
        public void SetElementIds(ICollection<ElementId> elementIds) => _ids = (elementIds ?? new List<ElementId>()).ToList();
    }
}

namespace Autodesk.Revit.UI.Events
{
    public class IdlingEventArgs : EventArgs
    {
        /// <summary>Stand-in only: the host raises Idling.</summary>
        public IdlingEventArgs() { }
        public bool RaiseWithoutDelay { get; private set; }
        public void SetRaiseWithoutDelay() => RaiseWithoutDelay = true;
    }
}
