/*
 * Room, geometry and text helpers. RoomUtilities reads a room's built-in perimeter and height
 * parameters and returns 0 when a parameter is absent. OldRoomData stores a snapshot of a room's
 * number, name, area, level, furniture and formatted location, which it gets from
 * RevitUtility.GetRoomLocation. RevitUtility formats room locations and sums edge lengths of an
 * element's first solid face. It also parses feet-and-inch strings into decimal feet, strips
 * quotes from names, and maps view scales to imperial labels for PDFExporter's metadata.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace BelveTia.Utilities
{

    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class RoomUtilities
    {
        /// <summary>
        /// Returns the value in Revit internal units, or 0.0 when the room has no perimeter
        /// parameter or it holds no value.
        /// </summary>
        public double GetRoomPerimeter(Room room)
        {
            Parameter parameter = room.get_Parameter(BuiltInParameter.ROOM_PERIMETER);
            return (parameter != null && parameter.HasValue) ? parameter.AsDouble() : 0.0;
        }

        public double GetRoomHeight(Room room)
        {
            Parameter parameter = room.get_Parameter(BuiltInParameter.ROOM_HEIGHT);
            return (parameter != null && parameter.HasValue) ? parameter.AsDouble() : 0.0;
        }
    }


    // Old class as backup
    public class OldRoomData
    {
        /// <summary>
        /// Fills placeholder values; RoomLocation is left null.
        /// </summary>
        public OldRoomData()
        {
            // Default constructor without parameters
            Furniture = null;
            LevelName = "default level";
            RoomNumber = "0";
            RoomName = "default name";
            Area = 0;


        }
        public OldRoomData(string levelName, Room room)
        {
            Furniture = null;
            LevelName = levelName;
            RoomNumber = room.Number;
            RoomName = room.Name;
            RoomLocation = RevitUtility.GetRoomLocation(room);
            Area = room.Area;
        }

        public OldRoomData(string levelName, Room room, List<FamilyInstance> furniture)
        {
            Furniture = furniture;
            LevelName = levelName;
            RoomNumber = room.Number;
            RoomName = room.Name;
            RoomLocation = RevitUtility.GetRoomLocation(room);
            Area = room.Area;
        }

        public string RoomNumber { get; set; }
        public string RoomName { get; set; }
        public string RoomLocation { get; set; }
        public string LevelName { get; set; }
        
        public double Area { get; set; }

        public List<FamilyInstance> Furniture { get; set; }
    }

    public class RevitUtility
    {
        /// <summary>
        /// Formats the room's point as text wrapped in literal double quotes, with two decimals.
        /// For example, (10.5, 3, 0) gives "(10.50, 3.00, 0.00)" with the quotes included. A room
        /// without a LocationPoint is reported at (0.00, 0.00, 0.00).
        /// </summary>
        public static string GetRoomLocation(Room room)
        {
            var location = room.Location;
            var point = location as LocationPoint;
            XYZ roomLocation =  (point == null) ? XYZ.Zero : point.Point;
            string locationStr = $"\"({roomLocation.X:F2}, {roomLocation.Y:F2}, {roomLocation.Z:F2})\"";

            return locationStr;
        }

        /// <summary>
        /// Sums the approximate lengths of every edge in every loop of only the first face of the
        /// first solid that has faces, so inner loops such as holes are included. It returns 0.0
        /// when there is no geometry or no such solid.
        /// </summary>
        public static double GetPerimeterOfElement(Element element)
        {
            double result = 0.0;

            var options = new Options
            {
                ComputeReferences = false,
                IncludeNonVisibleObjects = false,
                DetailLevel = ViewDetailLevel.Fine
            };
            GeometryElement geomElem = element.get_Geometry(options);
            if (geomElem == null)
                return 0.0;

            // Gather edges from the first face of the first solid
            foreach (var geomObj in geomElem)
            {
                // Solids without faces are passed over, and the search moves on to the next
                // geometry object.
                if (geomObj is Solid solid && solid.Faces.Size > 0)
                {
                    foreach (Face face in solid.Faces)
                    {
                        var edgeLoops = face.EdgeLoops;
                        foreach (EdgeArray loop in edgeLoops)
                        {
                            foreach (Edge edge in loop)
                            {
                                result += edge.ApproximateLength;
                            }
                        }
                        break;
                    }
                    // We found a single solid for our quick approach; we can stop if we want the first.
                    break;
                }
            }
            return result;
        }

        /// <summary>
        /// Converts text such as 5' - 6 1/2" to decimal feet. Splitting on the foot mark gives "5"
        /// and " - 6 1/2\"", so feet is 5. The inch part cleans to "6 1/2", which gives 6 + 1/2 =
        /// 6.5 inches. The result is 5 + 6.5/12 ≈ 5.5417. Text with no foot mark is parsed whole as
        /// feet, so "6" gives 6.0. Any part that fails to parse counts as 0.
        /// </summary>
        public static double ParseFeetAndInches(string input)
        {
            if (string.IsNullOrWhiteSpace(input))
                return 0.0;
                
            double feet = 0.0;
            double inches = 0.0;
            
            // Trim whitespace and normalize input
            input = input.Trim();
            
            // Split on feet marker
            string[] parts = input.Split('\'');
            if (parts.Length > 0)
                double.TryParse(parts[0].Trim(), out feet);
                
            // Process inches if present
            if (parts.Length > 1)
            {
                // Clean up inches part (remove quote, the dash of 5' - 6", trim)
                string inchesPart = parts[1].Replace("\"", "").Trim().TrimStart('-').Trim();
                
                // Handle fraction inches (e.g., 11 1/4)
                if (inchesPart.Contains(" "))
                {
                    // The part before the first space is whole inches and the part after it may be
                    // a fraction, so "11 1/4" gives 11.25.
                    string[] inchParts = inchesPart.Split(' ');
                    
                    // First part is whole inches
                    double wholeInches;
                    double.TryParse(inchParts[0], out wholeInches);
                    inches += wholeInches;
                    
                    // Handle fraction part if exists
                    if (inchParts.Length > 1 && inchParts[1].Contains("/"))
                    {
                        string[] fractionParts = inchParts[1].Split('/');
                        if (fractionParts.Length == 2)
                        {
                            double numerator, denominator;
                            if (double.TryParse(fractionParts[0], out numerator) && 
                                double.TryParse(fractionParts[1], out denominator) &&
                                denominator != 0)
                            {
                                // A zero denominator or an unparsable fraction adds nothing rather
                                // than throwing.
                                inches += numerator / denominator;
                            }
                        }
                    }
                }
                else if (inchesPart.Contains("/"))
                {
                    // Handle pure fraction input (just 1/2" with no whole inches)
                    string[] fractionParts = inchesPart.Split('/');
                    if (fractionParts.Length == 2)
                    {
                        double numerator, denominator;
                        if (double.TryParse(fractionParts[0], out numerator) && 
                            double.TryParse(fractionParts[1], out denominator) &&
                            denominator != 0)
                        {
                            inches += numerator / denominator;
                        }
                    }
                }
                else
                {
                    // Handle decimal inches
                    double.TryParse(inchesPart, out inches);
                }
            }
            
            
            // Convert to total feet (decimal feet)
            return feet + (inches / 12.0);


        }

        /// <summary>
        /// Removes every double quote and backslash and trims the ends; a null input returns null.
        /// </summary>
        public static string NormalizeName(string input)
        {
            return input?.Replace("\"", "").Replace("\\", "").Trim();
        }

        /// <summary>
        /// scale is the view's 1:N ratio, so 96 gives 1/8"=1'-0". Any ratio not in the map gets the
        /// same label as 12.
        /// </summary>
        public static string GetImperialScaleLabel(int scale)
        {
            var map = new Dictionary<int, string>
        {
            { 12, "1\"=1'-0\"" },    // Assuming 1:12 corresponds to 1 inch = 1 foot
            { 24, "1/2\"=1'-0\"" },  // 1:24 corresponds to 1/2 inch = 1 foot
            { 48, "1/4\"=1'-0\"" },  // 1:48 corresponds to 1/4 inch = 1 foot
            { 64, "3/16\"=1'-0\"" }, // 1:64 corresponds to 3/16 inch = 1 foot
            { 96, "1/8\"=1'-0\"" },  // 1:96 corresponds to 1/8 inch = 1 foot
            { 192, "1/16\"=1'-0\"" } // 1:192 corresponds to 1/16 inch = 1 foot
        };


            // Return the label or a default if not found
            return map.TryGetValue(scale, out var label) ? label : "1\"=1'-0\"";
        }
    }
}
