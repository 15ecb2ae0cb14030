// Stand-in for Revit's View and DirectShape (Autodesk.Revit.DB, RevitAPI.dll): per-view graphic overrides and
// display style; shapes made of solids that add-ins place in the model.
namespace Autodesk.Revit.DB
{
    public enum ViewType { Undefined, FloorPlan, ThreeD, Section, Elevation }

    public partial class View : Element
    {
        readonly Dictionary<ElementId, OverrideGraphicSettings> _overrides = new();
        DisplayStyle _style = DisplayStyle.HLR;

        internal View(Document document, string name, ViewType viewType) : base(document, BuiltInCategory.OST_Views)
        {
            InitName(name);
            ViewType = viewType;
        }

        public ViewType ViewType { get; }
        public bool IsTemplate { get; internal set; }
        public bool CanUseTemporaryVisibilityModes() => !IsTemplate;

        public DisplayStyle DisplayStyle
        {
            get => _style;
            set { var old = _style; Document.Touch(this, () => _style = old); _style = value; }
        }

        public void SetElementOverrides(ElementId elementId, OverrideGraphicSettings overrideGraphicSettings)
        {
            if (Document.GetElement(elementId) == null) throw new ArgumentException("The element is not in the document.", nameof(elementId));
            var had = _overrides.TryGetValue(elementId, out var old);
            Document.Touch(this, () => { if (had) _overrides[elementId] = old; else _overrides.Remove(elementId); });
            if (overrideGraphicSettings == null || overrideGraphicSettings.IsEmpty) _overrides.Remove(elementId);
            else _overrides[elementId] = overrideGraphicSettings;
        }

        public OverrideGraphicSettings GetElementOverrides(ElementId elementId) =>
            _overrides.TryGetValue(elementId, out var o) ? o : new OverrideGraphicSettings();

        /// <summary>Stand-in only (what Revit's UI shows): the elements this view overrides.</summary>
        public IReadOnlyCollection<ElementId> OverriddenElementIds => _overrides.Keys.ToList();
    }

    public partial class View3D : View
    {
        internal View3D(Document document, string name) : base(document, name, ViewType.ThreeD) { }
    }

    public class DirectShape : Element
    {
        List<GeometryObject> _shape = new();
        string _appId = string.Empty, _appDataId = string.Empty;

        DirectShape(Document document, BuiltInCategory category) : base(document, category) { }

        static readonly BuiltInCategory[] Allowed =
        {
            BuiltInCategory.OST_GenericModel, BuiltInCategory.OST_StructuralFoundation, BuiltInCategory.OST_StructuralFraming,
            BuiltInCategory.OST_StructuralColumns, BuiltInCategory.OST_Floors, BuiltInCategory.OST_Walls,
        };

        public static bool IsValidCategoryId(ElementId categoryId, Document document) => Allowed.Any(c => (long)c == categoryId.Value);

        public static DirectShape CreateElement(Document document, ElementId categoryId)
        {
            if (!IsValidCategoryId(categoryId, document)) throw new ArgumentException("A DirectShape cannot take this category.", nameof(categoryId));
            return document.AddNew(new DirectShape(document, (BuiltInCategory)categoryId.Value));
        }

        public string ApplicationId
        {
            get => _appId;
            set { var old = _appId; Document.Touch(this, () => _appId = old); _appId = value; }
        }

        public string ApplicationDataId
        {
            get => _appDataId;
            set { var old = _appDataId; Document.Touch(this, () => _appDataId = old); _appDataId = value; }
        }

        public void SetShape(IList<GeometryObject> shape)
        {
            var old = _shape;
            Document.Touch(this, () => _shape = old);
            _shape = shape.ToList();
        }

        public void SetName(string name) => Name = name;

        internal override IEnumerable<GeometryObject> Shape() => _shape;
    }
}
