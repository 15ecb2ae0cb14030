// Stand-in for Revit's shared parameters and their bindings (Autodesk.Revit.DB: DefinitionFile, DefinitionGroup(s),
// Definitions, ExternalDefinition, ExternalDefinitionCreationOptions, CategorySet, ElementBinding, InstanceBinding,
// TypeBinding, BindingMap, GroupTypeId, SharedParameterElement; Autodesk.Revit.Creation.Application; RevitAPI.dll).
// A shared parameter file is a plain text file of group and parameter lines; binding a definition to categories gives
// every element of those categories the parameter (empty until set).
namespace Autodesk.Revit.DB
{
    public class ExternalDefinitionCreationOptions
    {
        public ExternalDefinitionCreationOptions(string name, ForgeTypeId dataType) { Name = name; Type = dataType; }
        public string Name { get; set; }
        public ForgeTypeId Type { get; set; }
        public bool Visible { get; set; } = true;
        public bool UserModifiable { get; set; } = true;
        public string Description { get; set; } = string.Empty;
        public Guid? GUID { get; set; }
    }

    public class ExternalDefinition : Definition
    {
        internal ExternalDefinition(string name, ForgeTypeId type, Guid guid, DefinitionGroup group) : base(name) { DataType = type; GUID = guid; OwnerGroup = group; }
        public ForgeTypeId DataType { get; }
        public Guid GUID { get; }
        public DefinitionGroup OwnerGroup { get; }
        public ForgeTypeId GetDataType() => DataType;
        /// <summary>
        /// Only the text and integer specs get their own storage here, and every other spec is
        /// stored as a double, whereas Revit stores, for example, yes/no parameters as integers.
        /// </summary>
        internal StorageType Storage => DataType == SpecTypeId.String.Text ? StorageType.String : DataType == SpecTypeId.Int.Integer ? StorageType.Integer : StorageType.Double;
    }

    public class Definitions : IEnumerable<Definition>
    {
        readonly DefinitionGroup _group;
        internal readonly List<ExternalDefinition> Items = new();
        internal Definitions(DefinitionGroup group) { _group = group; }
        public int Size => Items.Count;
        public Definition get_Item(string name) => Items.FirstOrDefault(d => d.Name == name);
        public Definition Create(ExternalDefinitionCreationOptions options)
        {
            if (get_Item(options.Name) != null) throw new ArgumentException("A definition with this name exists in the group.", nameof(options));
            // The options' Visible, UserModifiable and Description are neither kept on the
            // definition nor written to the file, while Revit records all three in the shared
            // parameter file.
            var d = new ExternalDefinition(options.Name, options.Type, options.GUID ?? Guid.NewGuid(), _group);
            Items.Add(d);
            _group.File.Save();
            return d;
        }
        public IEnumerator<Definition> GetEnumerator() => Items.Cast<Definition>().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>A parameter definition inside the document; a bound shared parameter's has its element's id.</summary>
    public class InternalDefinition : Definition
    {
        internal InternalDefinition(string name, ElementId id, StorageType storage) : base(name) { Id = id; Storage = storage; }
        public ElementId Id { get; }
        internal StorageType Storage { get; }
    }

    public class DefinitionGroup
    {
        internal DefinitionGroup(DefinitionFile file, string name) { File = file; Name = name; Definitions = new Definitions(this); }
        internal DefinitionFile File { get; }
        public string Name { get; }
        public Definitions Definitions { get; }
    }

