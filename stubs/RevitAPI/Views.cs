// Stand-in for Revit's API (the host, not rebuilt): views, sheets, rooms, geometry, and schedules
// whose fields are their elements' parameters and whose Export writes tab-separated text.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB.Architecture;

namespace Autodesk.Revit.DB
{
    public class View : Element
    {
        public int Scale { get; set; } = 96;
        public bool CanBePrinted { get; set; } = true;
        public string Title => Name;

        /// <summary>As in Revit, two views of one kind cannot share a name.</summary>
        public override string Name
        {
            get => base.Name;
            set
            {
                if (Document != null && new FilteredElementCollector(Document).OfClass(GetType()).Any(v => v != this && v.Name == value))
                    throw new ArgumentException("The name \"" + value + "\" is already in use.");
                base.Name = value;
            }
        }
    }

    public class View3D : View { }
    public class ViewSection : View { }

    public class ViewPlan : View
    {
        public Level GenLevel { get; set; }
    }

    public class ViewSheet : View
    {
        public string SheetNumber { get; set; }
    }

    public class Viewport : Element
    {
        public ElementId ViewId { get; set; }
    }

    public class ViewSet
    {
        private readonly List<View> _views = new List<View>();
        public bool Insert(View view) { _views.Add(view); return true; }
    }

    public class SpatialElement : Element
    {
        public string Number
        {
            get => get_Parameter(BuiltInParameter.ROOM_NUMBER)?.AsString();
            set => Set(BuiltInParameter.ROOM_NUMBER, value);
        }

        public override string Name
        {
            get => get_Parameter(BuiltInParameter.ROOM_NAME)?.AsString();
            set => Set(BuiltInParameter.ROOM_NAME, value);
        }

        public double Area
        {
            get => get_Parameter(BuiltInParameter.ROOM_AREA)?.AsDouble() ?? 0;
            // Area can be set in this stub. In Revit it has only a getter and is computed from the
            // room's boundaries.
            set => Set(BuiltInParameter.ROOM_AREA, value);
        }
    }

    public class ViewScheduleExportOptions { }

    public class SchedulableField
    {
        internal SchedulableField(ElementId parameterId) { ParameterId = parameterId; }
        public ElementId ParameterId { get; }
    }

    public class ScheduleFieldId
    {
        internal ScheduleFieldId(int index) { IntegerValue = index; }
        public int IntegerValue { get; }
    }

    public class ScheduleField
    {
        internal ScheduleField(ScheduleFieldId id, ElementId parameterId, string heading)
        {
            FieldId = id; ParameterId = parameterId; ColumnHeading = heading;
        }

        public ScheduleFieldId FieldId { get; }
        public ElementId ParameterId { get; }
        public string ColumnHeading { get; set; }
    }

    public class ScheduleFilter
    {
        public ScheduleFilter(ScheduleFieldId fieldId, ScheduleFilterType filterType) { FieldId = fieldId; FilterType = filterType; }
        public ScheduleFieldId FieldId { get; }
        public ScheduleFilterType FilterType { get; }
    }

    public class ScheduleDefinition
    {
        private readonly ViewSchedule _schedule;
        internal readonly List<ScheduleField> Fields = new List<ScheduleField>();
        internal readonly List<ScheduleFilter> Filters = new List<ScheduleFilter>();

        internal ScheduleDefinition(ViewSchedule schedule, ElementId categoryId) { _schedule = schedule; CategoryId = categoryId; }

        public ElementId CategoryId { get; }

        /// <summary>The parameters that the category's elements or their types carry, and the room's number and name for elements that stand in a room.</summary>
        public IList<SchedulableField> GetSchedulableFields()
        {
            var ids = new List<ElementId>();
            foreach (var element in _schedule.Rows())
            {
                var type = element.Document.GetElement(element.GetTypeId());
                foreach (var p in element.Parameters.Concat(type?.Parameters ?? Enumerable.Empty<Parameter>()))
                    if (!ids.Contains(p.Id)) ids.Add(p.Id);
            }
            if (_schedule.Rows().Any(e => e is FamilyInstance))
                ids.AddRange(new[] { new ElementId(BuiltInParameter.ROOM_NUMBER), new ElementId(BuiltInParameter.ROOM_NAME) }.Where(id => !ids.Contains(id)));
            return ids.Select(id => new SchedulableField(id)).ToList();
        }

        public ScheduleField AddField(SchedulableField field)
        {
            var added = new ScheduleField(new ScheduleFieldId(Fields.Count), field.ParameterId, _schedule.Heading(field.ParameterId));
            Fields.Add(added);
            return added;
        }

        public IList<ScheduleFieldId> GetFieldOrder() => Fields.Select(f => f.FieldId).ToList();
        public ScheduleField GetField(ScheduleFieldId id) => Fields.First(f => f.FieldId.IntegerValue == id.IntegerValue);
        public void AddFilter(ScheduleFilter filter) => Filters.Add(filter);
    }

    public class TableData
    {
        private readonly ViewSchedule _schedule;
        internal TableData(ViewSchedule schedule) { _schedule = schedule; }
        public TableSectionData GetSectionData(SectionType section) => new TableSectionData(_schedule, section);
    }

    public class TableSectionData
    {
        internal TableSectionData(ViewSchedule schedule, SectionType section)
        {
            NumberOfColumns = schedule.Definition.Fields.Count;
            NumberOfRows = section == SectionType.Body ? schedule.Rows().Count : section == SectionType.Header ? 1 : 0;
        }

        public int NumberOfRows { get; }
        public int NumberOfColumns { get; }
    }

    public class ViewSchedule : View
    {
        public ScheduleDefinition Definition { get; private set; }

