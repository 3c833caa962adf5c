/*
 * Plain data holders for room figures. RoomInfo keeps area as text, and AnalyzedRoom adds numeric
 * perimeter, height, area and a room id; RoomData wraps a list of RoomInfo.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB;


namespace BelveTia.Utilities
{
    public class RoomData
    {
        public List<RoomInfo> Rooms { get; set; }
    }

    public class RoomInfo
    {
        public string Number { get; set; }
        public string Name { get; set; }
        public string Level { get; set; }
        public string Area { get; set; }
    }

    public class AnalyzedRoom : RoomInfo
    {
        public double Perimeter { get; set; }
        public double Height { get; set; } 
        public string RoomID { get; set; }
        public double NumArea { get; set; }

    }
}