    public class DefinitionGroups : IEnumerable<DefinitionGroup>
    {
        readonly DefinitionFile _file;
        internal readonly List<DefinitionGroup> Items = new();
        internal DefinitionGroups(DefinitionFile file) { _file = file; }
        public int Size => Items.Count;
        public DefinitionGroup get_Item(string name) => Items.FirstOrDefault(g => g.Name == name);
        public DefinitionGroup Create(string name)
        {
            if (get_Item(name) != null) throw new ArgumentException("The group exists.", nameof(name));
            var g = new DefinitionGroup(_file, name);
            Items.Add(g);
            _file.Save();
            return g;
        }
        public IEnumerator<DefinitionGroup> GetEnumerator() => Items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>The shared parameter file: "GROUP\tname" and "PARAM\tguid\tname\tspec\tgroup" lines.</summary>
    public class DefinitionFile
    {
        internal DefinitionFile(string path)
        {
            Filename = path;
            Groups = new DefinitionGroups(this);
            // The layout read here is the stub's own, with each PARAM line naming its group. In a
            // file written by Revit, which has header lines and group id columns, GROUP lines
            // become groups named by their id, and most PARAM lines find no group and are skipped.
            foreach (var line in File.ReadAllLines(path))
            {
                var f = line.Split('\t');
                if (f[0] == "GROUP" && f.Length > 1) Groups.Items.Add(new DefinitionGroup(this, f[1]));
                else if (f[0] == "PARAM" && f.Length > 4 && Groups.get_Item(f[4]) is { } g)
                    g.Definitions.Items.Add(new ExternalDefinition(f[2], new ForgeTypeId(f[3]), Guid.Parse(f[1]), g));
            }
        }

        public string Filename { get; }
        public DefinitionGroups Groups { get; }

        /// <summary>
        /// Only name, guid, spec and group name are written, in the stub's layout rather than
        /// Revit's file format.
        /// </summary>
        internal void Save() => File.WriteAllLines(Filename, Groups.Items.Select(g => "GROUP\t" + g.Name)
            .Concat(Groups.Items.SelectMany(g => g.Definitions.Items.Select(d => $"PARAM\t{d.GUID}\t{d.Name}\t{d.DataType.TypeId}\t{g.Name}"))));
    }

    public class CategorySet : IEnumerable<Category>
    {
        readonly List<Category> _items = new();
        public bool Insert(Category category) { if (category == null || Contains(category)) return false; _items.Add(category); return true; }
        public bool Contains(Category category) => _items.Any(c => c.Id == category?.Id);
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public IEnumerator<Category> GetEnumerator() => _items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract class Binding { }

    public abstract class ElementBinding : Binding
    {
        protected ElementBinding(CategorySet categories) { Categories = categories ?? new CategorySet(); }
        public CategorySet Categories { get; set; }
    }

    public class InstanceBinding : ElementBinding { public InstanceBinding(CategorySet categories) : base(categories) { } }
    public class TypeBinding : ElementBinding { public TypeBinding(CategorySet categories) : base(categories) { } }

    /// <summary>
    /// Only three of Revit's parameter group ids are given here.
    /// </summary>
    public static class GroupTypeId
    {
        public static ForgeTypeId AnalysisResults { get; } = new("autodesk.parameter.group:analysisResults-1.0.0");
        public static ForgeTypeId Data { get; } = new("autodesk.parameter.group:data-1.0.0");
        public static ForgeTypeId Structural { get; } = new("autodesk.parameter.group:structural-1.0.0");
    }

    public class DefinitionBindingMapIterator
    {
        readonly List<KeyValuePair<Definition, Binding>> _items;
        int _i = -1;
        internal DefinitionBindingMapIterator(IEnumerable<KeyValuePair<Definition, Binding>> items) { _items = items.ToList(); }
        public bool MoveNext() => ++_i < _items.Count;
        public void Reset() => _i = -1;
        public Definition Key => _items[_i].Key;
        public Binding Current => _items[_i].Value;
    }

    /// <summary>The document's parameter bindings. Inserting one needs an open transaction.</summary>
    public class BindingMap
    {
        readonly Document _doc;
        internal readonly List<KeyValuePair<Definition, Binding>> Items = new();
        internal BindingMap(Document doc) { _doc = doc; }
        public int Size => Items.Count;
        public bool Contains(Definition definition) => get_Item(definition) != null;
        public Binding get_Item(Definition definition) => Items.FirstOrDefault(kv => kv.Key.Name == definition?.Name).Value;

