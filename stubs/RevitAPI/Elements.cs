// Stand-in for Revit's API (the host, not rebuilt): ids, elements, types and the document that
// holds them, in memory. A test or the host example builds the model with Document.Add.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Autodesk.Revit.DB
{
    public class ElementId : IEquatable<ElementId>
    {
        public static readonly ElementId InvalidElementId = new ElementId(-1L);

        public ElementId(long value) { Value = value; }
        public ElementId(BuiltInCategory category) { Value = (long)category; }
        public ElementId(BuiltInParameter parameter) { Value = (long)parameter; }

        public long Value { get; }

        public bool Equals(ElementId other) => other is not null && other.Value == Value;
        public override bool Equals(object obj) => Equals(obj as ElementId);
        public override int GetHashCode() => Value.GetHashCode();
        public override string ToString() => Value.ToString();
        public static bool operator ==(ElementId a, ElementId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ElementId a, ElementId b) => !(a == b);
    }

    public class Element
    {
        internal readonly List<Parameter> OwnParameters = new List<Parameter>();
        private string _name;

        public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
        public Document Document { get; internal set; }
        /// <summary>An instance without a name of its own reads its type's name, as in Revit.</summary>
        public virtual string Name { get => _name ?? Document?.GetElement(TypeId)?.Name; set => _name = value; }
        public Category Category { get; set; }
        /// <summary>Stand-in only: the type's id, or the invalid id for a type or a typeless element.</summary>
        public ElementId TypeId { get; set; } = ElementId.InvalidElementId;
        /// <summary>Stand-in only: the view that owns this element (viewports on a sheet).</summary>
        public ElementId OwnerViewId { get; set; } = ElementId.InvalidElementId;
        public Level Level { get; set; }
        public Location Location { get; set; }
        /// <summary>Stand-in only: what get_Geometry and get_BoundingBox give back.</summary>
        public List<GeometryObject> Geometry { get; } = new List<GeometryObject>();
        public BoundingBoxXYZ BoundingBox { get; set; }

        public ElementId GetTypeId() => TypeId;
        public IEnumerable<Parameter> Parameters => OwnParameters;

        public Parameter LookupParameter(string name) => OwnParameters.FirstOrDefault(p => p.Definition.Name == name);

        public Parameter get_Parameter(BuiltInParameter parameter) =>
            OwnParameters.FirstOrDefault(p => p.Id.Value == (long)parameter);

        /// <summary>Null for an element without geometry, as in Revit.</summary>
        public GeometryElement get_Geometry(Options options) => Geometry.Count == 0 ? null : new GeometryElement(Geometry);
        /// <summary>
        /// The view argument is ignored, so every view gets the same stored box; in Revit, passing
        /// a view gives the element's box as shown in that view, and passing null gives its model
        /// box.
        /// </summary>
        public BoundingBoxXYZ get_BoundingBox(View view) => BoundingBox;

        /// <summary>Stand-in only: sets a built-in parameter, adding it on first use.</summary>
        public Parameter Set(BuiltInParameter parameter, object value)
        {
            var p = get_Parameter(parameter);
            if (p == null)
            {
                p = new Parameter(this, Parameter.DisplayName(parameter), new ElementId(parameter), Parameter.StorageOf(value), false, Guid.Empty);
                OwnParameters.Add(p);
            }
            p.Value = value;
            return p;
        }

        /// <summary>Stand-in only: sets a family parameter by name, adding it on first use.</summary>
        public Parameter Set(string name, object value)
        {
            var p = LookupParameter(name);
            if (p == null)
            {
                p = new Parameter(this, name, Document?.NewId() ?? ElementId.InvalidElementId, Parameter.StorageOf(value), false, Guid.Empty);
                OwnParameters.Add(p);
            }
            p.Value = value;
            return p;
        }
    }

    public class ElementType : Element
    {
        public string FamilyName { get; set; }
    }

    public class FamilySymbol : ElementType { }

    public class HostObjAttributes : ElementType
    {
        private CompoundStructure _structure;
        public CompoundStructure GetCompoundStructure() => _structure;
        public void SetCompoundStructure(CompoundStructure structure) { _structure = structure; }
    }

    public class WallType : HostObjAttributes { }
    public class FloorType : HostObjAttributes { }
    public class RoofType : HostObjAttributes { }

    public class Wall : Element
    {
        public WallType WallType => Document?.GetElement(TypeId) as WallType;
    }

    public class Floor : Element
    {
        public FloorType FloorType => Document?.GetElement(TypeId) as FloorType;
    }

    public class RoofBase : Element
    {
        public RoofType RoofType => Document?.GetElement(TypeId) as RoofType;
    }

    public class FamilyInstance : Element
    {
        public FamilySymbol Symbol => Document?.GetElement(TypeId) as FamilySymbol;
        public Element Host { get; set; }
        /// <summary>The room the instance stands in (for doors and windows, the room it opens from).</summary>
        public Architecture.Room Room { get; set; }
    }

    public class Panel : FamilyInstance { }

    public class Material : Element { }

    public class Level : Element { }

    public class ProjectInfo : Element { }

    public class ElementSet : List<Element> { }

    public class Group : Element
    {
        public List<ElementId> Members { get; } = new List<ElementId>();

        /// <summary>Dissolves the group; its members stay in the document.</summary>
        public ICollection<ElementId> UngroupMembers()
        {
            Document.Remove(this);
            return Members;
        }
    }

    public class AssemblyInstance : Element
    {
        private readonly List<ElementId> _members = new List<ElementId>();

        public static AssemblyInstance Create(Document document, ICollection<ElementId> assemblyMemberIds, ElementId namingCategoryId)
        {
            var assembly = new AssemblyInstance
            {
                Category = Category.GetCategory(document, BuiltInCategory.OST_Assemblies),
                Name = Category.GetCategory(document, (BuiltInCategory)namingCategoryId.Value).Name + " Assembly",
            };
            // Member ids are taken as given, with no check that they exist or may form an
            // assembly; Revit's Create throws for ids it cannot assemble.
            assembly._members.AddRange(assemblyMemberIds);
            return document.Add(assembly);
        }

        public ICollection<ElementId> GetMemberIds() => _members.ToList();
    }

    public class Category
    {
        internal Category(BuiltInCategory builtIn)
        {
            Id = new ElementId(builtIn);
            string raw = builtIn.ToString().Replace("OST_", "");
            // Names come from the enum's own spelling, split at each lower-to-upper case change,
            // with one exception; Revit takes category names from its own localized table instead.
            Name = builtIn == BuiltInCategory.OST_CurtainWallPanels
                ? "Curtain Panels"
                : System.Text.RegularExpressions.Regex.Replace(raw, "(?<=[a-z])(?=[A-Z])", " ");
        }

        public ElementId Id { get; }
        public string Name { get; }

        public static Category GetCategory(Document document, BuiltInCategory builtIn) => document.Settings.Categories.get_Item(builtIn);
    }

    public class Categories
    {
        private readonly Dictionary<BuiltInCategory, Category> _byId = new Dictionary<BuiltInCategory, Category>();

        public Category get_Item(BuiltInCategory builtIn)
        {
            if (!_byId.TryGetValue(builtIn, out var category))
            {
                category = new Category(builtIn);
                _byId[builtIn] = category;
            }
            return category;
        }

        [IndexerName("CategoryItem")]
        public Category this[BuiltInCategory builtIn] => get_Item(builtIn);
    }

    public class Settings
    {
        public Categories Categories { get; } = new Categories();
    }

    public class Document
    {
        private readonly SortedDictionary<long, Element> _elements = new SortedDictionary<long, Element>();
        private long _nextId = 1000;

        public Document(string pathName = "", ApplicationServices.Application application = null)
        {
            PathName = pathName;
            Application = application ?? new ApplicationServices.Application();
            ParameterBindings = new BindingMap(this);
            ProjectInformation = Add(new ProjectInfo { Name = "Project Information" });
            ProjectInformation.Set(BuiltInParameter.PROJECT_NAME, "Project Name");
        }

        public ApplicationServices.Application Application { get; }
        public string PathName { get; }
        public string Title => System.IO.Path.GetFileNameWithoutExtension(PathName);
        public Settings Settings { get; } = new Settings();
        public BindingMap ParameterBindings { get; }
        public ProjectInfo ProjectInformation { get; }

        internal IEnumerable<Element> AllElements => _elements.Values.ToList();
        /// <summary>Counts additions and removals, so that a collector can tell its document changed.</summary>
        internal int Changes { get; private set; }
        internal ElementId NewId() => new ElementId(_nextId++);

        /// <summary>
        /// Stand-in only: puts an element into the model. Instances get an IfcGUID, types a Type
        /// IfcGUID, a Family and a Type name, and both the shared parameters already bound to their
        /// category.
        /// </summary>
        public T Add<T>(T element) where T : Element
        {
            element.Id = NewId();
            element.Document = this;
            _elements[element.Id.Value] = element;
            Changes++;
            if (element is ElementType type)
            {
                element.Set(BuiltInParameter.IFC_TYPE_GUID, NewIfcGuid());
                element.Set(BuiltInParameter.ALL_MODEL_FAMILY_NAME, type.FamilyName ?? "");
                element.Set(BuiltInParameter.ALL_MODEL_TYPE_NAME, type.Name ?? "");
            }
            else if (element.Category != null)
            {
                element.Set(BuiltInParameter.IFC_GUID, NewIfcGuid());
                element.Set(BuiltInParameter.ELEM_CATEGORY_PARAM_MT, element.Category.Name);
                if (element.Level != null)
                    element.Set(element is Wall ? BuiltInParameter.WALL_BASE_CONSTRAINT : element is SpatialElement ? BuiltInParameter.ROOM_LEVEL_ID : BuiltInParameter.LEVEL_PARAM, element.Level.Id);
            }
            ParameterBindings.ApplyTo(element);
            return element;
        }

        /// <summary>
        /// Gives the 22-character length of an IFC GlobalId but uses only hex digits from part of a
        /// new GUID, not Revit's compressed IFC encoding of a whole GUID.
        /// </summary>
        private static string NewIfcGuid() => Guid.NewGuid().ToString("N").Substring(0, 22);

        internal void Remove(Element element) { _elements.Remove(element.Id.Value); Changes++; }

        public Element GetElement(ElementId id)
        {
            if (id is null) return null;
            return _elements.TryGetValue(id.Value, out var element) ? element : null;
        }

        /// <summary>
        /// Does nothing here; Revit recomputes the model after changes when this is called.
        /// </summary>
        public void Regenerate() { }

        /// <summary>Writes one placeholder PDF, named after options.FileName, for the given views.</summary>
        public bool Export(string folder, IList<ElementId> viewIds, PDFExportOptions options)
        {
            var names = viewIds.Select(id => GetElement(id)?.Name ?? id.ToString());
            string fileName = options.FileName.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) ? options.FileName : options.FileName + ".pdf";
            string text = "Placeholder PDF of " + string.Join(", ", names);
            string body = "%PDF-1.4\n% " + text + "\n%%EOF\n";
            System.IO.File.WriteAllText(System.IO.Path.Combine(folder, fileName), body);
            return true;
        }
    }

    public class PDFExportOptions
    {
        public string FileName { get; set; } = "";
    }

    public class ForgeTypeId
    {
        public ForgeTypeId(string typeId) { TypeId = typeId; }
        public string TypeId { get; }
    }

    public static class GroupTypeId
    {
        public static ForgeTypeId IdentityData { get; } = new ForgeTypeId("identityData");
    }

    public enum TransactionStatus { Uninitialized, Started, RolledBack, Committed }

    /// <summary>Changes apply at once; a transaction only tracks its status.</summary>
    public class Transaction : IDisposable
    {
        private string _name;
        public Transaction(Document document) : this(document, "") { }
        public Transaction(Document document, string name) { _name = name; }
        public TransactionStatus Status { get; private set; }
        public TransactionStatus Start() => Status = TransactionStatus.Started;
        public TransactionStatus Start(string name) { _name = name; return Start(); }
        public TransactionStatus Commit() => Status = TransactionStatus.Committed;
        public TransactionStatus RollBack() => Status = TransactionStatus.RolledBack;
        /// <summary>
        /// Disposing does nothing here, even before Commit; in Revit, disposing a started
        /// transaction that was not committed rolls its changes back.
        /// </summary>
        public void Dispose() { }
    }

    public class TransactionGroup : IDisposable
    {
        public TransactionGroup(Document document, string name) { }
        public TransactionStatus Start() => TransactionStatus.Started;
        /// <summary>
        /// Start and Commit only return fixed statuses and keep no state; the group never gathers
        /// or undoes anything.
        /// </summary>
        public TransactionStatus Commit() => TransactionStatus.Committed;
        public void Dispose() { }
    }

    public class FilteredElementCollector : IEnumerable<Element>
    {
        private readonly Document _doc;
        private readonly List<Func<Element, bool>> _filters = new List<Func<Element, bool>>();

        public FilteredElementCollector(Document document) { _doc = document; }

        public FilteredElementCollector(Document document, ElementId viewId) : this(document)
        {
            // Keeps only elements whose owner view is this view; Revit's view collector gives
            // every element visible in the view.
            _filters.Add(e => e.OwnerViewId == viewId);
        }

        public FilteredElementCollector OfClass(Type type) { _filters.Add(type.IsInstanceOfType); return this; }
        public FilteredElementCollector OfCategory(BuiltInCategory category) { _filters.Add(e => e.Category != null && e.Category.Id.Value == (long)category); return this; }
        public FilteredElementCollector WhereElementIsElementType() { _filters.Add(e => e is ElementType); return this; }
        public FilteredElementCollector WhereElementIsNotElementType() { _filters.Add(e => e is not ElementType); return this; }

        public FilteredElementIdIterator GetElementIdIterator() => new FilteredElementIdIterator(this.Select(e => e.Id).ToList());

        /// <summary>As in Revit, the iteration cannot go on once an element was added or removed.</summary>
        public IEnumerator<Element> GetEnumerator()
        {
            // Iteration runs with any number of filters, including none; Revit throws when a
            // collector with no filter applied is iterated.
            int changes = _doc.Changes;
            foreach (Element element in _doc.AllElements.Where(e => _filters.All(f => f(e))))
            {
                yield return element;
                if (_doc.Changes != changes)
                    throw new InvalidOperationException("The iterator cannot proceed due to changes made to the Element table.");
            }
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class FilteredElementIdIterator
    {
        private readonly List<ElementId> _ids;
        private int _index = -1;
        internal FilteredElementIdIterator(List<ElementId> ids) { _ids = ids; }
        public void Reset() { _index = -1; }
        public bool MoveNext() => ++_index < _ids.Count;
        public ElementId Current => _ids[_index];
    }
}
