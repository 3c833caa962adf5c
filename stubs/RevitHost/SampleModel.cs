// Part of the host example that plays Revit's part: a small house model in the Revit stand-in.
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;

namespace RevitHost
{
    public static class SampleModel
    {
        /// <summary>
        /// One level; two walls of a layered type; a floor of a one-layer type; a room 101 holding
        /// two doors, and a third door outside any room; a plan, a 3D view and a sheet.
        /// </summary>
        public static Document Build(string projectName = "Sample House")
        {
            // Revit's Document has no public constructor and no Add method, and its changes need
            // an open transaction; this stub builds the document directly and adds elements with
            // no transaction.
            var doc = new Document(projectName + ".rvt");
            doc.ProjectInformation.Set(BuiltInParameter.PROJECT_NAME, projectName);
            Category Cat(BuiltInCategory c) => Category.GetCategory(doc, c);
            ElementId Material(string name) => doc.Add(new Material { Name = name, Category = Cat(BuiltInCategory.OST_Materials) }).Id;

            var level = doc.Add(new Level { Name = "Level 1", Category = Cat(BuiltInCategory.OST_Levels) });
            ElementId gypsum = Material("Gypsum Wall Board"), stud = Material("Wood Stud"), concrete = Material("Concrete, Cast-in-Place");

            var wallType = doc.Add(new WallType { FamilyName = "Basic Wall", Name = "Interior - Wood Stud", Category = Cat(BuiltInCategory.OST_Walls) });
            wallType.SetCompoundStructure(CompoundStructure.CreateSimpleCompoundStructure(new[]
            {
                new CompoundStructureLayer(0.052, MaterialFunctionAssignment.Finish1, gypsum),
                new CompoundStructureLayer(0.292, MaterialFunctionAssignment.Structure, stud),
                new CompoundStructureLayer(0.052, MaterialFunctionAssignment.Finish2, gypsum),
            }));
            foreach (double length in new[] { 10.0, 12.5 })
            {
                var wall = doc.Add(new Wall { TypeId = wallType.Id, Level = level, Category = Cat(BuiltInCategory.OST_Walls) });
                // Revit computes wall length, host area and volume and a room's area from
                // geometry, and those parameters are read-only there; this stub takes whatever
                // values are set.
                wall.Set(BuiltInParameter.CURVE_ELEM_LENGTH, length);
                wall.Set(BuiltInParameter.HOST_AREA_COMPUTED, length * 10);
            }

            var floorType = doc.Add(new FloorType { FamilyName = "Floor", Name = "Concrete Slab 6in", Category = Cat(BuiltInCategory.OST_Floors) });
            floorType.SetCompoundStructure(CompoundStructure.CreateSimpleCompoundStructure(new[] { new CompoundStructureLayer(0.5, MaterialFunctionAssignment.Structure, concrete) }));
            var floor = doc.Add(new Floor { TypeId = floorType.Id, Level = level, Category = Cat(BuiltInCategory.OST_Floors) });
            floor.Set(BuiltInParameter.HOST_AREA_COMPUTED, 225.0);
            floor.Set(BuiltInParameter.HOST_VOLUME_COMPUTED, 112.5);

            var room = doc.Add(new Room { Level = level, Category = Cat(BuiltInCategory.OST_Rooms) });
            room.Number = "101";
            room.Name = "Living";
            room.Area = 225.0;
            room.Set(BuiltInParameter.ROOM_PERIMETER, 60.0);
            room.Set(BuiltInParameter.ROOM_HEIGHT, 10.0);

            var doorType = doc.Add(new FamilySymbol { FamilyName = "Single-Flush", Name = "36in x 84in", Category = Cat(BuiltInCategory.OST_Doors) });
            doorType.Set(BuiltInParameter.DOOR_WIDTH, 3.0);
            foreach (var inRoom in new[] { room, room, null })
                doc.Add(new FamilyInstance { TypeId = doorType.Id, Level = level, Room = inRoom, Category = Cat(BuiltInCategory.OST_Doors) });

            var plan = doc.Add(new ViewPlan { Name = "Level 1", GenLevel = level, Category = Cat(BuiltInCategory.OST_Views) });
            doc.Add(new View3D { Name = "{3D}", Category = Cat(BuiltInCategory.OST_Views) });
            var sheet = doc.Add(new ViewSheet { Name = "Floor Plan", SheetNumber = "A101", Category = Cat(BuiltInCategory.OST_Sheets) });
            doc.Add(new Viewport { ViewId = plan.Id, OwnerViewId = sheet.Id });
            return doc;
        }
    }
}
