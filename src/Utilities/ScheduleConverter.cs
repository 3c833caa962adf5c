/*
 * Turns tab-separated schedule text exports into CSV or JSON, then reshapes that JSON into room
 * data and merged schedule files. txt2json passes the lines to JSONData.InitStructures, which
 * reads the title, header and subheader block and finds group headings. JSONData.ScheduleArray
 * then builds one object per data row, keyed by the headers, with the group label appended when
 * groups exist. GenRoom chains the steps in a fixed order: create the room schedule, export it as
 * text, convert it to JSON, and then match each row to a room in UserData.Current_doc. The file
 * paths and the document all come from the shared UserData state.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BelveTia.Models;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace BelveTia.Utilities
{
    public static class ScheduleConverter
    {
        /// <summary>
        /// Each line is split on tabs and rejoined with commas, with no quoting added, so "a\tb"
        /// becomes "a,b"; line count and order are kept.
        /// </summary>
        public static void txt2csv(string inputFilePath, string outputFilePath)
        {
            // The output file is created or overwritten, and both streams are disposed when the
            // block ends.
            using (StreamReader sr = new StreamReader(inputFilePath))
            using (StreamWriter sw = new StreamWriter(outputFilePath))
            {
                string line;

                // Read each line from the input file
                while ((line = sr.ReadLine()) != null)
                {
                    // Split the line into fields based on tab character
                    string[] fields = line.Split('\t');

                    // Write the fields to the output file as comma-separated values
                    sw.WriteLine(string.Join(",", fields));
                }
            }
        }

        /// <summary>
        /// Expected layout: line 0 holds the table name, line 1 the column headers, then subheader
        /// lines up to the first blank line, then data rows. Any exception is written to the
        /// console and thrown again, and no output file is produced.
        /// </summary>
        public static void txt2json(string inputFilePath, string outputFilePath)
        {
            try
            {
                string[] lines = File.ReadAllLines(inputFilePath);
                JObject rootObject = new();

                // The group labels found here must reach ScheduleArray unchanged, because it pairs
                // them with data rows by position.
                string tableName = ScheduleConverter.JSONData.InitStructures(lines, out List<string> headerRowItems, out List<string[]> subheaders, out List<string> groupParam);

                JArray scheduleArray = ScheduleConverter.JSONData.ScheduleArray(lines, headerRowItems, groupParam, out bool hasGrandTotal, out int grandTotal);

                // The choice depends only on substrings of the input path, not on the file
                // contents. Because RenameKeysInSchedule matches by substring, a door's "From
                // Room: Number" becomes "RoomNumber", while in any other schedule the same column
                // would become "From RoomNumber".
                if(inputFilePath.Contains("Windows") || inputFilePath.Contains("Doors"))
                {
                    RenameKeysInSchedule(scheduleArray, "From Room: Number", "RoomNumber");
                }
                else {
                    RenameKeysInSchedule(scheduleArray, "Room: Number", "RoomNumber");
                }

                // For wall schedules, every key containing "Base Constraint" is renamed to use
                // "Level" in its place.
                if(inputFilePath.Contains("Walls"))
                {
                    RenameKeysInSchedule(scheduleArray, "Base Constraint", "Level");
                }

                // The root holds a single property named after the schedule title, and "total" is
                // added beside it only when a grand-total row was found.
                rootObject[tableName] = scheduleArray;
                if (hasGrandTotal) rootObject["total"] = grandTotal;

                File.WriteAllText(outputFilePath, rootObject.ToString());
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                // A file from an earlier run must not be read as this schedule's.
                throw;
            }

        }


        /// <summary>
        /// Each top-level array in the file is rewritten to keep only objects with a non-blank
        /// LineItem, and array elements that are not objects are dropped. Properties that are not
        /// arrays, such as "total", are left as they are. Every failure is only written to the
        /// console, and the file is written last, so a parse error leaves it unchanged.
        /// </summary>
        public static void RemoveNullType(string outputFilePath)
        {
            try
            {
                // Does the file exist?
                if (!File.Exists(outputFilePath))
                {
                    Console.WriteLine("File not found: " + outputFilePath);
                    return;
                }

                string jsonData = File.ReadAllText(outputFilePath);

                // Is the file empty?
                if (string.IsNullOrWhiteSpace(jsonData))
                {
                    Console.WriteLine("JSON file is empty.");
                    return;
                }

                JObject rootObject = JObject.Parse(jsonData);

                // Copied to a list so the loop walks a fixed snapshot while property values are
                // replaced inside it.
                foreach (var property in rootObject.Properties().ToList())
                {
                    if (property.Value is JArray array)
                    {
                        var filtered = new JArray(
                            array.OfType<JObject>()
                                 .Where(o =>
                                 {
                                     // A missing LineItem gives null and a value of only spaces
                                     // trims to empty, so both rows are removed.
                                     string value = o["LineItem"]?.ToString()?.Trim();
                                     return !string.IsNullOrEmpty(value);
                                 })
                        );

                        rootObject[property.Name] = filtered;
                    }
                }

                File.WriteAllText(outputFilePath,
                    rootObject.ToString(Newtonsoft.Json.Formatting.Indented));

                Console.WriteLine("Removed entries with empty LineItem successfully.");
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error in RemoveNullType: " + ex.Message);
            }
        }

        /// <summary>
        /// Renames by substring and replaces every occurrence in the key. With search "Room:
        /// Number" and replacement "RoomNumber", the key "Room: Number" becomes "RoomNumber". If
        /// the new name already exists on the object, that key's value is overwritten. Each element
        /// must be a JObject, or the cast in the loop throws.
        /// </summary>
        private static void RenameKeysInSchedule(
     JArray scheduleArray,
     string searchKey,
     string replacementKey)
        {
            foreach (JObject scheduleItem in scheduleArray)
            {
                // The matches are collected first, so adding and removing properties below does
                // not change the sequence being walked.
                List<JProperty> keysToRename = scheduleItem
           .Properties()
           .Where(p => p.Name.Contains(searchKey))
           .ToList();

                foreach (JProperty property in keysToRename)
                {
                    string updatedKeyName =
                        property.Name.Replace(searchKey, replacementKey);

                    // The value is stored under the new name before the old property is removed,
                    // so the value is never left without a key.
                    scheduleItem[updatedKeyName] = property.Value;
                    scheduleItem.Remove(property.Name);
                }
            }
        }


        /// <summary>
        /// Reads JSON shaped like RoomData and keeps only the rooms that can be found in the
        /// current document. For each of them it adds perimeter and height from RoomUtilities, both
        /// rounded to 2 decimals. The result is written under a "RoomType" key, and rooms with no
        /// match are silently left out.
        /// </summary>
        public static void ModifyRoomjson(string inputFilePath, string outputFilePath)
        {
            string jsonfile = File.ReadAllText(inputFilePath);


            RoomData data = JsonConvert.DeserializeObject<RoomData>(jsonfile);
            RoomUtilities utilities = new RoomUtilities();

            // Create a list to store modified rooms
            List<AnalyzedRoom> analyzedRooms = new List<AnalyzedRoom>();

            foreach (var room in data.Rooms)
            {
                // Generate Room ID from Room.Number or Room.Name
                string uniqueId = !string.IsNullOrEmpty(room.Number) ? room.Number : room.Name;

                // The lookup compares the key against both number and name. "101" therefore
                // matches the first room whose number or name is "101".
                Room revitRoom = FindRoomByUniqueId(uniqueId);
                if (revitRoom != null)
                {
                    double perimeter = utilities.GetRoomPerimeter(revitRoom);
                    double height = utilities.GetRoomHeight(revitRoom);
                    double area;
                    AnalyzedRoom analyzedRoom = new AnalyzedRoom
                    {
                        Number = room.Number,
                        Name = room.Name,
                        Level = room.Level,
                        NumArea = double.TryParse(room.Area?.Replace(" SF", "").Trim(), out area) ? area : 0.0,
                        Perimeter = Math.Round(perimeter, 2),
                        Height = Math.Round(height, 2),
                        RoomID = Guid.NewGuid().ToString("N").Substring(0, 8) // Unique ID generation
                    };

                    analyzedRooms.Add(analyzedRoom);
                }


            }

            // Serialize modified rooms list
            string modifiedJson = JsonConvert.SerializeObject(new { RoomType = analyzedRooms }, Newtonsoft.Json.Formatting.Indented);

            // Write the analyzed rooms to the output file
            File.WriteAllText(outputFilePath, modifiedJson);
        }


        /// <summary>
        /// Each call collects and walks every room in UserData.Current_doc, so ModifyRoomjson costs
        /// rooms times rows. The first match in collector order is returned, and null when nothing
        /// matches.
        /// </summary>
        private static Room FindRoomByUniqueId(string uniqueId)
        {
            Document doc = UserData.Current_doc;

            FilteredElementCollector collector = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_Rooms)
                .OfClass(typeof(SpatialElement));

            foreach (Room room in collector)
            {
                if (room.Number == uniqueId || room.Name == uniqueId)
                {
                    return room;
                }
            }

            return null;
        }

        /// <summary>
        /// Adds each JSON file whose name without extension is listed in scheduleNames, in directory order.
        /// Listed names that have no file are ignored.
        /// </summary>
        public static void MergeJsonFiles(List<string> scheduleNames, string inputFolder, string outputFile)
        {

            // The output is a JSON array with one element per matching file. Name matching uses
            // List.Contains, so it is exact and case-sensitive.
            List<object> mergedData = new List<object>();

            foreach (var jsonFile in Directory.GetFiles(inputFolder, "*.json"))
            {
                string fileName = Path.GetFileNameWithoutExtension(jsonFile);

                if (scheduleNames.Contains(fileName))
                {
                    string jsonContent = File.ReadAllText(jsonFile);
                    object jsonData = JsonConvert.DeserializeObject<object>(jsonContent);
                    mergedData.Add(jsonData);
                }
            }

            string mergedJson = JsonConvert.SerializeObject(mergedData, Newtonsoft.Json.Formatting.Indented);

            File.WriteAllText(outputFile, mergedJson);
        }

        /// <summary>
        /// Merges every file whose name contains "Automated" into one JSON array, treating
        /// "Automated All Schedule.json" separately. That file supplies family-to-category pairs,
        /// and its entries for families no other schedule has go first in the array as "Automated
        /// Other Schedule". Each file must hold only arrays of flat string-valued objects at the
        /// top level to fit the deserialised type.
        /// </summary>
        public static void MergeJsonFilesWithAll(string inputFolder, string outputFile)
        {
            var mergedData = new List<object>();
            // Families already listed by a specific schedule; entries from the All schedule with
            // these families are left out so they are not listed twice.
            var existingFamilies = new HashSet<string>();

            // Path to "Automated All Schedule.json"
            string automatedAllSchedulePath = System.IO.Path.Combine(inputFolder, "Automated All Schedule.json");

            // Family-to-category pairs from the All schedule, used in the second pass to fill in
            // missing categories.
            var familyToCategory = new Dictionary<string, string>();

            // Collect families from all "Automated" JSON schedules (excluding Automated All Schedule.json)
            foreach (var jsonFile in Directory.GetFiles(inputFolder, "*Automated*.json"))
            {
                // Skip the "Automated All Schedule.json"
                if (Path.GetFileName(jsonFile) == "Automated All Schedule.json") continue;

                string jsonContent = File.ReadAllText(jsonFile);
                var jsonData = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, List<Dictionary<string, string>>>>(jsonContent);

                // Collect Family values from "Automated" JSON schedules
                foreach (var item in jsonData.Values)
                {
                    foreach (var entry in item)
                    {
                        if (entry.TryGetValue("Family", out var family))
                        {
                            existingFamilies.Add(family);
                        }
                    }
                }
            }

            // Handle the "Automated All Schedule.json" (filter out existing families)
            if (System.IO.File.Exists(automatedAllSchedulePath))
            {
                string jsonContent = File.ReadAllText(automatedAllSchedulePath);
                var jsonData = JsonConvert.DeserializeObject<Dictionary<string, List<Dictionary<string, string>>>>(jsonContent);

                // The All file's top-level key, which is its schedule title, must be exactly
                // "Automated All Schedule", or the whole file is skipped.
                if (jsonData.ContainsKey("Automated All Schedule"))
                {
                    // Collect mapping Family → Category from Automated All
                    foreach (var item in jsonData.Values)
                    {
                        foreach (var entry in item)
                        {
                            if (entry.TryGetValue("Family", out var family))
                            {
                                // Only the first category seen for a family is kept; later entries
                                // for the same family are ignored.
                                if (!familyToCategory.ContainsKey(family) &&
                                    entry.TryGetValue("Category", out var category))
                                {
                                    familyToCategory.Add(family, category);
                                }
                            }
                        }
                    }

                    var filteredSchedule = jsonData["Automated All Schedule"]
                        .Where(item =>
                        {
                            // The "Tag" test is case-sensitive, so "Door Tag" is excluded and
                            // "door tag" is kept.
                            if (item.TryGetValue("Family", out var family))
                            {
                                // Skip if already exists or if the family contains the substring "Tag"
                                return !existingFamilies.Contains(family) && !family.Contains("Tag");
                            }
                            return true; // keep entries without Family property
                        })
                        .ToList();

                    // If there are any unique entries in the "Automated All Schedule.json", add them
                    if (filteredSchedule.Any())
                    {
                        var uniqueSchedule = new Dictionary<string, List<Dictionary<string, string>>>
                {
                    { "Automated Other Schedule", filteredSchedule }
                };
                        mergedData.Add(uniqueSchedule);
                    }
                }
            }

            // A second pass is needed because categories can only be filled in after the All
            // schedule has built familyToCategory.
            foreach (var jsonFile in Directory.GetFiles(inputFolder, "*Automated*.json"))
            {
                if (Path.GetFileName(jsonFile) == "Automated All Schedule.json") continue;

                string jsonContent = File.ReadAllText(jsonFile);
                var jsonData = JsonConvert.DeserializeObject<Dictionary<string, List<Dictionary<string, string>>>>(jsonContent);

                foreach (var item in jsonData.Values)
                {
                    foreach (var entry in item)
                    {
                        // Only entries with a family and no category are changed; existing
                        // categories are kept, and unknown families stay without one.
                        if (entry.TryGetValue("Family", out var family) && !entry.ContainsKey("Category"))
                        {
                            if (familyToCategory.TryGetValue(family, out var category))
                            {
                                entry["Category"] = category;
                            }
                        }
                    }
                }

                mergedData.Add(jsonData);
            }

            // Merge with "Automated All Schedule.json" entries (only new, non-duplicate entries)
            string mergedJson = JsonConvert.SerializeObject(mergedData, Newtonsoft.Json.Formatting.Indented);

            File.WriteAllText(outputFile, mergedJson);
        }


        public static class JSONData
        {
            public static string InitStructures(string[] lines, out List<string> headerRowItems, out List<string[]> subheaders, out List<string> groupParam)
            {
                var firstLineArray = GetLine(lines[0]).ToArray();
                string tableName = firstLineArray.First().Trim();

                // Ensure headerRowItems is explicitly a List<string>
                List<string> headerRowItemsList = GetLine(lines[1]).ToList();
                headerRowItems = headerRowItemsList.ReformatHeaders();

                // Ensure subheaders is explicitly a List<string[]>
                int emptyLine;
                subheaders = GetSubheaders(lines, out emptyLine);

                if (ContainsGroup(lines, out groupParam))
                {
                    headerRowItems.Add("Group");
                }

                return tableName;
            }

            /// <summary>
            /// Rows begin after the first blank line, the one that ends the header block. A
            /// grand-total row counts only when it is the last line and the text after its first
            /// ':' contains a number, otherwise it throws. Any other row with only its first cell
            /// filled is a group heading and is skipped.
            /// </summary>
            public static JArray ScheduleArray(string[] lines, List<string> headerRowItems, List<string> groupParam, out bool hasGrandTotal, out int grandTotal)
            {
                bool group = false;
                if (groupParam.Count > 0) { group = true; }

                int emptyLine = 0;
                // A line counts as blank when nothing is left after removing spaces, tabs and
                // quotes. If there is no blank line, emptyLine stays 0, and parsing starts at the
                // title line.
                for (int i = 0; i < lines.Count(); i++)
                {
                    if (string.IsNullOrWhiteSpace(lines[i].Replace(" ", "").Replace("\t", "").Replace("\"", "")))
                    {
                        emptyLine = i + 1;
                        break;
                    }
                }

                JArray scheduleArray = new JArray();
                int total = 0;
                bool foundGrandTotal = false;
                int count = 0;
                for (int i = emptyLine; i < lines.Length; i++)
                {
                    // Quotes are trimmed from both ends of every cell before it is tested or
                    // stored.
                    var splitByTab = lines[i].Split('\t').Select(item => item.Trim('"')).ToList();
                    if (i == lines.Length - 1 && splitByTab[0].IndexOf("Grand total", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        // "Grand total: 42" gives 42 here. A line with no ':' throws an index
                        // exception.
                        total = ExtractNumberFromString(lines[i].Split(':')[1]);
                        foundGrandTotal = true;
                        break;
                    }
                    if (CheckArray(splitByTab))
                    {
                        continue;
                    }
                    // count runs over the data rows, which ContainsGroup labelled in the same order,
                    // so each row gets the label of its own group.
                    if (group) splitByTab.Add(groupParam[count]);
                    count++;
                    JObject rowObject = new JObject();
                    // Every header index must exist in the row. Where two headers share a name, a
                    // later column overwrites the earlier value on the same key.
                    for (int j = 0; j < headerRowItems.Count; j++)
                    {
                        string propertyName = headerRowItems[j].Trim('"');
                        rowObject[propertyName] = splitByTab[j];
                    }
                    scheduleArray.Add(rowObject);
                }
                hasGrandTotal = foundGrandTotal;
                grandTotal = total;
                return scheduleArray;
            }

            // Test if the schedule contains grouped rows
            public static bool ContainsGroup(string[] lines, out List<string> groupParam)
            {
                bool isGroup = false;
                groupParam = new List<string>();
                string tempParam = null;

                for (int i = 3; i < lines.Length - 1; i++)
                {
                    List<string> splitByTab = lines[i].Split('\t').Select(item => item.Trim('"')).ToList();
                    if (CheckArray(splitByTab))
                    {
                        isGroup = true;
                        tempParam = splitByTab[0];
                    }
                    else if (isGroup)
                    {
                        groupParam.Add(tempParam);
                    }
                }
                return isGroup;
            }


            /// <summary>
            /// Only the first run of digits is used: "Grand total: 12" gives 12. A run too long for
            /// int makes int.Parse throw an OverflowException.
            /// </summary>
            public static int ExtractNumberFromString(string input)
            {
                Regex regex = new Regex(@"\d+"); // Regular expression to match one or more digits
                Match match = regex.Match(input);
                if (match.Success)
                {
                    return int.Parse(match.Value);
                }
                else
                {
                    throw new InvalidOperationException("No numeric value found in the input string.");
                }
            }

            // Check if only the first element of the array is filled
            private static bool CheckArray(List<string> array)
            {
                // ["Level 1","",""] returns true, while ["","x"] and ["a","b"] return false. A
                // single non-blank cell also counts as a heading.
                if (array == null || array.Count == 0)
                    return false;

                bool firstElementNotEmpty = !string.IsNullOrWhiteSpace(array[0]);

                if (!firstElementNotEmpty)
                {
                    return false;
                }

                for (int i = 1; i < array.Count; i++)
                {
                    if (!string.IsNullOrWhiteSpace(array[i]))
                        return false;
                }
                return true;
            }

            // Trims the quotes and returns a list of strings
            public static IEnumerable<string> GetLine(string line)
            {
                // Evaluated lazily; quotes are trimmed only from each end of a cell, not from
                // inside it.
                return line.Split('\t').Select(item => item.Trim('"'));
            }

            /// <summary>
            /// emptyLine starts at 2 and grows by one per subheader line. It ends at the index of
            /// the blank line, or at lines.Length when there is none.
            /// </summary>
            public static List<string[]> GetSubheaders(string[] lines, out int emptyLine)
            {
                List<string[]> subheaders = new List<string[]>();
                emptyLine = 2;
                for (int i = 2; i < lines.Count(); i++)
                {
                    if (string.IsNullOrWhiteSpace(lines[i].Replace(" ", "").Replace("\t", "").Replace("\"", "")))
                    {
                        break;
                    }
                    else
                    {
                        subheaders.Add(GetLine(lines[i]).ToList().ReformatHeaders().ToArray());
                        emptyLine++;
                    }
                }
                return subheaders;
            }
        }

        /// <summary>
        /// The text path must match where ExportSelectedSchedule writes: SchedulePath.Txt plus the
        /// schedule name plus ".txt". If the export fails, it only shows a dialog, and the missing
        /// file then makes txt2json throw.
        /// </summary>
        public static void GenRoom(string modifiedjsonFile)
        {
            ViewSchedule roomSchedule = ScheduleCollector.CreateSchedule(UserData.Current_doc, BuiltInCategory.OST_Rooms);
            ScheduleExporter.ExportSelectedSchedule(UserData.Current_doc, roomSchedule);
            string roomTxtPath = Path.Combine(UserData.SchedulePath.Txt, roomSchedule.Name + ".txt");
            string roomJsonPath = Path.Combine(UserData.SchedulePath.Json, roomSchedule.Name + ".json");
            txt2json(roomTxtPath, roomJsonPath);
            ModifyRoomjson(roomJsonPath, modifiedjsonFile);

        }
    }

    public static class ListExtensions
    {
        /// <summary>
        /// Edits the list in place and returns that same list. A blank first cell becomes "empty",
        /// and any later blank copies the already-filled cell before it, so ["", "Area", "", ""]
        /// becomes ["empty","Area","Area","Area"].
        /// </summary>
        public static List<string> ReformatHeaders(this List<string> headerRowItems)
        {
            for (int i = 0; i < headerRowItems.Count; i++)
            {
                if (string.IsNullOrWhiteSpace(headerRowItems[i]))
                {
                    if (i == 0)
                    {
                        headerRowItems[i] = "empty";
                    }
                    else
                    {
                        headerRowItems[i] = headerRowItems[i - 1];
                    }
                }
            }
            return headerRowItems;
        }
    }
}
