// Stand-in for Revit's API (the host, not rebuilt): the enumerations that src names.
// Their numbers are this stand-in's own; categories are negative so that an ElementId made from
// one can be cast back to it, as src does.
namespace Autodesk.Revit.DB
{
    public enum BuiltInCategory
    {
        INVALID = -1,
        OST_Assemblies = -2000001,
        OST_Casework, OST_Columns, OST_CurtainWallPanels, OST_Doors, OST_DuctSystem,
        OST_ElectricalEquipment, OST_ElectricalFixtures, OST_Floors, OST_FoodServiceEquipment,
        OST_Furniture, OST_LightingFixtures, OST_MechanicalEquipment, OST_PipingSystem, OST_Planting,
        OST_PlumbingFixtures, OST_Roofs, OST_Rooms, OST_SpecialityEquipment, OST_Stairs,
        OST_StructuralColumns, OST_StructuralFoundation, OST_StructuralFraming, OST_Walls, OST_Windows,
        OST_Views, OST_Sheets, OST_Schedules, OST_Levels, OST_Materials, OST_ProjectInformation, OST_IOSModelGroups,
    }

    public enum BuiltInParameter
    {
        INVALID = -1,
        ALL_ASSEMBLY = -1000001, ALL_ASSEMBLY_CODE, ALL_MODEL_FAMILY_NAME, ALL_MODEL_INSTANCE_COMMENTS,
        ALL_MODEL_MARK, ALL_MODEL_MODEL, ALL_MODEL_TYPE_NAME, ALL_MODEL_URL, CURVE_ELEM_LENGTH,
        DOOR_FINISH, DOOR_FRAME_MATERIAL, DOOR_HEIGHT, DOOR_HOST_WALL_WIDTH, DOOR_NUMBER,
        DOOR_OPERATION_TYPE, DOOR_THRESHOLD_HEIGHT, DOOR_WIDTH, ELEM_CATEGORY_PARAM_MT, ELEM_FAMILY_PARAM,
        ELEM_TYPE_PARAM, HOST_AREA_COMPUTED, HOST_VOLUME_COMPUTED, IFC_GUID, IFC_TYPE_GUID, KEYNOTE_PARAM,
        LEVEL_PARAM, PROJECT_NAME, ROOM_AREA, ROOM_HEIGHT, ROOM_LEVEL_ID, ROOM_NAME, ROOM_NUMBER,
        ROOM_PERIMETER, STRUCTURAL_MATERIAL_PARAM, WALL_BASE_CONSTRAINT,
    }

    public enum StorageType { None, Integer, Double, String, ElementId }

    public enum MaterialFunctionAssignment { None, Structure, Substrate, Insulation, Finish1, Finish2, Membrane, StructuralDeck }

    public enum ViewDetailLevel { Undefined, Coarse, Medium, Fine }

    public enum SectionType { None, Header, Body, Summary, Footer }

    /// <summary>
    /// Only four of Revit's filter types are present; Revit's enumeration also has comparisons such
    /// as GreaterThan and text tests such as Contains.
    /// </summary>
    public enum ScheduleFilterType { Equal, NotEqual, HasValue, HasNoValue }
}

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Manual, ReadOnly }
    public enum RegenerationOption { Manual }

    [System.AttributeUsage(System.AttributeTargets.Class)]
    public class TransactionAttribute : System.Attribute
    {
        public TransactionAttribute(TransactionMode mode) { Mode = mode; }
        public TransactionMode Mode { get; }
    }

    [System.AttributeUsage(System.AttributeTargets.Class)]
    public class RegenerationAttribute : System.Attribute
    {
        public RegenerationAttribute(RegenerationOption option) { Option = option; }
        public RegenerationOption Option { get; }
    }
}