        /// <summary>
        /// The groupTypeId argument is ignored, so the bound parameter is not placed in that group
        /// as it would be in Revit.
        /// </summary>
        public bool Insert(Definition definition, Binding binding, ForgeTypeId groupTypeId)
        {
            if (Contains(definition)) return false;
            if (!_doc.IsModifiable) throw new InvalidOperationException("Binding a parameter needs an open transaction.");
            // A bound shared parameter gets its element; the map holds the document's own definition, with the element's id.
            Definition key = definition;
            if (definition is ExternalDefinition ext)
                key = new InternalDefinition(ext.Name, _doc.AddNew(new SharedParameterElement(_doc, ext)).Id, ext.Storage);
            Items.Add(new(key, binding));
            return true;
        }

        public bool Insert(Definition definition, Binding binding) => Insert(definition, binding, GroupTypeId.Data);
        public bool ReInsert(Definition definition, Binding binding, ForgeTypeId groupTypeId)
        {
            Items.RemoveAll(kv => kv.Key.Name == definition.Name);
            return Insert(definition, binding, groupTypeId);
        }
        public DefinitionBindingMapIterator ForwardIterator() => new(Items);

        /// <summary>The bound definition an element of this category carries under this name, if any.</summary>
        internal InternalDefinition BoundFor(Element element, string name) =>
            Items.Where(kv => kv.Key.Name == name && kv.Value is ElementBinding eb && element.Category != null
                              && eb.Categories.Contains(element.Category) && (kv.Value is InstanceBinding) != (element is ElementType))
                 .Select(kv => kv.Key as InternalDefinition).FirstOrDefault();
    }

    public class SharedParameterElement : Element
    {
        internal SharedParameterElement(Document document, ExternalDefinition definition) : base(document, BuiltInCategory.INVALID) { InitName(definition.Name); GuidValue = definition.GUID; }
        public Guid GuidValue { get; }
        public static SharedParameterElement Lookup(Document document, Guid guid) =>
            document.AllElements().OfType<SharedParameterElement>().FirstOrDefault(s => s.GuidValue == guid);
    }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;

    /// <summary>Stand-in for Revit's Application.Create: new category sets and bindings.</summary>
    public class Application
    {
        internal Application() { }
        public CategorySet NewCategorySet() => new CategorySet();
        public InstanceBinding NewInstanceBinding(CategorySet categorySet) => new InstanceBinding(categorySet);
        public TypeBinding NewTypeBinding(CategorySet categorySet) => new TypeBinding(categorySet);
    }
}

namespace Autodesk.Revit.DB
{
    public partial class Category
    {
        public static Category GetCategory(Document document, BuiltInCategory categoryId) => categoryId == BuiltInCategory.INVALID ? null : Of(categoryId);
        public static Category GetCategory(Document document, ElementId categoryId) => GetCategory(document, (BuiltInCategory)categoryId.Value);
    }

    public partial class Element
    {
        /// <summary>A parameter the element has through a binding of a shared parameter to its category (empty until set).</summary>
        internal Parameter BoundParameter(string name) =>
            Document.ParameterBindings.BoundFor(this, name) is { } d ? SetParam(name, d.Storage, null) : null;
    }

    public partial class Document
    {
        BindingMap _bindings;
        public BindingMap ParameterBindings => _bindings ??= new BindingMap(this);
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    using Autodesk.Revit.DB;

    public partial class Application
    {
        Creation.Application _create;
        public Creation.Application Create => _create ??= new Creation.Application();

        /// <summary>The session's shared parameter file path (empty until set).</summary>
        public string SharedParametersFilename { get; set; } = string.Empty;

        /// <summary>The shared parameter file, or null when none is set or it does not exist.</summary>
        public DefinitionFile OpenSharedParameterFile() =>
            !string.IsNullOrEmpty(SharedParametersFilename) && File.Exists(SharedParametersFilename) ? new DefinitionFile(SharedParametersFilename) : null;
    }
}
