/*
 * Property-only classes that carry schedule rows as strings: ElementData holds the fields shared
 * by WindowData and WallData, and InstanceInfo has RoomID and TypeID properties with the same
 * names as those on RoomInfo and TypeInfo.
 */
using System;
using System.Collections.Generic;

namespace BelveTia.Schedules
{
    public class ElementData
    {
        public string Family { get; set; }
        public string Type { get; set; }
        public string MasterFormat { get; set; }
        public string Level { get; set; }
    }
    public class WindowData : ElementData
    {
        public string RoomNumber { get; set; }
        /// <summary>
        /// Height and Width are stored as text, so callers must parse them before doing arithmetic.
        /// </summary>
        public string Height { get; set; }
        public string Width { get; set; }

    }
    public class WallData: ElementData
    {
        public string StructuralMaterial { get; set; }
        /// <summary>
        /// Length, Area and Volume are also text, so any units or formatting are kept as given.
        /// </summary>
        public string Length { get; set; }
        public string Area { get; set; }
        public string Volume { get; set; }
    }
    public class RoomInfo
    {
        public string RoomNumber { get; set; }
        public string Level { get; set; }
        public string RoomID { get; set;}
    }
    public class TypeInfo
    {
        public string Family { get; set; }
        public string Type { get; set; }
        public string TypeID { get; set; }
        public string MasterFormat { get; set; }
        public string LineItem { get; set; }
        /// <summary>
        /// Starts as an empty dictionary, so entries can be added without a null check, although
        /// the public setter can still replace it with null.
        /// </summary>
        public Dictionary<string, string> Others { get; set; } = new Dictionary<string, string>();
    }
    public class InstanceInfo
    {
        public string RoomID { get; set; }
        public string TypeID { get;set; }   
        /// <summary>
        /// Starts empty in the same way as TypeInfo.Others.
        /// </summary>
        public Dictionary<string,string> Others { get; set; }=new Dictionary<string, string>();
    }
}
