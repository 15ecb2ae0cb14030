// Stand-in for Revit's rule-based view filters (Autodesk.Revit.DB: FilterRule, ParameterFilterRuleFactory,
// ElementParameterFilter, ParameterFilterElement, ParameterFilterUtilities, FilterElement; RevitAPI.dll). A rule compares
// one numeric parameter (named by its parameter element) with a value; a filter element holds categories and a filter,
// and views attach filter elements with their own graphic overrides.
namespace Autodesk.Revit.DB
{
    public abstract class FilterRule
    {
        internal abstract bool Passes(Element element);

        /// <summary>The element's value of the parameter a rule names: a shared parameter element or a built-in parameter id.</summary>
        internal static Parameter Find(Element element, ElementId parameterId) =>
            element.Document.GetElement(parameterId) is SharedParameterElement sp ? element.LookupParameter(sp.Name)
            : parameterId.Value < 0 ? element.get_Parameter((BuiltInParameter)parameterId.Value) : null;
    }

    sealed class NumericRule : FilterRule
    {
        readonly ElementId _param;
        readonly Func<double, bool> _test;
        internal NumericRule(ElementId param, Func<double, bool> test) { _param = param; _test = test; }
        internal override bool Passes(Element element) => Find(element, _param) is { HasValue: true } p && _test(p.AsDouble());
    }

    public static class ParameterFilterRuleFactory
    {
        public static FilterRule CreateGreaterOrEqualRule(ElementId parameter, double value, double epsilon) => new NumericRule(parameter, v => v > value - epsilon);
        public static FilterRule CreateGreaterRule(ElementId parameter, double value, double epsilon) => new NumericRule(parameter, v => v > value + epsilon);
        public static FilterRule CreateLessRule(ElementId parameter, double value, double epsilon) => new NumericRule(parameter, v => v < value - epsilon);
        public static FilterRule CreateLessOrEqualRule(ElementId parameter, double value, double epsilon) => new NumericRule(parameter, v => v < value + epsilon);
        public static FilterRule CreateEqualsRule(ElementId parameter, double value, double epsilon) => new NumericRule(parameter, v => Math.Abs(v - value) <= epsilon);
    }

    public class ElementParameterFilter : ElementFilter
    {
        readonly List<FilterRule> _rules;
        public ElementParameterFilter(FilterRule rule) { _rules = new List<FilterRule> { rule }; }
        public ElementParameterFilter(IList<FilterRule> rules) { _rules = rules.ToList(); }
        public override bool PassesFilter(Element element) => _rules.All(r => r.Passes(element));
    }

    public abstract class FilterElement : Element
    {
        internal FilterElement(Document document) : base(document, BuiltInCategory.INVALID) { }
    }

    public class ParameterFilterElement : FilterElement
    {
        List<ElementId> _categories;
        ElementFilter _filter;

        ParameterFilterElement(Document document, string name, ICollection<ElementId> categories) : base(document) { InitName(name); _categories = categories.ToList(); }

        public static ParameterFilterElement Create(Document document, string name, ICollection<ElementId> categories)
        {
            // Revit's Create also throws when a category cannot be filtered, or when the filter
            // does not suit the categories. This stub checks only the name.
            if (document.AllElements().OfType<ParameterFilterElement>().Any(f => f.Name == name)) throw new ArgumentException("A filter with this name exists.", nameof(name));
            return document.AddNew(new ParameterFilterElement(document, name, categories));
        }

        public static ParameterFilterElement Create(Document document, string name, ICollection<ElementId> categories, ElementFilter elementFilter)
        {
            var f = Create(document, name, categories);
            f._filter = elementFilter;
            return f;
        }

        public ICollection<ElementId> GetCategories() => _categories.ToList();
        public void SetCategories(ICollection<ElementId> categories) { var old = _categories; Document.Touch(this, () => _categories = old); _categories = categories.ToList(); }
        public ElementFilter GetElementFilter() => _filter;
        /// <summary>
        /// This is always true in this stub. Revit returns false when the filter is not valid for
        /// the filter element's categories.
        /// </summary>
        public bool SetElementFilter(ElementFilter elementFilter) { var old = _filter; Document.Touch(this, () => _filter = old); _filter = elementFilter; return true; }

        /// <summary>Stand-in only: whether the element is in the filter's categories and passes its filter.</summary>
        public bool Matches(Element element) => element.Category != null && _categories.Contains(element.Category.Id) && (_filter == null || _filter.PassesFilter(element));
    }

    public static class ParameterFilterUtilities
    {
        public static ICollection<ElementId> GetAllFilterableCategories() =>
            Enum.GetValues<BuiltInCategory>().Where(c => c != BuiltInCategory.INVALID && c != BuiltInCategory.OST_Levels && c != BuiltInCategory.OST_Views && c != BuiltInCategory.OST_Materials)
                .Select(c => new ElementId(c)).ToList();
    }

    public class LinePatternElement : Element
    {
        internal LinePatternElement(Document document, string name) : base(document, BuiltInCategory.INVALID) { InitName(name); }
        public static ElementId GetSolidPatternId() => new ElementId(-3000010L);
    }
}
