// Stand-in for more of Revit's UI API (Autodesk.Revit.UI, RevitAPIUI.dll): the document's selection, showing elements,
// its open views, the Idling event and a button's image.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    public partial class UIDocument
    {
        Selection.Selection _selection;
        List<UIView> _views;

        public Selection.Selection Selection => _selection ??= new Selection.Selection();

        /// <summary>Brings the elements into view: the active view's window zooms to their extent.</summary>
        public void ShowElements(ElementId elementId) => ShowElements(new List<ElementId> { elementId });

        public void ShowElements(ICollection<ElementId> elementIds)
        {
            var box = BoundingBoxXYZ.Around(elementIds.Select(Document.GetElement).Where(e => e != null)
                .Select(e => e.get_BoundingBox(null)).Where(b => b != null).SelectMany(b => new[] { b.Min, b.Max }));
            if (box == null) throw new ArgumentException("None of the elements can be shown.", nameof(elementIds));
            var view = GetOpenUIViews().FirstOrDefault(v => v.ViewId == ActiveView?.Id);
            view?.ZoomAndCenterRectangle(box.Min, box.Max);
        }

        /// <summary>The active view is open in a window.</summary>
        public IList<UIView> GetOpenUIViews() =>
            _views ??= ActiveView == null ? new List<UIView>() : new List<UIView> { new UIView(Document, ActiveView.Id) };
    }

    public partial class UIControlledApplication
    {
        public event EventHandler<Events.IdlingEventArgs> Idling;

        /// <summary>Stand-in only: what Revit does when it has nothing to do.</summary>
        public void RaiseIdling() => Idling?.Invoke(this, new Events.IdlingEventArgs());
    }

    public abstract partial class ButtonData
    {
        /// <summary>The 32×32 image (a WPF ImageSource in Revit; any object here).</summary>
        public object LargeImage { get; set; }
        public object Image { get; set; }
    }
}
