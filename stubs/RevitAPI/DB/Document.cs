// Stand-in for Revit's Document, Transaction and document events (Autodesk.Revit.DB, Autodesk.Revit.DB.Events,
// Autodesk.Revit.Creation; RevitAPI.dll): an in-memory model. Every change needs an open transaction; a
// transaction records what it added, changed and deleted, undoes it on roll-back and reports it on commit
// through Application.DocumentChanged.
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.DB
{
    public partial class Document
    {
        readonly object _gate = new();
        readonly Dictionary<ElementId, Element> _elements = new();
        long _nextId = 100000;
        bool _loading;
        Transaction _open;

        internal Document(Application application, string pathName, bool metric)
        {
            Application = application;
            PathName = pathName ?? string.Empty;
            Title = Path.GetFileNameWithoutExtension(PathName);
            _metric = metric;
            Create = new Creation.Document(this);
        }

        readonly bool _metric;

        public Application Application { get; }
        public string Title { get; internal set; }
        public string PathName { get; }
        /// <summary>
        /// A fixed value in this stub, unlike Revit, where a family document reports true.
        /// </summary>
        public bool IsFamilyDocument => false;
        /// <summary>
        /// A fixed value in this stub, unlike Revit, where a document opened read-only reports
        /// true.
        /// </summary>
        public bool IsReadOnly => false;
        public bool IsModifiable => _open != null;
        public Creation.Document Create { get; }
        public View ActiveView { get; internal set; }

        public Units GetUnits() => new Units(_metric);

        public Element GetElement(ElementId id)
        {
            if (id == null) return null;
            lock (_gate) return _elements.TryGetValue(id, out var e) ? e : null;
        }

        public Element GetElement(string uniqueId)
        {
            lock (_gate) return _elements.Values.FirstOrDefault(e => e.UniqueId == uniqueId);
        }

        /// <summary>Deletes the element and what it hosts; returns every id removed.</summary>
        public ICollection<ElementId> Delete(ElementId elementId)
        {
            var e = GetElement(elementId) ?? throw new ArgumentException("The element is not in the document.", nameof(elementId));
            var removed = new List<ElementId>();
            foreach (var hosted in e.GetDependentElements(null)) removed.AddRange(Delete(hosted));
            Touch(e, () => { lock (_gate) _elements[e.Id] = e; }, deleted: true);
            lock (_gate) _elements.Remove(e.Id);
            removed.Add(e.Id);
            return removed;
        }

        public ICollection<ElementId> Delete(ICollection<ElementId> elementIds) => elementIds.SelectMany(Delete).ToList();

        /// <summary>
        /// Only checks for an open transaction in this stub, unlike Revit, which also regenerates
        /// the model's geometry.
        /// </summary>
        public void Regenerate()
        {
            if (!IsModifiable) throw new InvalidOperationException("Regenerate needs an open transaction.");
        }

        internal IReadOnlyList<Element> AllElements()
        {
            lock (_gate) return _elements.Values.ToList();
        }

        /// <summary>Adds a new element: an id, a unique id, and a record in the open transaction.</summary>
        internal T AddNew<T>(T element) where T : Element
        {
            lock (_gate)
            {
                element.Id = new ElementId(_nextId++);
                element.UniqueId = $"5b3c6e1a-0000-4000-8000-{element.Id.Value:x12}-{element.Id.Value:x8}";
            }
            Touch(element, () => { lock (_gate) _elements.Remove(element.Id); }, added: true);
            lock (_gate) _elements[element.Id] = element;
            return element;
        }

        /// <summary>Records a change to an element, with how to undo it. Outside a transaction it is refused.</summary>
        internal void Touch(Element element, Action undo, bool added = false, bool deleted = false)
        {
            if (_loading) return;
            var t = _open ?? throw new InvalidOperationException("Attempt to modify the model outside of a transaction.");
            t.Record(element.Id, undo, added, deleted);
        }

        internal void Load(Action build)
        {
            _loading = true;
            try { build(); }
            finally { _loading = false; }
        }

        internal void Open(Transaction t)
        {
            if (_open != null) throw new InvalidOperationException("A transaction is already open in this document.");
            _open = t;
        }

        internal void Close(Transaction t) { if (_open == t) _open = null; }

        public override string ToString() => Title;
    }

    public enum TransactionStatus { Uninitialized, Started, RolledBack, Committed, Pending, Error, Proceed }

    public partial class Transaction : IDisposable
    {
        readonly Document _doc;
        readonly List<Action> _undo = new();
        readonly HashSet<ElementId> _added = new(), _modified = new(), _deleted = new();
        string _name;
        TransactionStatus _status = TransactionStatus.Uninitialized;

        public Transaction(Document document) : this(document, string.Empty) { }
        public Transaction(Document document, string name) { _doc = document ?? throw new ArgumentNullException(nameof(document)); _name = name; }

        public string GetName() => _name;
        public void SetName(string name) => _name = name;
        public TransactionStatus GetStatus() => _status;
        public bool HasStarted() => _status != TransactionStatus.Uninitialized;
        public bool HasEnded() => _status is TransactionStatus.Committed or TransactionStatus.RolledBack;

        public TransactionStatus Start(string name) { _name = name; return Start(); }

        public TransactionStatus Start()
        {
            if (HasStarted()) throw new InvalidOperationException("The transaction has already been started.");
            if (string.IsNullOrEmpty(_name)) throw new InvalidOperationException("A transaction needs a name.");
            _doc.Open(this);
            return _status = TransactionStatus.Started;
        }

        public TransactionStatus Commit()
        {
            if (_status != TransactionStatus.Started) throw new InvalidOperationException("The transaction is not open.");
            _doc.Close(this);
            _status = TransactionStatus.Committed;
            if (_added.Count + _modified.Count + _deleted.Count > 0)
                _doc.Application.RaiseDocumentChanged(new DocumentChangedEventArgs(_doc, _name, _added, _modified, _deleted));
            return _status;
        }

        public TransactionStatus RollBack()
        {
            if (_status != TransactionStatus.Started) throw new InvalidOperationException("The transaction is not open.");
            for (int i = _undo.Count - 1; i >= 0; i--) _undo[i]();
            _doc.Close(this);
            return _status = TransactionStatus.RolledBack;
        }

        internal void Record(ElementId id, Action undo, bool added, bool deleted)
        {
            _undo.Add(undo);
            if (added) _added.Add(id);
            else if (deleted) { if (!_added.Remove(id)) _deleted.Add(id); _modified.Remove(id); }
            else if (!_added.Contains(id)) _modified.Add(id);
        }

        public void Dispose()
        {
            if (_status == TransactionStatus.Started) RollBack();
        }
    }
}

