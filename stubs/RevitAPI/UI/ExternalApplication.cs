// Stand-in for Revit's add-in entry points (Autodesk.Revit.UI, RevitAPIUI.dll): IExternalApplication,
// IExternalCommand, ExternalCommandData, UIApplication, UIDocument, UIControlledApplication and the ribbon it
// lets an add-in fill, ElementSet and Result. The host (stubs/RevitHost) creates them as Revit would.
using System.Collections;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    public enum Result { Failed = -1, Succeeded = 0, Cancelled = 1 }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    /// <summary>
    /// Revit's ElementSet also has Erase, Contains and Clear. This stub offers only Insert, Size,
    /// IsEmpty and enumeration, and Insert returns false without adding an element it already
    /// holds.
    /// </summary>
    public class ElementSet : IEnumerable<Element>
    {
        readonly List<Element> _items = new();
        public bool Insert(Element element) { if (_items.Contains(element)) return false; _items.Add(element); return true; }
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public IEnumerator<Element> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ExternalCommandData
    {
        /// <summary>Stand-in only: Revit builds this itself; the host does here.</summary>
        public ExternalCommandData(UIApplication application) { Application = application; }

        /// <summary>
        /// Only Application is carried here, while Revit's ExternalCommandData also gives the
        /// active View and JournalData.
        /// </summary>
        public UIApplication Application { get; }
    }

    public partial class UIApplication
    {
        public UIApplication(Application application) { Application = application; }

        public Application Application { get; }
        public UIDocument ActiveUIDocument { get; private set; }

        public UIDocument OpenAndActivateDocument(string fileName)
        {
            var doc = Application.OpenDocumentFile(fileName);
            return ActiveUIDocument = new UIDocument(doc);
        }
    }

    public partial class UIDocument
    {
        public UIDocument(Document document) { Document = document; }

        public Document Document { get; }
        /// <summary>
        /// This property is read-only in this stub, so a command cannot switch views through it.
        /// Revit's UIDocument.ActiveView also has a setter that makes another view active.
        /// </summary>
        public View ActiveView => Document.ActiveView;
    }

    public partial class UIControlledApplication
    {
        readonly List<string> _tabs = new();
        readonly List<(string Tab, RibbonPanel Panel)> _panels = new();
        internal const string AddInsTab = "Add-Ins";

        /// <summary>Stand-in only: Revit builds this itself; the host does here.</summary>
        public UIControlledApplication(ControlledApplication application) { ControlledApplication = application; }

        public ControlledApplication ControlledApplication { get; }

        public event EventHandler<Events.SelectionChangedEventArgs> SelectionChanged;

        /// <summary>Stand-in only: what Revit does when the user selects elements.</summary>
        public void RaiseSelectionChanged(Document document, IEnumerable<ElementId> selected) =>
            SelectionChanged?.Invoke(this, new Events.SelectionChangedEventArgs(document, selected));

        public void CreateRibbonTab(string tabName)
        {
            if (string.IsNullOrWhiteSpace(tabName) || _tabs.Contains(tabName)) throw new ArgumentException("The tab name is empty or already used.", nameof(tabName));
            _tabs.Add(tabName);
        }

        public RibbonPanel CreateRibbonPanel(string panelName) => CreateRibbonPanel(AddInsTab, panelName);

        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            if (tabName != AddInsTab && !_tabs.Contains(tabName)) throw new ArgumentException("No such tab.", nameof(tabName));
            if (_panels.Any(p => p.Tab == tabName && p.Panel.Name == panelName)) throw new ArgumentException("The panel already exists.", nameof(panelName));
            var panel = new RibbonPanel(panelName);
            _panels.Add((tabName, panel));
            return panel;
        }

        public List<RibbonPanel> GetRibbonPanels() => GetRibbonPanels(AddInsTab);
        public List<RibbonPanel> GetRibbonPanels(string tabName) => _panels.Where(p => p.Tab == tabName).Select(p => p.Panel).ToList();

        /// <summary>Stand-in only: the tabs add-ins created, then Add-Ins, for the host to list.</summary>
        public IReadOnlyList<string> RibbonTabs => _tabs.Append(AddInsTab).ToList();
    }

    public class RibbonPanel
    {
        readonly List<RibbonItem> _items = new();
        internal RibbonPanel(string name) { Name = name; Title = name; }

        public string Name { get; }
        public string Title { get; set; }
        public bool Visible { get; set; } = true;
        public bool Enabled { get; set; } = true;

        public RibbonItem AddItem(RibbonItemData itemData)
        {
            if (_items.Any(i => i.Name == itemData.Name)) throw new ArgumentException("An item with this name exists.", nameof(itemData));
            RibbonItem item = itemData is PushButtonData pb
                ? new PushButton(pb.Name, pb.Text, pb.AssemblyName, pb.ClassName)
                : new RibbonItem(itemData.Name, itemData.Text);
            item.ToolTip = itemData.ToolTip;
            item.LongDescription = itemData.LongDescription;
            _items.Add(item);
            return item;
        }

        public IList<RibbonItem> GetItems() => _items.ToList();
    }

    public abstract class RibbonItemData
    {
        protected RibbonItemData(string name, string text) { Name = name; Text = text; }
        public string Name { get; }
        public string Text { get; set; }
        public string ToolTip { get; set; }
        public string LongDescription { get; set; }
    }

    public abstract partial class ButtonData : RibbonItemData
    {
        protected ButtonData(string name, string text) : base(name, text) { }
    }

    public class PushButtonData : ButtonData
    {
        public PushButtonData(string name, string text, string assemblyName, string className) : base(name, text)
        {
            AssemblyName = assemblyName; ClassName = className;
        }

        public string AssemblyName { get; set; }
        public string ClassName { get; set; }
    }

    public class RibbonItem
    {
        internal RibbonItem(string name, string text) { Name = name; ItemText = text; }
        public string Name { get; }
        public string ItemText { get; set; }
        public string ToolTip { get; set; }
        public string LongDescription { get; set; }
        public bool Enabled { get; set; } = true;
        public bool Visible { get; set; } = true;
    }

    public class PushButton : RibbonItem
    {
        internal PushButton(string name, string text, string assemblyName, string className) : base(name, text)
        {
            AssemblyName = assemblyName; ClassName = className;
        }

        public string AssemblyName { get; }
        public string ClassName { get; }
    }
}

namespace Autodesk.Revit.UI.Events
{
    using Autodesk.Revit.DB;

    public class SelectionChangedEventArgs : EventArgs
    {
        readonly Document _doc;
        readonly List<ElementId> _selected;
        internal SelectionChangedEventArgs(Document document, IEnumerable<ElementId> selected) { _doc = document; _selected = selected.ToList(); }
        public Document GetDocument() => _doc;
        public ISet<ElementId> GetSelectedElements() => new HashSet<ElementId>(_selected);
    }
}
