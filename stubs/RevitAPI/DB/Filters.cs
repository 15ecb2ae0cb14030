// Stand-in for Revit's element filters and FilteredElementCollector (Autodesk.Revit.DB, RevitAPI.dll): each
// call narrows the set of the document's elements.
using System.Collections;

namespace Autodesk.Revit.DB
{
    public abstract class ElementFilter
    {
        public abstract bool PassesFilter(Element element);
        public bool PassesFilter(Document document, ElementId elementId) => document.GetElement(elementId) is { } e && PassesFilter(e);
    }

    public class ElementCategoryFilter : ElementFilter
    {
        readonly long _category;
        readonly bool _inverted;
        public ElementCategoryFilter(BuiltInCategory category) : this(category, false) { }
        public ElementCategoryFilter(BuiltInCategory category, bool inverted) { _category = (long)category; _inverted = inverted; }
        public override bool PassesFilter(Element element) => (element.Category?.Id.Value == _category) != _inverted;
    }

    public class ElementClassFilter : ElementFilter
    {
        readonly Type _type;
        readonly bool _inverted;
        public ElementClassFilter(Type type) : this(type, false) { }
        public ElementClassFilter(Type type, bool inverted) { _type = type; _inverted = inverted; }
        public override bool PassesFilter(Element element) => _type.IsInstanceOfType(element) != _inverted;
    }

    public class ElementIsElementTypeFilter : ElementFilter
    {
        readonly bool _inverted;
        public ElementIsElementTypeFilter() : this(false) { }
        public ElementIsElementTypeFilter(bool inverted) { _inverted = inverted; }
        public override bool PassesFilter(Element element) => element is ElementType != _inverted;
    }

    public class LogicalOrFilter : ElementFilter
    {
        readonly List<ElementFilter> _filters;
        public LogicalOrFilter(IList<ElementFilter> filters) { _filters = filters.ToList(); }
        public LogicalOrFilter(ElementFilter filter1, ElementFilter filter2) { _filters = new List<ElementFilter> { filter1, filter2 }; }
        public override bool PassesFilter(Element element) => _filters.Any(f => f.PassesFilter(element));
    }

    public class LogicalAndFilter : ElementFilter
    {
        readonly List<ElementFilter> _filters;
        public LogicalAndFilter(IList<ElementFilter> filters) { _filters = filters.ToList(); }
        public LogicalAndFilter(ElementFilter filter1, ElementFilter filter2) { _filters = new List<ElementFilter> { filter1, filter2 }; }
        public override bool PassesFilter(Element element) => _filters.All(f => f.PassesFilter(element));
    }

    public partial class FilteredElementCollector : IEnumerable<Element>
    {
        readonly Document _doc;
        readonly List<ElementFilter> _filters = new();

        public FilteredElementCollector(Document document) { _doc = document ?? throw new ArgumentNullException(nameof(document)); }

        /// <summary>
        /// The view id is ignored, so this collects from the whole document. Revit's view-scoped
        /// constructor returns only the elements visible in that view.
        /// </summary>
        public FilteredElementCollector(Document document, ElementId viewId) : this(document) { }

        public FilteredElementCollector WherePasses(ElementFilter filter) { _filters.Add(filter); return this; }
        public FilteredElementCollector OfCategory(BuiltInCategory category) => WherePasses(new ElementCategoryFilter(category));
        public FilteredElementCollector OfClass(Type type) => WherePasses(new ElementClassFilter(type));
        public FilteredElementCollector WhereElementIsNotElementType() => WherePasses(new ElementIsElementTypeFilter(true));
        public FilteredElementCollector WhereElementIsElementType() => WherePasses(new ElementIsElementTypeFilter());

        public IList<Element> ToElements() => this.ToList();
        public ICollection<ElementId> ToElementIds() => this.Select(e => e.Id).ToList();
        public int GetElementCount() => this.Count();
        public Element FirstElement() => this.FirstOrDefault();

        /// <summary>
        /// With no filter applied, this yields every element of the document, because All over an
        /// empty list is true. Revit instead throws an InvalidOperationException when elements are
        /// taken from a collector that has no filter.
        /// </summary>
        public IEnumerator<Element> GetEnumerator() =>
            _doc.AllElements().Where(e => _filters.All(f => f.PassesFilter(e))).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