        public static ViewSchedule CreateSchedule(Document document, ElementId categoryId)
        {
            var schedule = new ViewSchedule { Category = Category.GetCategory(document, BuiltInCategory.OST_Schedules), CanBePrinted = false };
            schedule.Definition = new ScheduleDefinition(schedule, categoryId);
            return document.Add(schedule);
        }

        /// <summary>The category's placed elements, in id order, that pass every filter.</summary>
        internal List<Element> Rows() =>
            new FilteredElementCollector(Document).OfCategory((BuiltInCategory)Definition.CategoryId.Value).WhereElementIsNotElementType()
                .Where(e => Definition.Filters.All(f => Value(e, Definition.GetField(f.FieldId).ParameterId) != ""))
                .ToList();

        internal string Heading(ElementId parameterId)
        {
            bool opening = Definition.CategoryId.Value == (long)BuiltInCategory.OST_Doors || Definition.CategoryId.Value == (long)BuiltInCategory.OST_Windows;
            var sample = Rows().Select(e => Find(e, parameterId)).FirstOrDefault(p => p != null);
            if (sample != null) return sample.Definition.Name;
            string name = Parameter.DisplayName((BuiltInParameter)parameterId.Value);
            return (opening ? "From Room: " : "Room: ") + name;
        }

        private static Parameter Find(Element element, ElementId parameterId) =>
            element.Parameters.FirstOrDefault(p => p.Id == parameterId)
            ?? element.Document.GetElement(element.GetTypeId())?.Parameters.FirstOrDefault(p => p.Id == parameterId);

        private static string Value(Element element, ElementId parameterId)
        {
            var p = Find(element, parameterId);
            if (p != null) return p.AsValueString();
            var room = (element as FamilyInstance)?.Room;
            return room?.get_Parameter((BuiltInParameter)parameterId.Value)?.AsValueString() ?? "";
        }

        public TableData GetTableData() => new TableData(this);

        public string GetCellText(SectionType section, int row, int column)
        {
            var field = Definition.Fields[column];
            // Here headings come from the Header section, and body row 0 is the first element. In
            // Revit the Header section holds the title, and the body's first rows are the
            // headings.
            return section == SectionType.Header ? field.ColumnHeading : Value(Rows()[row], field.ParameterId);
        }

        /// <summary>Title, headings, a blank line, then one row per element, tab-separated.</summary>
        public bool Export(string folder, string name, ViewScheduleExportOptions options)
        {
            // options is ignored: fields are always tab-separated and never quoted. Revit follows
            // the options' field delimiter and text qualifier.
            var lines = new List<string> { Name, string.Join("\t", Definition.Fields.Select(f => f.ColumnHeading)), "" };
            lines.AddRange(Rows().Select(e => string.Join("\t", Definition.Fields.Select(f => Value(e, f.ParameterId)))));
            File.WriteAllLines(Path.Combine(folder, name), lines);
            return true;
        }
    }

    public class XYZ
    {
        public static readonly XYZ Zero = new XYZ(0, 0, 0);
        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
    }

    public class BoundingBoxXYZ
    {
        public XYZ Min { get; set; } = XYZ.Zero;
        public XYZ Max { get; set; } = XYZ.Zero;
    }

    public class Location { }

    public class LocationPoint : Location
    {
        public LocationPoint(XYZ point) { Point = point; }
        public XYZ Point { get; }
    }

    public class CompoundStructureLayer
    {
        public CompoundStructureLayer(double width, MaterialFunctionAssignment function, ElementId materialId)
        {
            Width = width; Function = function; MaterialId = materialId;
        }

        public double Width { get; set; }
        public MaterialFunctionAssignment Function { get; set; }
        public ElementId MaterialId { get; set; }
    }

    public class CompoundStructure
    {
        private readonly List<CompoundStructureLayer> _layers;
        private CompoundStructure(IList<CompoundStructureLayer> layers) { _layers = layers.ToList(); }

        public static CompoundStructure CreateSimpleCompoundStructure(IList<CompoundStructureLayer> layers) => new CompoundStructure(layers);
        public IList<CompoundStructureLayer> GetLayers() => _layers.ToList();
        public double GetWidth() => _layers.Sum(l => l.Width);
    }

    public class Options
    {
        public bool ComputeReferences { get; set; }
        public bool IncludeNonVisibleObjects { get; set; }
        public ViewDetailLevel DetailLevel { get; set; }
    }

    public abstract class GeometryObject { }

    public class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
    {
        private readonly List<GeometryObject> _objects;
        public GeometryElement(IEnumerable<GeometryObject> objects) { _objects = objects.ToList(); }
        public IEnumerator<GeometryObject> GetEnumerator() => _objects.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class GeometryInstance : GeometryObject
    {
        private readonly GeometryElement _geometry;
        public GeometryInstance(IEnumerable<GeometryObject> objects) { _geometry = new GeometryElement(objects); }
        public GeometryElement GetInstanceGeometry() => _geometry;
    }

    public class Solid : GeometryObject
    {
        public double Volume { get; set; }
        public FaceArray Faces { get; } = new FaceArray();
    }

    public class FaceArray : List<Face>
    {
        public int Size => Count;
    }

    public class Face
    {
        public ElementId MaterialElementId { get; set; } = ElementId.InvalidElementId;
        public EdgeArrayArray EdgeLoops { get; } = new EdgeArrayArray();
    }

    public class EdgeArrayArray : List<EdgeArray> { }
    public class EdgeArray : List<Edge> { }

    public class Edge
    {
        public double ApproximateLength { get; set; }
    }
}

namespace Autodesk.Revit.DB.Architecture
{
    public class Room : SpatialElement { }
}
