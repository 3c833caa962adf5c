// Stand-in for Revit's API (the host, not rebuilt): parameters, the shared parameter file read
// from disk, and parameter bindings that give the bound categories' elements the new parameter.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.DB
{
    public class Parameter
    {
        private static readonly Dictionary<BuiltInParameter, string> Names = new Dictionary<BuiltInParameter, string>
        {
            [BuiltInParameter.ALL_MODEL_FAMILY_NAME] = "Family", [BuiltInParameter.ALL_MODEL_TYPE_NAME] = "Type",
            [BuiltInParameter.ELEM_FAMILY_PARAM] = "Family", [BuiltInParameter.ELEM_TYPE_PARAM] = "Type",
            [BuiltInParameter.ELEM_CATEGORY_PARAM_MT] = "Category", [BuiltInParameter.ALL_MODEL_MARK] = "Mark",
            [BuiltInParameter.LEVEL_PARAM] = "Level", [BuiltInParameter.WALL_BASE_CONSTRAINT] = "Base Constraint",
            [BuiltInParameter.IFC_GUID] = "IfcGUID", [BuiltInParameter.IFC_TYPE_GUID] = "Type IfcGUID",
            [BuiltInParameter.HOST_AREA_COMPUTED] = "Area", [BuiltInParameter.HOST_VOLUME_COMPUTED] = "Volume",
            [BuiltInParameter.CURVE_ELEM_LENGTH] = "Length", [BuiltInParameter.DOOR_WIDTH] = "Width",
            [BuiltInParameter.DOOR_HEIGHT] = "Height", [BuiltInParameter.ROOM_AREA] = "Area",
            [BuiltInParameter.ROOM_LEVEL_ID] = "Level", [BuiltInParameter.ROOM_NAME] = "Name",
            [BuiltInParameter.ROOM_NUMBER] = "Number", [BuiltInParameter.ROOM_PERIMETER] = "Perimeter",
            [BuiltInParameter.ROOM_HEIGHT] = "Unbounded Height", [BuiltInParameter.PROJECT_NAME] = "Project Name",
            [BuiltInParameter.STRUCTURAL_MATERIAL_PARAM] = "Structural Material",
        };

        private static readonly HashSet<BuiltInParameter> Lengths = new HashSet<BuiltInParameter>
        {
            BuiltInParameter.CURVE_ELEM_LENGTH, BuiltInParameter.DOOR_WIDTH, BuiltInParameter.DOOR_HEIGHT,
            BuiltInParameter.ROOM_PERIMETER, BuiltInParameter.ROOM_HEIGHT, BuiltInParameter.DOOR_HOST_WALL_WIDTH,
        };

        internal Parameter(Element element, string name, ElementId id, StorageType storage, bool isShared, Guid guid)
        {
            Element = element;
            Definition = new InternalDefinition(name);
            Id = id;
            StorageType = storage;
            IsShared = isShared;
            GUID = guid;
        }

        internal static string DisplayName(BuiltInParameter parameter) => Names.TryGetValue(parameter, out var n) ? n : parameter.ToString();

        internal static StorageType StorageOf(object value) => value switch
        {
            string => StorageType.String,
            int => StorageType.Integer,
            double => StorageType.Double,
            ElementId => StorageType.ElementId,
            _ => StorageType.None,
        };

        internal Element Element { get; }
        internal object Value { get; set; }

        public Definition Definition { get; }
        public ElementId Id { get; }
        public bool IsShared { get; }
        public Guid GUID { get; }
        public bool IsReadOnly { get; set; }
        public StorageType StorageType { get; }
        public bool HasValue => Value != null;

        public string AsString() => Value as string;
        public int AsInteger() => Value is int i ? i : 0;
        public double AsDouble() => Value is double d ? d : 0.0;
        public ElementId AsElementId() => Value as ElementId ?? ElementId.InvalidElementId;

        /// <summary>The value as a schedule shows it: lengths in feet and inches, areas in SF, volumes in CF.</summary>
        public string AsValueString()
        {
            // Fixed formats here: feet and inches rounded to two places, two-decimal SF and CF.
            // Revit formats by the document's unit settings instead.
            switch (StorageType)
            {
                case StorageType.Double:
                    double d = AsDouble();
                    var bip = (BuiltInParameter)Id.Value;
                    if (Lengths.Contains(bip))
                    {
                        int feet = (int)Math.Floor(d);
                        double inches = Math.Round((d - feet) * 12, 2);
                        return $"{feet}' - {inches.ToString(CultureInfo.InvariantCulture)}\"";
                    }
                    if (bip == BuiltInParameter.HOST_AREA_COMPUTED || bip == BuiltInParameter.ROOM_AREA)
                        return d.ToString("0.##", CultureInfo.InvariantCulture) + " SF";
                    if (bip == BuiltInParameter.HOST_VOLUME_COMPUTED)
                        return d.ToString("0.##", CultureInfo.InvariantCulture) + " CF";
                    return d.ToString(CultureInfo.InvariantCulture);
                case StorageType.Integer:
                    return AsInteger().ToString(CultureInfo.InvariantCulture);
                case StorageType.ElementId:
                    return Element.Document?.GetElement(AsElementId())?.Name ?? "";
                default:
                    return AsString() ?? "";
            }
        }

        public bool Set(string value) => SetValue(StorageType.String, value);
        public bool Set(double value) => SetValue(StorageType.Double, value);
        public bool Set(int value) => SetValue(StorageType.Integer, value);
        public bool Set(ElementId value) => SetValue(StorageType.ElementId, value);

        private bool SetValue(StorageType storage, object value)
        {
            if (IsReadOnly) throw new InvalidOperationException($"Parameter '{Definition.Name}' is read-only.");
            if (storage != StorageType) throw new ArgumentException($"Parameter '{Definition.Name}' does not hold a {storage}.");
            Value = value;
            return true;
        }
    }

    public abstract class Definition
    {
        protected Definition(string name) { Name = name; }
        public string Name { get; }
    }

    public class InternalDefinition : Definition
    {
        public InternalDefinition(string name) : base(name) { }
    }

    public class ExternalDefinition : Definition
    {
        internal ExternalDefinition(string name, Guid guid) : base(name) { GUID = guid; }
        public Guid GUID { get; }
    }

    /// <summary>A shared parameter file: tab-separated GROUP and PARAM records, as Revit writes it.</summary>
    public class DefinitionFile
    {
        internal DefinitionFile(string path)
        {
            var groups = new Dictionary<string, DefinitionGroup>();
            foreach (string line in File.ReadAllLines(path))
            {
                string[] cells = line.Split('\t');
                if (cells[0] == "GROUP" && cells.Length >= 3)
                    groups[cells[1]] = Groups.Add(cells[2]);
                else if (cells[0] == "PARAM" && cells.Length >= 6 && groups.TryGetValue(cells[5], out var group))
                    group.Definitions.Add(new ExternalDefinition(cells[2], Guid.Parse(cells[1])));
            }
        }

        public DefinitionGroups Groups { get; } = new DefinitionGroups();
    }

    public class DefinitionGroups : IEnumerable<DefinitionGroup>
    {
        private readonly List<DefinitionGroup> _groups = new List<DefinitionGroup>();

        internal DefinitionGroup Add(string name) { var g = new DefinitionGroup(name); _groups.Add(g); return g; }
        public DefinitionGroup get_Item(string name) => _groups.FirstOrDefault(g => g.Name == name);

        [IndexerName("GroupItem")]
        public DefinitionGroup this[string name] => get_Item(name);

        public IEnumerator<DefinitionGroup> GetEnumerator() => _groups.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class DefinitionGroup
    {
        internal DefinitionGroup(string name) { Name = name; }
        public string Name { get; }
        public Definitions Definitions { get; } = new Definitions();
    }

    public class Definitions : IEnumerable<Definition>
    {
        private readonly List<Definition> _definitions = new List<Definition>();

        internal void Add(Definition definition) => _definitions.Add(definition);
        public Definition get_Item(string name) => _definitions.FirstOrDefault(d => d.Name == name);

        [IndexerName("DefinitionItem")]
        public Definition this[string name] => get_Item(name);

        public IEnumerator<Definition> GetEnumerator() => _definitions.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class CategorySet : IEnumerable<Category>
    {
        private readonly List<Category> _categories = new List<Category>();

        public bool Insert(Category category)
        {
            if (category == null || _categories.Contains(category)) return false;
            _categories.Add(category);
            return true;
        }

        public bool Contains(Category category) => _categories.Any(c => c.Id == category?.Id);
        public IEnumerator<Category> GetEnumerator() => _categories.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract class Binding { }

    public abstract class ElementBinding : Binding
    {
        protected ElementBinding(CategorySet categories) { Categories = categories; }
        public CategorySet Categories { get; }
    }

    public class InstanceBinding : ElementBinding
    {
        public InstanceBinding(CategorySet categories) : base(categories) { }
    }

    public class TypeBinding : ElementBinding
    {
        public TypeBinding(CategorySet categories) : base(categories) { }
    }

    /// <summary>Bindings keyed by definition name; enumerating gives the bound definitions.</summary>
    public class BindingMap : System.Collections.IEnumerable
    {
        private readonly Document _doc;
        private readonly List<(Definition Definition, ElementBinding Binding, ElementId Id)> _entries = new List<(Definition, ElementBinding, ElementId)>();

        internal BindingMap(Document doc) { _doc = doc; }

        /// <summary>Returns false, changing nothing, when the definition is already bound.</summary>
        public bool Insert(Definition definition, Binding binding, ForgeTypeId groupTypeId)
        {
            if (definition == null || _entries.Any(e => e.Definition.Name == definition.Name)) return false;
            // groupTypeId is ignored here. Revit uses it to choose the properties group the
            // parameter shows under.
            _entries.Add((definition, (ElementBinding)binding, _doc.NewId()));
            foreach (var element in _doc.AllElements) ApplyTo(element);
            return true;
        }

        public Binding get_Item(Definition definition) =>
            definition == null ? null : _entries.FirstOrDefault(e => e.Definition.Name == definition.Name).Binding;

        [IndexerName("BindingItem")]
        public Binding this[Definition definition] => get_Item(definition);

        internal void ApplyTo(Element element)
        {
            foreach (var (definition, binding, id) in _entries)
            {
                bool bound = element.Category != null && binding.Categories.Contains(element.Category)
                    && (binding is InstanceBinding ? element is not ElementType : element is ElementType);
                if (!bound || element.LookupParameter(definition.Name) != null) continue;
                var guid = (definition as ExternalDefinition)?.GUID ?? Guid.Empty;
                // Every bound parameter holds a string in this stub. In Revit its storage type
                // follows the definition's data type.
                element.OwnParameters.Add(new Parameter(element, definition.Name, id, StorageType.String, true, guid));
            }
        }

        public DefinitionBindingMapIterator ForwardIterator() =>
            new DefinitionBindingMapIterator(_entries.Select(e => (e.Definition, (Binding)e.Binding)).ToList());

        /// <summary>As in Revit, enumerating the map gives its bindings; ForwardIterator's Key gives the definitions.</summary>
        public System.Collections.IEnumerator GetEnumerator() => ForwardIterator();
    }

    public class DefinitionBindingMapIterator : System.Collections.IEnumerator
    {
        private readonly List<(Definition Key, Binding Value)> _entries;
        private int _index = -1;

        internal DefinitionBindingMapIterator(List<(Definition, Binding)> entries) { _entries = entries; }

        public Definition Key => _entries[_index].Key;
        public object Current => _entries[_index].Value;
        public bool MoveNext() => ++_index < _entries.Count;
        public void Reset() => _index = -1;
    }

}

namespace Autodesk.Revit.ApplicationServices
{
    public class Application
    {
        public string SharedParametersFilename { get; set; } = "";
        public Autodesk.Revit.Creation.Application Create { get; } = new Autodesk.Revit.Creation.Application();

        /// <summary>Null when no file is set or the file is missing.</summary>
        public DefinitionFile OpenSharedParameterFile() =>
            File.Exists(SharedParametersFilename) ? new DefinitionFile(SharedParametersFilename) : null;
    }
}

namespace Autodesk.Revit.Creation
{
    public class Application
    {
        public CategorySet NewCategorySet() => new CategorySet();
        public InstanceBinding NewInstanceBinding(CategorySet categories) => new InstanceBinding(categories);
    }
}