namespace Autodesk.Revit.DB.Events
{
    public class DocumentChangedEventArgs : EventArgs
    {
        readonly Document _doc;
        readonly string _name;
        readonly List<ElementId> _added, _modified, _deleted;

        internal DocumentChangedEventArgs(Document doc, string transactionName, IEnumerable<ElementId> added, IEnumerable<ElementId> modified, IEnumerable<ElementId> deleted)
        {
            _doc = doc; _name = transactionName; _added = added.ToList(); _modified = modified.ToList(); _deleted = deleted.ToList();
        }

        public Document GetDocument() => _doc;
        public ICollection<string> GetTransactionNames() => new List<string> { _name };
        public ICollection<ElementId> GetAddedElementIds() => _added;
        public ICollection<ElementId> GetModifiedElementIds() => _modified;
        public ICollection<ElementId> GetDeletedElementIds() => _deleted;
    }

    public class DocumentOpenedEventArgs : EventArgs
    {
        internal DocumentOpenedEventArgs(Document document) { Document = document; }
        public Document Document { get; }
    }

    public class DocumentClosingEventArgs : EventArgs
    {
        internal DocumentClosingEventArgs(Document document) { Document = document; }
        public Document Document { get; }
    }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;
    using Autodesk.Revit.DB.Structure;

    /// <summary>Stand-in for Revit's Document.Create: placing family instances.</summary>
    public class Document
    {
        readonly DB.Document _doc;
        internal Document(DB.Document doc) { _doc = doc; }

        /// <summary>A point-placed instance (a column, footing or door) on a level.</summary>
        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Level level, StructuralType structuralType)
        {
            Check(symbol, level);
            var fi = new FamilyInstance(_doc, symbol, structuralType) { LevelId = level.Id, Location = new LocationPoint(location) };
            if (structuralType == StructuralType.Column)
            {
                fi.SetParam(BuiltInParameter.FAMILY_BASE_LEVEL_PARAM, StorageType.ElementId, level.Id);
                fi.SetParam(BuiltInParameter.FAMILY_BASE_LEVEL_OFFSET_PARAM, StorageType.Double, location.Z - level.Elevation);
                fi.SetParam(BuiltInParameter.FAMILY_TOP_LEVEL_PARAM, StorageType.ElementId, ElementId.InvalidElementId);
                fi.SetParam(BuiltInParameter.FAMILY_TOP_LEVEL_OFFSET_PARAM, StorageType.Double, 0.0);
            }
            else fi.SetParam(BuiltInParameter.FAMILY_LEVEL_PARAM, StorageType.ElementId, level.Id);
            fi.SetParam(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, StorageType.String, string.Empty);
            return _doc.AddNew(fi);
        }

        /// <summary>A curve-placed instance (a beam or brace) referenced to a level.</summary>
        public FamilyInstance NewFamilyInstance(Curve curve, FamilySymbol symbol, Level level, StructuralType structuralType)
        {
            Check(symbol, level);
            var fi = new FamilyInstance(_doc, symbol, structuralType) { LevelId = level.Id, Location = new LocationCurve(curve) };
            fi.SetParam(BuiltInParameter.LEVEL_PARAM, StorageType.ElementId, level.Id);
            fi.SetParam(BuiltInParameter.Z_JUSTIFICATION, StorageType.Integer, 0);
            fi.SetParam(BuiltInParameter.Y_JUSTIFICATION, StorageType.Integer, 1);
            fi.SetParam(BuiltInParameter.START_Y_OFFSET_VALUE, StorageType.Double, 0.0);
            fi.SetParam(BuiltInParameter.START_EXTENSION, StorageType.Double, 0.0);
            fi.SetParam(BuiltInParameter.END_EXTENSION, StorageType.Double, 0.0);
            fi.SetParam(BuiltInParameter.STRUCTURAL_BEND_DIR_ANGLE, StorageType.Double, 0.0);
            fi.SetParam(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, StorageType.String, string.Empty);
            return _doc.AddNew(fi);
        }

        static void Check(FamilySymbol symbol, Level level)
        {
            if (symbol == null || level == null) throw new ArgumentNullException(symbol == null ? nameof(symbol) : nameof(level));
            if (!symbol.IsActive) throw new InvalidOperationException("The family symbol is not active.");
        }
    }
}
