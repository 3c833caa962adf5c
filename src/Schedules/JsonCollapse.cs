/*
 * Rewrites schedule JSON files in place. Each public method reads a JSON array of top-level
 * objects from a path, edits it through Newtonsoft.Json's LINQ-to-JSON tokens and writes the
 * result back to the same path. Ordinary categories are collapsed per RoomID and TypeID into one
 * record with a Count and a Unit. Quantities come from each instance's "Others" data, or, for
 * volume, height and plan size, from the open Revit document, where the element is found by its
 * IfcGUID parameter. Walls, Roofs and Floors take the assembly path instead: assembly layers get
 * LineItems from per-category mapping files, ItemType is renamed AssemblyType, and instances are
 * expanded per layer before being collapsed. The methods keep no shared state beyond the UserData
 * paths and document, so they depend on one another only through the file shape each leaves
 * behind.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Autodesk.Revit.DB;
using Autodesk.Revit.Attributes;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BelveTia.Utilities;

namespace BelveTia.Schedules
{
    /// <summary>
    /// Holds only static members. The one static field is cutCategoryNames. Every call re-reads its
    /// input file and any mapping file it needs, so calls pass nothing to each other except through
    /// the JSON on disk.
    /// </summary>
    public class JsonCollapse
    {
        /// <summary>
        /// Drops room definitions that no instance refers to and merges every room named "Overall"
        /// into a single entry, repointing instances to it. A missing file makes this a silent
        /// no-op, while malformed JSON throws from JArray.Parse. The result is written back and
        /// also copied to OutputCollapseRoom.json in the main schedule folder.
        /// </summary>
        public static void CollapseRooms(string jsonPath)
        {
            if (!System.IO.File.Exists(jsonPath)) return;

            string jsonText = System.IO.File.ReadAllText(jsonPath);
            JArray jsonData = JArray.Parse(jsonText);

            // Step 1: Build a set of all valid RoomIDs used in Instances
            HashSet<string> usedRoomIds = new HashSet<string>();

            // Every top-level element must be a JObject, or the foreach cast throws. Its
            // properties are category sections keyed by category name, and each section's
            // "Instances" array holds the placed elements.
            foreach (JObject category in jsonData)
            {
                foreach (JProperty catProp in category.Properties())
                {
                    // RoomType values are arrays rather than objects, so they are skipped here and
                    // never add RoomIDs of their own.
                    if (!(catProp.Value is JObject catSection)) continue;

                    if (catSection["Instances"] is not JArray instances) continue;

                    foreach (JObject inst in instances)
                    {
                        // IDs are trimmed before being stored, so " R12 " and "R12" count as the
                        // same room when the room list is pruned below.
                        string roomId = inst["RoomID"]?.ToString()?.Trim();
                        if (!string.IsNullOrEmpty(roomId))
                        {
                            usedRoomIds.Add(roomId);
                        }
                    }
                }
            }

            // Step 2: Prune each RoomType category to only include used RoomIDs
            foreach (JObject category in jsonData)
            {
                // Only top-level objects that carry a RoomType array are pruned. Each one is
                // checked against the single set gathered from all categories in the file.
                if (!(category["RoomType"] is JArray roomTypeList)) continue;

                // The matches are collected with ToList before any Remove, so the array is not
                // changed while the query is still reading it. A room with no RoomID trims to
                // null, which the set never holds, so that room is always removed. Example:
                // instances use R1 and R3, and RoomType lists R1, R2 and R3, so R2 is removed.
                var unusedRooms = roomTypeList.Where(rt => !usedRoomIds.Contains(rt["RoomID"]?.ToString()?.Trim())).ToList();
                foreach (var rt in unusedRooms)
                {
                    roomTypeList.Remove(rt);
                }

                // Step 2.5: Collapse "Overall" entries and update Instances
                var overallEntries = roomTypeList.Where(rt => rt["Name"]?.ToString() == "Overall").ToList();
                // Only entries that survived the prune and whose Name is exactly "Overall" (same
                // case, untrimmed) take part in the merge.
                if (overallEntries.Any())
                {
                    // The first surviving Overall entry in array order decides which RoomID is
                    // kept.
                    string keepRoomId = overallEntries.First()["RoomID"]?.ToString();

                    // Replace all "Overall" entries with a single one using the first RoomID
                    JObject collapsedOverall = new JObject
                    {
                        ["Perimeter"] = 0,
                        ["Height"] = 0,
                        ["RoomID"] = keepRoomId,
                        ["Number"] = "",
                        ["Name"] = "Overall",
                        ["Level"] = "",
                        ["Area"] = 0
                    };
                    // The old Overall entries are removed and the merged one is appended, so the
                    // Overall room moves to the end of the list. It has zeroed Perimeter, Height
                    // and Area and an empty Number and Level.
                    foreach (var rt in overallEntries) roomTypeList.Remove(rt);
                    roomTypeList.Add(collapsedOverall);

                    // Update all Instances to point to overallRoomId
                    foreach (JObject outerObject in jsonData)
                    {
                        // The remap walks every category in every top-level object, not just the
                        // one that held the RoomType list.
                        foreach (JProperty catProp in outerObject.Properties())
                        {
                            if (!(catProp.Value is JObject catObject)) continue;
                            if (!(catObject["Instances"] is JArray instanceList)) continue;

                            foreach (JObject instance in instanceList)
                            {
                                // This compares the raw RoomID without trimming, against the
                                // RoomIDs of the removed Overall tokens, which still hold their
                                // values after removal. Example: Overall entries R5 and R9 leave
                                // one Overall with R5, instances in R9 become R5, and instances
                                // already in R5 stay as they are.
                                string currentRoomId = instance["RoomID"]?.ToString();
                                bool isOverallMapped = overallEntries.Any(r => r["RoomID"]?.ToString() == currentRoomId);
                                if (isOverallMapped)
                                {
                                    instance["RoomID"] = keepRoomId;
                                }
                            }
                        }
                    }
                }
            }

            // Overwrite file
            System.IO.File.WriteAllText(jsonPath, jsonData.ToString(Newtonsoft.Json.Formatting.Indented));

            // A second copy goes to the main schedule folder under a fixed name, so each run
            // overwrites the copy from the previous run.
            string mainPath = Path.Combine(UserData.SchedulePath.Main, "OutputCollapseRoom.json");
            System.IO.File.WriteAllText(mainPath, jsonData.ToString(Newtonsoft.Json.Formatting.Indented));
        }

        /// <summary>
        /// Merges the instances of each non-assembly section per RoomID and TypeID into one record
        /// with Count and Unit, and drops Others. The first instance of each group is reused as the
        /// merged record, so its other fields survive, while the other instances in the group are
        /// discarded.
        /// </summary>
        public static void CollapseInstances(string jsonPath)
        {
            if (!System.IO.File.Exists(jsonPath)) return;

            string jsonText = System.IO.File.ReadAllText(jsonPath);
            JArray jsonData = JArray.Parse(jsonText);

            // The skip tests look at top-level keys. An object that holds RoomType, Floors, Roofs
            // or Walls is skipped as a whole, together with any other category it holds.
            foreach (JObject outerObject in jsonData)
            {
                // Skip 'RoomType' category
                if (outerObject.ContainsKey("RoomType")) continue;
                
                // Skip 'Floors' and 'Roofs' categories entirely
                if (outerObject.ContainsKey("Floors") || outerObject.ContainsKey("Roofs")) continue;

                // Skip 'Walls' category
                if (outerObject.ContainsKey("Walls")) continue;

                foreach (JProperty category in outerObject.Properties())
                {
                    JObject categoryObject = category.Value as JObject;
                    // Sections without an Instances key, or with an Instances value that is not an
                    // object array, are left unchanged.
                    if (categoryObject == null || !categoryObject.ContainsKey("Instances")) continue;

                    JArray instances = categoryObject["Instances"] as JArray;
                    // An empty Instances array is left as it is rather than replaced.
                    if (instances == null || instances.Count == 0) continue;

                    // Both key values may be null. Instances missing RoomID and TypeID still form
                    // one group together and are merged rather than dropped.
                    var updatedInstances = instances
                        .GroupBy(inst => new
                        {
                            RoomID = inst["RoomID"]?.ToString(),
                            TypeID = inst["TypeID"]?.ToString()
                        })
                        .Select(g =>
                        {
                            // This is the group's first original token. It is changed in place and
                            // returned as the merged record.
                            JObject first = (JObject)g.First();
                            string typeId = first["TypeID"]?.ToString();
                            string unit = null;

                            // First check if Unit exists in the instance data
                            foreach (JToken inst in g)
                            {
                                // A Unit key that is present stops the search, even if it holds an
                                // empty string or JSON null. Such a value then reads as empty and
                                // falls through to the LineItem mapping below.
                                if (inst["Unit"] != null)
                                {
                                    unit = inst["Unit"].ToString();
                                    break;
                                }
                            }

                            // If no Unit found in instance, check LineItem mapping
                            string lineItemId = null;
                            // The LineItem lookup runs only when no unit was found and the group
                            // has a TypeID. It searches the same section's ItemType array, and the
                            // first entry with an equal TypeID wins.
                            if (string.IsNullOrEmpty(unit) && !string.IsNullOrEmpty(typeId))
                            {
                                // Find the TypeID in ItemType and get its LineItem
                                if (categoryObject.ContainsKey("ItemType"))
                                {
                                    JArray itemTypes = categoryObject["ItemType"] as JArray;
                                    if (itemTypes != null)
                                    {
                                        foreach (JObject itemType in itemTypes)
                                        {
                                            if (itemType["TypeID"]?.ToString() == typeId)
                                            {
                                                lineItemId = itemType["LineItem"]?.ToString();
                                                break;
                                            }
                                        }
                                    }
                                }
                            }

                            // Handle SQFT units differently
                            if (UserData.SQFTUnits.Contains(category.Name))
                            {
                                // For categories listed in UserData.SQFTUnits, Count is the summed
                                // area. Only Area strings containing "SF" count, and the number is
                                // the text before the first space: "123.45 SF" gives 123.45. Areas
                                // without "SF" add nothing, so such a group gets a Count of 0.
                                double totalArea = 0;
                                
                                foreach (JToken inst in g)
                                {
                                    string areaStr = inst["Others"]?["Area"]?.ToString();
                                    if (!string.IsNullOrEmpty(areaStr) && areaStr.Contains("SF"))
                                    {
                                        // Extract numeric value from "123.45 SF"
                                        string numericPart = areaStr.Split(' ')[0];
                                        if (double.TryParse(numericPart, out double area))
                                        {
                                            totalArea += area;
                                        }
                                    }
                                }
                                
                                // The SQFT total is stored as summed, with no rounding, unlike the
                                // non-SQFT branch below.
                                first["Count"] = totalArea;
                            }
                            else
                            {
                                // Normal counting logic for non-SQFT units
                                double totalDimensions = 0;
                                // Length and SF-free Area values go into one shared total. The
                                // plain instance count is used only when neither kind yields a
                                // value.
                                bool hasDimensions = false;

                                foreach (JToken inst in g)
                                {
                                    // Sum up Length values
                                    string lengthStr = inst["Others"]?["Length"]?.ToString();
                                    if (!string.IsNullOrEmpty(lengthStr))
                                    {
                                        // ParseLength returns 0 when it cannot read the text.
                                        // Lengths of 0 or less are ignored and do not set
                                        // hasDimensions.
                                        double lengthValue = ParseLength(lengthStr);
                                        if (lengthValue > 0)
                                        {
                                            totalDimensions += lengthValue;
                                            hasDimensions = true;
                                        }
                                    }

                                    // Sum up non-SQFT Area values (these are linear measurements)
                                    string areaStr = inst["Others"]?["Area"]?.ToString();
                                    // An Area without "SF" is parsed whole. Any value that parses
                                    // counts, even zero or negative, and sets hasDimensions,
                                    // unlike Length, which must be above 0.
                                    if (!string.IsNullOrEmpty(areaStr) && !areaStr.Contains("SF"))
                                    {
                                        if (double.TryParse(areaStr, out double areaValue))
                                        {
                                            totalDimensions += areaValue;
                                            hasDimensions = true;
                                        }
                                    }
                                }

                                // If we have dimensional data, use total dimensions, otherwise use count
                                if (hasDimensions)
                                {
                                    // Example: lengths "10'" and "5' 6\"" give 10 + 5.5 = 15.5, so
                                    // Count is 15.5. A group of three instances with no Length or
                                    // Area gives Count 3.
                                    first["Count"] = Math.Round(totalDimensions, 2);
                                }
                                else
                                {
                                    first["Count"] = g.Count();
                                }
                            }
                            
                            // Add Unit if found from either source
                            if (!string.IsNullOrEmpty(unit))
                            {
                                // Unit order of precedence: the instance's own Unit, then the unit
                                // mapped from the type's LineItem, then "LF". A group counted by
                                // instance number still gets "LF" when neither source gives a
                                // unit.
                                first["Unit"] = unit;
                            }
                            else if (!string.IsNullOrEmpty(lineItemId))
                            {
                                // Get unit from LineItem mapping
                                string unitFromMapping = GetUnitFromLineItemMapping(lineItemId);
                                // GetUnitFromLineItemMapping re-reads the mapping file on every
                                // call, so this runs once per group that reaches it. A null or
                                // empty result falls back to "LF".
                                if (!string.IsNullOrEmpty(unitFromMapping))
                                {
                                    first["Unit"] = unitFromMapping;
                                }
                                else
                                {
                                    first["Unit"] = "LF";
                                }
                            }
                            else
                            {
                                first["Unit"] = "LF";
                            }

                            // Others is removed only after the quantities are read. If the file is
                            // collapsed again, no Length or Area is left, so non-SQFT groups fall
                            // back to counting and SQFT groups sum to 0.
                            first.Remove("Others");

                            return first;
                        })
                        .ToList();

                    // The section's Instances array is replaced with one record per group, in the
                    // order the groups first appear.
                    categoryObject["Instances"] = new JArray(updatedInstances);
                }
            }

            // Overwrite the file
            System.IO.File.WriteAllText(jsonPath, jsonData.ToString(Newtonsoft.Json.Formatting.Indented));
        }

        /// <summary>
        /// Replaces each non-assembly section's Instances with one summary object per RoomID and
        /// TypeID. The unit comes from the type's LineItem through the mapping file, and Count is
        /// computed by the ApplyUnit helper for that unit.
        /// </summary>
        public static void CollapseLineItem(string jsonPath)
        {
            if (!System.IO.File.Exists(jsonPath)) return;

            string jsonText = System.IO.File.ReadAllText(jsonPath);
            JArray jsonData = JArray.Parse(jsonText);

            // Load LineItem → Unit mapping
            string lineItemMappingPath = Path.Combine(UserData.SchedulePath.Json, "Norvaza_LineItem_Unit_Mapping.json");
            // If the mapping file is missing, the dictionary is empty and every LineItem maps to
            // "EACH". Keys match exactly with the default string comparer, so case matters.
            Dictionary<string, string> lineItemToUnit = File.Exists(lineItemMappingPath)
                ? Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(lineItemMappingPath))
                : new Dictionary<string, string>();

            // The same top-level skips as CollapseInstances apply: objects holding RoomType,
            // Floors, Roofs or Walls are skipped with everything in them.
            foreach (JObject outerObject in jsonData)
            {
                if (outerObject.ContainsKey("RoomType")) continue; // Skip rooms

                // Skip 'Floors' and 'Roofs' categories entirely
                if (outerObject.ContainsKey("Floors") || outerObject.ContainsKey("Roofs")) continue;

                if (outerObject.ContainsKey("Walls")) continue; // Skip walls

                foreach (JProperty prop in outerObject.Properties())
                {
                    if (!(prop.Value is JObject catSection)) continue;
                    // Sections lacking either ItemType or Instances are left unchanged.
                    if (!catSection.ContainsKey("ItemType") || !catSection.ContainsKey("Instances")) continue;

                    JArray itemTypes = catSection["ItemType"] as JArray;
                    JArray instances = catSection["Instances"] as JArray;
                    if (itemTypes == null || instances == null) continue;

                    // Build map of TypeID → Unit
                    Dictionary<string, string> typeIdToUnit = new Dictionary<string, string>();
                    // Each ItemType entry must be a JObject. A type without TypeID or LineItem
                    // gets no entry, so its instances are dropped below. If TypeIDs repeat, the
                    // later entry's unit overwrites the earlier one.
                    foreach (JObject type in itemTypes)
                    {
                        string typeId = type["TypeID"]?.ToString();
                        string lineItem = type["LineItem"]?.ToString();

                        if (string.IsNullOrEmpty(typeId) || string.IsNullOrEmpty(lineItem)) continue;

                        string unit = lineItemToUnit.ContainsKey(lineItem)
                            ? lineItemToUnit[lineItem]
                            : "EACH";

                        typeIdToUnit[typeId] = unit;

                    }

                    // Group instances by RoomID + TypeID
                    var grouped = instances
                        .OfType<JObject>()
                        .GroupBy(inst => new
                        {
                            RoomID = inst["RoomID"]?.ToString(),
                            TypeID = inst["TypeID"]?.ToString()
                        });

                    // Rebuild the instances array
                    JArray updatedInstances = new JArray();

                    // Groups are built from JObject instances only. Anything else in the array is
                    // dropped by OfType and does not reach the rebuilt list.
                    foreach (var entry in grouped)
                    {
                        string roomId = entry.Key.RoomID;
                        string typeId = entry.Key.TypeID;

                        // Groups missing either RoomID or TypeID are dropped rather than carried
                        // through.
                        if (string.IsNullOrEmpty(roomId) || string.IsNullOrEmpty(typeId))
                            continue;

                        // Instances whose type has no unit entry are dropped, which includes types
                        // whose ItemType entry lacked a LineItem.
                        if (!typeIdToUnit.ContainsKey(typeId))
                            continue; // Skip instances of unknown type IDs

                        string unit = typeIdToUnit[typeId];

                        JObject appliedUnitObj;
                        
                        // Dispatch uses five exact strings. A mapped unit outside them, such as
                        // "sqft" in lower case, reaches the final continue and its group is
                        // dropped.
                        if (unit == "EACH")
                            appliedUnitObj = ApplyUnitEACH(roomId, typeId, entry, unit);
                        else if (unit == "SQFT")
                            appliedUnitObj = ApplyUnitSQFT(roomId, typeId, entry, unit);
                        else if (unit == "CY")
                            appliedUnitObj = ApplyUnitCY(roomId, typeId, entry, unit);
                        else if (unit == "LBS")
                            appliedUnitObj = ApplyUnitLBS(roomId, typeId, entry, unit);
                        else if (unit == "LF")
                            appliedUnitObj = ApplyUnitLF(roomId, typeId, entry, unit);
                        else continue;

                        // Each helper builds a fresh object with only RoomID, TypeID, Unit and
                        // Count.
                        updatedInstances.Add(appliedUnitObj);
                    }

                    // The rebuilt array holds only these summary objects, so original fields such
                    // as Others are gone from the file.
                    catSection["Instances"] = updatedInstances;
                }
            }

            System.IO.File.WriteAllText(jsonPath, jsonData.ToString(Newtonsoft.Json.Formatting.Indented));
        }

        /// <summary>
        /// Count is the number of instances in the group, whatever their Others data. The unit
        /// string is stored as passed in.
        /// </summary>
        private static JObject ApplyUnitEACH(string roomId, string typeId, IEnumerable<JObject> group, string unit)
        {
            int count = group.Count();

            JObject result = new JObject
            {
                ["RoomID"] = roomId,
                ["TypeID"] = typeId,
                ["Unit"] = unit,
                ["Count"] = count
            };

            return result;
        }

        /// <summary>
        /// Sums only Area strings containing "SF", taking the text before the first space. Example:
        /// "120.25 SF" and "79.75 SF" give 200. Values without "SF", or that fail to parse, add
        /// nothing, and the total is rounded to two places.
        /// </summary>
        private static JObject ApplyUnitSQFT(string roomId, string typeId, IEnumerable<JObject> group, string unit)
        {
            double totalArea = 0;

            foreach (JObject inst in group)
            {
                string areaStr = inst["Others"]?["Area"]?.ToString();
                if (!string.IsNullOrEmpty(areaStr) && areaStr.Contains("SF"))
                {
                    string numericPart = areaStr.Split(' ')[0];
                    if (double.TryParse(numericPart, out double area))
                    {
                        totalArea += area;
                    }
                }
            }

            JObject result = new JObject
            {
                ["RoomID"] = roomId,
                ["TypeID"] = typeId,
                ["Unit"] = unit,
                ["Count"] = Math.Round(totalArea, 2)
            };

            return result;
        }        
        
        /// <summary>
        /// Adds up a linear figure per instance using one of three cases: Length present, Area
        /// present, or neither. Instances without an IfcGUID or without an Others object add
        /// nothing, though they still belong to the group. Each model lookup below scans the whole
        /// document once per instance.
        /// </summary>
        public static JObject ApplyUnitLF(string roomId, string typeId, IEnumerable<JObject> group, string unit)
        {
            double totalLF = 0;

            foreach (JObject inst in group)
            {
                string ifcGuid = inst["Others"]?["IfcGUID"]?.ToString();
                if (string.IsNullOrEmpty(ifcGuid)) continue;

                // ✅ If inst["Others"] is not a JObject, skip this instance
                if (!(inst["Others"] is JObject others))
                    continue;

                double lengthValue = 0;

                if (others.ContainsKey("Length"))
                {
                    // RevitUtility.ParseFeetAndInches reads the Length text. A positive result is
                    // scaled by the element's model height. Example: length 13.3 and height 10
                    // give (13.3 / 1.33 + 1) × 10 = 110. A length of 0 or less, or an element not
                    // found, leaves the value at 0.
                    double lengthTotal = RevitUtility.ParseFeetAndInches(others["Length"]?.ToString());
                    if(lengthTotal > 0){
                        double height = GetElementHeightByIfcGuid(ifcGuid);
                        lengthValue = (lengthTotal / 1.33 + 1) * height;
                    }
                    System.Diagnostics.Debug.WriteLine($"IfcGUID: {ifcGuid}; Case 1: Length exists; Length={lengthValue}");
                }
                else if (others.ContainsKey("Area"))
                {
                    // Extract numeric value from Area, handling potential " SF" suffix
                    string areaStr = others["Area"]?.ToString() ?? "";
                    // Every character other than a digit, dot or minus is stripped: "100 SF"
                    // becomes "100". That then gives 100 / 1.33 + √100 ≈ 75.19 + 10 = 85.19. An
                    // area that fails to parse or is 0 or less leaves the value at 0.
                    string numericArea = System.Text.RegularExpressions.Regex.Replace(areaStr, @"[^\d\.\-]", "");
                    
                    if (double.TryParse(numericArea, out double area) && area > 0)
                    {
                        lengthValue = area / 1.33 + Math.Sqrt(area);
                    }
                    System.Diagnostics.Debug.WriteLine($"IfcGUID: {ifcGuid}; Case 2: Length missing, Area exists; Length={lengthValue}");
                }
                else
                {
                    // With neither Length nor Area, the longer plan side of the element's bounding
                    // box is used, measured in the model's feet. A 12 × 3 footprint gives 12.
                    double longestXYDim = GetLongestXYDimensionByIfcGuid(ifcGuid);
                    lengthValue = longestXYDim;
                    System.Diagnostics.Debug.WriteLine($"IfcGUID: {ifcGuid}; Case 3: Neither Length nor Area exists; Length={lengthValue}");
                }
                // Totals are rounded only once, after all instances are summed.
                totalLF += lengthValue;
            }
            JObject result = new JObject
            {
                ["RoomID"] = roomId,
                ["TypeID"] = typeId,
                ["Unit"] = unit,
                ["Count"] = Math.Round(totalLF, 2)
            };

            return result;
        }

        /// <summary>
        /// Converts summed model volume to weight using a density chosen by the project's
        /// construction type. DataSaver.GetConstructionType is given "Type V (Wood-Framed)" as its
        /// default and is called once per group.
        /// </summary>
        private static JObject ApplyUnitLBS(string roomId, string typeId, IEnumerable<JObject> group, string unit)
        {
            double totalMass = 0;
                    
            // Get construction type from user data
            string constructionType = DataSaver.GetConstructionType(UserData.Current_project_name, "Type V (Wood-Framed)");
            
            // Direct lookup of density by construction type
            double density = GetDensityByConstructionType(constructionType);

            foreach (JObject inst in group)
            {
                string ifcGuid = inst["Others"]?["IfcGUID"]?.ToString();
                if (string.IsNullOrEmpty(ifcGuid)) continue;

                // Volume (in CY)
                double volumeCY = GetElementVolumeByIfcGuid(ifcGuid);
                
                // Convert to pounds: CY * density (lbs/ft³) * 27 (cubic feet per cubic yard)
                double massLBS = volumeCY * density * 27;
                totalMass += massLBS;
            }

            JObject result = new JObject
            {
                ["RoomID"] = roomId,
                ["TypeID"] = typeId,
                ["Unit"] = unit,
                ["Count"] = Math.Round(totalMass, 2)
            };

            return result;
        }

        /// <summary>
        /// Sums the model volume of each instance found by IfcGUID. Instances without an IfcGUID,
        /// or whose element isn't found, add 0, and the total is rounded to two places.
        /// </summary>
        private static JObject ApplyUnitCY(string roomId, string typeId, IEnumerable<JObject> group, string unit)
        {
            double totalVolume = 0;

            foreach (JObject inst in group)
            {
                string ifcGuid = inst["Others"]?["IfcGUID"]?.ToString();
                if (string.IsNullOrEmpty(ifcGuid)) continue;

                double volumeCY = GetElementVolumeByIfcGuid(ifcGuid);
                totalVolume += volumeCY;
            }

            JObject result = new JObject
            {
                ["RoomID"] = roomId,
                ["TypeID"] = typeId,
                ["Unit"] = unit,
                ["Count"] = Math.Round(totalVolume, 2)
            };

            return result;
        }

        // Get element volume (in CY) using IfcGUID
        public static double GetElementVolumeByIfcGuid(string ifcGuid)
        {
            // Returns 0 when no document is open in UserData.Current_doc.
            Document doc = UserData.Current_doc;
            if (doc == null) return 0;

            // Each call scans every non-type element in the document and stops at the first whose
            // IfcGUID parameter string matches exactly. Elements without that parameter are passed
            // over.
            FilteredElementCollector collector = new FilteredElementCollector(doc)
                .WhereElementIsNotElementType();

            Element element = collector.FirstOrDefault(e =>
            {
                Parameter ifcGuidParam = e.LookupParameter("IfcGUID");
                return ifcGuidParam != null && ifcGuidParam.AsString() == ifcGuid;
            });

            if (element == null) return 0;

            double volumeCF = 0;

            // Method 1: Try volume parameter first
            Parameter volumeParam = element.get_Parameter(BuiltInParameter.HOST_VOLUME_COMPUTED);
            // The computed host volume parameter, in Revit's internal cubic feet, is used first.
            // Only when it is absent or has no value is geometry used.
            if (volumeParam != null && volumeParam.HasValue)
            {
                volumeCF = volumeParam.AsDouble();
            }
            else
            {
                // Method 2: Calculate from geometry
                Options geomOptions = new Options();
                // Geometry is read with default Options. Only Solid objects sitting directly in
                // the geometry element are added, and solids with zero volume are skipped.
                GeometryElement geomElement = element.get_Geometry(geomOptions);

                // An element without geometry gives null and counts as no volume.
                foreach (GeometryObject geomObj in geomElement ?? Enumerable.Empty<GeometryObject>())
                {
                    if (geomObj is Solid solid && solid.Volume > 0)
                    {
                        volumeCF += solid.Volume;
                    }
                }
            }

            // Convert from cubic feet to cubic yards
            double volumeCY = volumeCF / 27.0;
            // Example: 54 ft³ gives 54 / 27 = 2 CY.
            return volumeCY;
        }

        // Method to get density based on construction type
        private static double GetDensityByConstructionType(string constructionType)
        {
            // Construction type names must match exactly. Any unknown name gets 20, the same value
            // as Type V.
            switch (constructionType)
            {
                case "Type I (Fire-Resistive)":
                    return 150; // Concrete density
                case "Type II (Non-Combustible)":
                    return 490; // Steel density  
                case "Type III (Ordinary)":
                    return 120; // Masonry density
                case "Type IV (Heavy Timber)":
                    return 50;  // Heavy timber density
                case "Type V (Wood-Framed)":
                default:
                    return 20;  // Wood density
            }
        }
        
        // Method to get element height using IfcGUID
        public static double GetElementHeightByIfcGuid(string ifcGuid)
        {
            // The element is found the same way as in GetElementVolumeByIfcGuid, with a full scan
            // per call and the first exact IfcGUID match.
            Document doc = UserData.Current_doc;
            if (doc == null) return 0;

            FilteredElementCollector collector = new FilteredElementCollector(doc)
                .WhereElementIsNotElementType();

            Element element = collector.FirstOrDefault(e =>
            {
                Parameter ifcGuidParam = e.LookupParameter("IfcGUID");
                return ifcGuidParam != null && ifcGuidParam.AsString() == ifcGuid;
            });

            if (element == null) return 0;

            // Try to get height parameter first
            Parameter heightParam = element.LookupParameter("Height");
            // The instance parameter named "Height" is read in internal feet. If it is absent or
            // has no value, the vertical span of the model bounding box is used instead: Z from 0
            // to 9.5 gives 9.5.
            if (heightParam != null && heightParam.HasValue)
            {
                return heightParam.AsDouble();
            }

            // Fallback: calculate from bounding box
            BoundingBoxXYZ bbox = element.get_BoundingBox(null);
            if (bbox != null)
            {
                return bbox.Max.Z - bbox.Min.Z;
            }

            // The result is 0 when the element has neither a Height value nor a bounding box.
            return 0;
        }

        // Method to get longest XY dimension using IfcGUID
        public static double GetLongestXYDimensionByIfcGuid(string ifcGuid)
        {
            Document doc = UserData.Current_doc;
            if (doc == null) return 0;

            FilteredElementCollector collector = new FilteredElementCollector(doc)
                .WhereElementIsNotElementType();

            Element element = collector.FirstOrDefault(e =>
            {
                Parameter ifcGuidParam = e.LookupParameter("IfcGUID");
                return ifcGuidParam != null && ifcGuidParam.AsString() == ifcGuid;
            });

            // An element that isn't found, or has no model bounding box, gives 0.
            if (element == null) return 0;

            // Get bounding box and calculate XY dimensions
            BoundingBoxXYZ bbox = element.get_BoundingBox(null);
            if (bbox == null) return 0;

            double xDimension = Math.Abs(bbox.Max.X - bbox.Min.X);
            double yDimension = Math.Abs(bbox.Max.Y - bbox.Min.Y);

            // Abs keeps each side positive. Example: X from 2 to 14 and Y from 5 to 8 give sides
            // of 12 and 3, so the result is 12.
            return Math.Max(xDimension, yDimension);
        }

       /// <summary>
       /// These are the assembly categories that ReformatAssemblies and CleanUpAssemblies look up
       /// directly as keys on each top-level object. CollapseInstances and CollapseLineItem skip
       /// objects that hold these keys.
       /// </summary>
       private static string[] cutCategoryNames = new string[] { "Walls", "Roofs", "Floors" };

        /// <summary>
        /// For Walls, Roofs and Floors, this attaches assembly LineItems by normalised Family and
        /// Type. It then computes area, height and perimeter for each instance, sums area and
        /// perimeter and averages height per room and type, and renames ItemType to AssemblyType.
        /// </summary>
        public static void ReformatAssemblies(string jsonPath)
        {
            // A missing file makes this a no-op. Malformed JSON throws.
            if (!System.IO.File.Exists(jsonPath)) return;

            string jsonText = System.IO.File.ReadAllText(jsonPath);
            JArray jsonData = JArray.Parse(jsonText);

            foreach (JObject outerObject in jsonData)
            {
                // Each of the three names is looked up as a key on the top-level object, so one
                // object can supply several of these sections.
                foreach (string category in cutCategoryNames)
                {
                    if (!outerObject.ContainsKey(category)) continue;
                    JObject catSection = outerObject[category] as JObject;
                    if (catSection == null) continue;

                    // --- Load LineItem mapping ---
                    string assemblyFile = $"{category}AssemblyLineItems.json";
                    // Each category reads its own mapping file from the Json schedule folder. A
                    // missing file gives an empty map, so every layer's LineItem is set to "".
                    string assemblyPath = Path.Combine(UserData.SchedulePath.Json, assemblyFile);
                    JArray assemblyRoot = File.Exists(assemblyPath)
                        ? JArray.Parse(File.ReadAllText(assemblyPath))
                        : new JArray();

                    var assemblyMap = new Dictionary<(string, string), JArray>();
                    var seenKeys = new HashSet<(string, string)>();

                    foreach (JObject entry in assemblyRoot)
                    {
                        string family = RevitUtility.NormalizeName(entry["FamilyName"]?.ToString());
                        string type = RevitUtility.NormalizeName(entry["TypeName"]?.ToString());
                        var key = (family, type);

                        // Keys are compared after RevitUtility.NormalizeName on both sides. The
                        // first entry for a key wins, and later duplicates are only written to
                        // debug output. An entry without an AssemblyLineItems array maps to an
                        // empty array.
                        if (seenKeys.Add(key))
                            assemblyMap[(family, type)] = entry["AssemblyLineItems"] as JArray ?? new JArray();
                        else
                            System.Diagnostics.Debug.WriteLine($"⚠️ Duplicate entry: {family} / {type}");
                    }

                    // --- Pass 1: ItemType LineItem from LineItems.json using Family/Type ---
                    if (catSection.ContainsKey("ItemType"))
                    {
                        JArray itemTypes = catSection["ItemType"] as JArray;
                        if (itemTypes != null)
                        {
                            foreach (JObject item in itemTypes)
                            {
                                // Family and Type go through the same NormalizeName as the mapping
                                // file, so the two keys compare equal.
                                string family = RevitUtility.NormalizeName(item["Family"]?.ToString());
                                string type = RevitUtility.NormalizeName(item["Type"]?.ToString());
                                var key = (family, type);

                                // Assemblies is within 'Others'
                                JObject othersObj = item["Others"] as JObject;
                                if (othersObj != null && othersObj.ContainsKey("Assemblies"))
                                {
                                    JArray assemblies = othersObj["Assemblies"] as JArray;
                                    JArray matchedAssemblies = assemblyMap.ContainsKey(key) ? assemblyMap[key] : new JArray();

                                    // Matching is by position: layer i takes the LineItem of the
                                    // i-th mapped entry. Example: three layers against two mapped
                                    // entries leave the third layer with "". Layers that are not
                                    // objects are skipped but still use up their index.
                                    for (int i = 0; i < assemblies.Count; i++)
                                    {
                                        if (assemblies[i] is not JObject asm) continue;
                                        asm["LineItem"] = i < matchedAssemblies.Count
                                            ? matchedAssemblies[i]?["LineItem"] ?? ""
                                            : "";
                                    }
                                }
                            }
                        }
                    }

                    // --- Instances: compute A, H and P ---
                    if (catSection.ContainsKey("Instances"))
                    {
                        JArray instances = catSection["Instances"] as JArray;
                        if (instances != null)
                        {
                            foreach (JObject inst in instances)
                            {
                                var otherData = inst["Others"] as JObject;
                                if (otherData == null) continue;

                                double area = 0;
                                // " SF" is stripped before parsing. A missing or unreadable Area
                                // leaves area at 0, because TryParse sets its output to 0 on
                                // failure.
                                string areaStr = otherData["Area"]?.ToString().Replace(" SF", "").Trim();
                                double.TryParse(areaStr, out area);
                                inst["A"] = Math.Round(area, 2);


                                if (category == "Walls")
                                {
                                    double length = RevitUtility.ParseFeetAndInches(otherData["Length"]?.ToString());
                                    // For walls, height is worked out as area ÷ length and
                                    // perimeter as that of the wall face rectangle. Example: 200
                                    // SF and 20 ft give H 10 and P 60. A length of 0 gives H 0 and
                                    // P 2 × 0 = 0.
                                    double height = length > 0 ? area / length : 0;
                                    double perimeter = 2 * (height + length);
                                    inst["H"] = Math.Round(height, 2);
                                    inst["P"] = Math.Round(perimeter, 2);
                                }
                                else
                                {
                                    // Roofs and floors are treated as squares of the given area:
                                    // 100 SF gives P 40. No H is set, so their grouped records
                                    // carry no H.
                                    double perimeter = 4 * Math.Sqrt(area);
                                    inst["P"] = Math.Round(perimeter, 2);
                                }

                                // Others is removed once A, H and P are set. Instances that lacked
                                // Others skipped all of this, and in the grouping below their
                                // missing A and P count as 0.
                                inst.Remove("Others");
                            }

                            // --- Group and reformat Instances
                            var grouped = instances
                                .OfType<JObject>()
                                .GroupBy(inst => new
                                {
                                    RoomID = inst["RoomID"]?.ToString(),
                                    TypeID = inst["TypeID"]?.ToString()
                                });

                            JArray newInstances = new JArray();

                            // A and P are summed per RoomID and TypeID group, and H is averaged
                            // over only the instances that have one.
                            foreach (var group in grouped)
                            {
                                double totalArea = 0, totalPerimeter = 0, totalHeight = 0;
                                bool hasHeight = false;
                                int heightCount = 0;

                                foreach (JObject inst in group)
                                {
                                    totalArea += inst["A"]?.ToObject<double>() ?? 0;
                                    totalPerimeter += inst["P"]?.ToObject<double>() ?? 0;
                                    if (inst["H"] != null)
                                    {
                                        hasHeight = true;
                                        // The heights of grouped walls are averaged below.
                                        // Example: two 10 ft walls give H = 10.
                                        heightCount++;
                                        totalHeight += inst["H"]?.ToObject<double>() ?? 0;
                                    }
                                }

                                JObject newInst = new JObject
                                {
                                    ["RoomID"] = group.Key.RoomID,
                                    ["TypeID"] = group.Key.TypeID,
                                    ["A"] = Math.Round(totalArea, 2),
                                    ["P"] = Math.Round(totalPerimeter, 2)
                                };

                                if (hasHeight)
                                {
                                    // hasHeight guarantees heightCount is at least 1, so the
                                    // division never divides by zero.
                                    newInst["H"] = Math.Round(totalHeight / heightCount, 2);
                                }

                                newInstances.Add(newInst);
                            }

                            catSection["Instances"] = newInstances;
                        }
                    }

                    // --- Rename ItemType to AssemblyType and place it before Instances ---
                    if (catSection.ContainsKey("ItemType"))
                    {
                        // ItemType and Instances are removed and then added again after the other
                        // properties. This puts AssemblyType and Instances last, in that order,
                        // because JObject keeps insertion order when written.
                        JToken itemTypeToken = catSection["ItemType"];
                        JToken originalInstances = catSection.ContainsKey("Instances") ? catSection["Instances"] : null;
                        catSection.Remove("ItemType");

                        if (originalInstances != null)
                            catSection.Remove("Instances");

                        JObject reorderedCatSection = new JObject();
                        foreach (JProperty prop in catSection.Properties())
                        {
                            reorderedCatSection[prop.Name] = prop.Value;
                        }

                        reorderedCatSection["AssemblyType"] = itemTypeToken;
                        if (originalInstances != null)
                            reorderedCatSection["Instances"] = originalInstances;

                        // The section is replaced in the top-level object. The old catSection
                        // reference is not used again in this iteration.
                        outerObject[category] = reorderedCatSection;
                    }
                }
            }

            // All three categories of every top-level object are edited before this single write.
            System.IO.File.WriteAllText(jsonPath, jsonData.ToString(Newtonsoft.Json.Formatting.Indented));
        }

        /// <summary>
        /// For each assembly category: strips and re-identifies assembly layers, attaches
        /// LineItems, renames ItemType to AssemblyType, then expands instances per layer and
        /// collapses them with units. It writes the result twice and re-parses the first copy as a
        /// check.
        /// </summary>
        public static void CleanUpAssemblies(string jsonPath)
        {
            if (!System.IO.File.Exists(jsonPath)) return;

            string jsonText = System.IO.File.ReadAllText(jsonPath);
            JArray jsonData = JArray.Parse(jsonText);

            foreach (JObject outerObject in jsonData)
            {
                foreach (string category in cutCategoryNames)
                {
                    if (!outerObject.ContainsKey(category)) continue;

                    JObject catSection = outerObject[category] as JObject;
                    if (catSection == null) continue;

                    // --- Load LineItem mapping ---
                    string assemblyFile = $"{category}AssemblyLineItems.json";
                    string assemblyPath = Path.Combine(UserData.SchedulePath.Json, assemblyFile);
                    JArray assemblyRoot = File.Exists(assemblyPath)
                        ? JArray.Parse(File.ReadAllText(assemblyPath))
                        : new JArray();

                    var assemblyMap = new Dictionary<(string, string), JArray>();
                    var seenKeys = new HashSet<(string, string)>();

                    foreach (JObject entry in assemblyRoot)
                    {
                        string family = RevitUtility.NormalizeName(entry["FamilyName"]?.ToString());
                        string type = RevitUtility.NormalizeName(entry["TypeName"]?.ToString());
                        var key = (family, type);

                        if (seenKeys.Add(key))
                            assemblyMap[(family, type)] = entry["AssemblyLineItems"] as JArray ?? new JArray();
                        else
                            System.Diagnostics.Debug.WriteLine($"⚠️ Duplicate entry: {family} / {type}");
                    }

                    // --- Pass 1: ItemType LineItem from LineItems.json using Family/Type ---
                    if (catSection.ContainsKey("ItemType"))
                    {
                        JArray itemTypes = catSection["ItemType"] as JArray;
                        if (itemTypes != null)
                        {
                            foreach (JObject item in itemTypes)
                            {
                                // RemoveAndAssignKeys runs before the lookup and gives every layer
                                // a new random TypeID. Running this method again on the same file
                                // therefore changes every layer ID again.
                                RemoveAndAssignKeys(item);

                                string family = RevitUtility.NormalizeName(item["Family"]?.ToString());
                                string type = RevitUtility.NormalizeName(item["Type"]?.ToString());
                                var key = (family, type);

                                if (item["Others"] is JObject othersObj && othersObj.ContainsKey("Assemblies"))
                                {
                                    JArray assemblies = othersObj["Assemblies"] as JArray ?? new JArray();
                                    JArray matchedAssemblies = assemblyMap.ContainsKey(key) ? assemblyMap[key] : new JArray();

                                    for (int i = 0; i < assemblies.Count; i++)
                                    {
                                        if (assemblies[i] is not JObject asm) continue;

                                        // Unmatched layers get JSON null here rather than the ""
                                        // that ReformatAssemblies writes, and only an existing
                                        // LineItem token is copied.
                                        if (i < matchedAssemblies.Count && matchedAssemblies[i]?["LineItem"] != null)
                                            asm["LineItem"] = matchedAssemblies[i]["LineItem"];
                                        else
                                            asm["LineItem"] = JValue.CreateNull();
                                    }
                                }
                            }
                        }
                    }

                    // --- Pass 2: Rename ItemType to AssemblyType, reorder ---
                    if (catSection.ContainsKey("ItemType"))
                    {
                        // Instances defaults to an empty array, so the rebuilt section always has
                        // both AssemblyType and Instances. Calling Remove on a key that is absent
                        // does nothing.
                        JToken itemTypeToken = catSection["ItemType"] ?? new JArray();
                        JToken originalInstances = catSection.ContainsKey("Instances") ? catSection["Instances"] : new JArray();
                        catSection.Remove("ItemType");

                        if (originalInstances != null)
                            catSection.Remove("Instances");

                        JObject reorderedCatSection = new JObject();
                        foreach (JProperty prop in catSection.Properties())
                        {
                            reorderedCatSection[prop.Name] = prop.Value;
                        }

                        // A JSON null in either value is replaced with an empty array, so later
                        // readers can cast both to JArray.
                        reorderedCatSection["AssemblyType"] = (itemTypeToken.Type == JTokenType.Null) ? new JArray() : itemTypeToken;
                        reorderedCatSection["Instances"] = (originalInstances.Type == JTokenType.Null) ? new JArray() : originalInstances;


                        outerObject[category] = reorderedCatSection;
                        // catSection is rebound to the new object. Without this, the collapse step
                        // below would write into the detached old section, and its result would
                        // never reach the file.
                        catSection = outerObject[category] as JObject;
                    }

                    // --- Collapse Instances ---
                    if (catSection.ContainsKey("Instances"))
                    {
                        JArray instances = catSection["Instances"] as JArray ?? new JArray();
                        // An Instances value that is empty or not an array ends up as an empty
                        // array.
                        if (instances.Count > 0)
                        {
                            // The AssemblyType array renamed just above supplies the layers that
                            // each instance is expanded into.
                            catSection["Instances"] = CollapseInstancesWithUnit(
                                instances,
                                catSection["AssemblyType"] as JArray ?? new JArray()
                            );
                        }
                        else
                        {
                            catSection["Instances"] = new JArray();
                        }
                    }

                }
            }

            string output = jsonData.ToString(Newtonsoft.Json.Formatting.Indented);
            // The main write goes to the input path.
            System.IO.File.WriteAllText(jsonPath, output);

            // Also write to main output directory
            string mainPath = Path.Combine(UserData.SchedulePath.Main, "OutputCleanedAssemblies.json");
            // A copy goes to OutputCleanedAssemblies.json in the main schedule folder and is
            // overwritten on each run.
            System.IO.File.WriteAllText(mainPath, jsonData.ToString(Newtonsoft.Json.Formatting.Indented));
            
            // Validate the output JSON
            try
            {
                // The file just written is parsed again. A failure is only written to debug output
                // and the file stays as written.
                JArray.Parse(System.IO.File.ReadAllText(jsonPath));
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine("❌ CleanUpAssemblies produced invalid JSON: " + ex.Message);
            }
        }
        
        /// <summary>
        /// Works only on Walls sections. It removes assembly types whose own LineItem or TypeID is
        /// empty or missing, then removes instances whose TypeID is empty or matches no remaining
        /// type.
        /// </summary>
        public static void ValidateLineitems(string outputPath)
        {
            if (!System.IO.File.Exists(outputPath)) return;

            string json = System.IO.File.ReadAllText(outputPath);
            JArray parsed = JArray.Parse(json);

            foreach (var outerObject in parsed.Children<JObject>())
            {
                if (!(outerObject["Walls"] is JObject wallsSection)) continue;

                JArray assemblyTypes = wallsSection["AssemblyType"] as JArray;
                JArray instances = wallsSection["Instances"] as JArray;

                if (assemblyTypes == null || instances == null) continue;

                // STEP 1: Remove AssemblyTypes with invalid LineItem or TypeID
                var invalidAssemblies = assemblyTypes.Where(a =>
                    string.IsNullOrEmpty((string)a["LineItem"]) ||
                    string.IsNullOrEmpty((string)a["TypeID"])
                ).ToList();

                // Bad entries are collected first and then detached through each token's Remove,
                // so the array is not changed while it is being read.
                foreach (var a in invalidAssemblies) a.Remove();

                // STEP 2: Build valid TypeID set from cleaned AssemblyType
                var validTypeIds = assemblyTypes
                    .Select(a => (string)a["TypeID"])
                    .Where(id => !string.IsNullOrEmpty(id))
                    .ToHashSet();

                // STEP 3: Remove Instances with invalid or unmatched TypeIDs
                var invalidInstances = instances.Where(i =>
                    string.IsNullOrEmpty((string)i["TypeID"]) ||
                    !validTypeIds.Contains((string)i["TypeID"])
                ).ToList();

                // Example: types T1 with LineItem "L1" and T2 with none leave only T1. Instances
                // of T1 stay, while instances of T2 or with no TypeID are removed.
                foreach (var inst in invalidInstances) inst.Remove();
            }

            // STEP 4: Save back
            System.IO.File.WriteAllText(outputPath, parsed.ToString());
        }

        /// <summary>
        /// Removes types and assembly layers whose LineItem is in badLineItemIds, along with every
        /// instance whose TypeID was banned that way. The result is written back to the same file.
        /// </summary>
        public static void RemoveOutrageousLineItems(List<string> badLineItemIds, string jsonPath)
        {
            if (!System.IO.File.Exists(jsonPath)) return;

            string jsonText = System.IO.File.ReadAllText(jsonPath);
            JArray jsonData = JArray.Parse(jsonText);

            foreach (JObject outerObject in jsonData)
            {
                // ToList takes a snapshot of the category properties before any section is edited.
                foreach (JProperty catProp in outerObject.Properties().ToList())
                {
                    if (!(catProp.Value is JObject catSection)) continue;

                    // AssemblyType is used when a section has both keys. Sections with neither key
                    // are left unchanged, instances included.
                    string itemKey = catSection.ContainsKey("AssemblyType") ? "AssemblyType" :
                                    catSection.ContainsKey("ItemType") ? "ItemType" : null;

                    if (itemKey != null)
                    {
                        JArray itemList = catSection[itemKey] as JArray ?? new JArray();
                        JArray cleanedItemList = new JArray();

                        // Track which TypeIDs should be removed
                        HashSet<string> bannedTypeIds = new HashSet<string>();

                        foreach (JObject item in itemList)
                        {
                            string itemLineItem = item["LineItem"]?.ToString();

                            // 1. Check if the AssemblyType item itself should be removed
                            if (itemLineItem != null && badLineItemIds.Contains(itemLineItem))
                            {
                                // The whole type is dropped and its TypeID banned. Its nested
                                // Assemblies are not checked, since the item never reaches that
                                // step.
                                string typeId = item["TypeID"]?.ToString();
                                if (!string.IsNullOrEmpty(typeId)) bannedTypeIds.Add(typeId);
                                continue;
                            }

                            // 2. Also check if the nested Assemblies array has a banned LineItem
                            if (item["Others"] is JObject others && others.ContainsKey("Assemblies"))
                            {
                                // Layers with a banned LineItem are dropped and their own TypeIDs
                                // banned, but the parent type is kept. Example: bad list ["L9"]
                                // and a type with layers L1 and L9 keep the type with only the L1
                                // layer.
                                JArray assemblies = others["Assemblies"] as JArray ?? new JArray();
                                JArray cleanedAssemblies = new JArray();

                                foreach (JObject asm in assemblies)
                                {
                                    string asmLineItem = asm["LineItem"]?.ToString();
                                    // A layer whose LineItem is JSON null reads as an empty string
                                    // here, so it is removed only if the bad list contains "".
                                    if (asmLineItem != null && badLineItemIds.Contains(asmLineItem))
                                    {
                                        string typeId = asm["TypeID"]?.ToString();
                                        if (!string.IsNullOrEmpty(typeId)) bannedTypeIds.Add(typeId);
                                        continue;
                                    }
                                    cleanedAssemblies.Add(asm);
                                }

                                others["Assemblies"] = cleanedAssemblies;
                            }

                            cleanedItemList.Add(item);
                        }

                        catSection[itemKey] = cleanedItemList;

                        // 3. Remove instances tied to any banned TypeIDs
                        if (catSection.ContainsKey("Instances"))
                        {
                            JArray instances = catSection["Instances"] as JArray ?? new JArray();
                            JArray cleanedInstances = new JArray();

                            foreach (JObject inst in instances)
                            {
                                string typeId = inst["TypeID"]?.ToString();
                                // Instances without a TypeID are always kept.
                                if (!string.IsNullOrEmpty(typeId) && bannedTypeIds.Contains(typeId))
                                    continue;

                                cleanedInstances.Add(inst);
                            }

                            catSection["Instances"] = cleanedInstances;
                        }
                    }
                }
            }

            System.IO.File.WriteAllText(jsonPath, jsonData.ToString(Newtonsoft.Json.Formatting.Indented));
        }

        /// <summary>
        /// Rebuilds Instances so that each original is followed by one new record per assembly
        /// layer of its type, carrying the original Count and a unit. Sections missing either
        /// array, or holding a non-array, are left unchanged.
        /// </summary>
        private static void ExpandInstancesWithAssemblyTypes(JObject catSection)
        {
            if (!catSection.ContainsKey("AssemblyType") || !catSection.ContainsKey("Instances"))
                return;

            JArray assemblyTypes = catSection["AssemblyType"] as JArray;
            JArray originalInstances = catSection["Instances"] as JArray;
            if (assemblyTypes == null || originalInstances == null)
                return;

            // === Load LineItem → Unit mapping from file ===
            string lineItemMappingPath = Path.Combine(UserData.SchedulePath.Json, "Norvaza_LineItem_Unit_Mapping.json");
            // A missing mapping file leaves every unit at "EACH".
            Dictionary<string, string> lineItemToUnit = File.Exists(lineItemMappingPath)
                ? Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(lineItemMappingPath))
                : new Dictionary<string, string>();

            // === Build map: AssemblyType TypeID → LineItem + Unit
            Dictionary<string, JArray> assemblyMap = new();
            Dictionary<string, string> typeIdToUnitMap = new();

            foreach (JObject item in assemblyTypes)
            {
                string typeId = item["TypeID"]?.ToString();
                if (string.IsNullOrEmpty(typeId)) continue;

                JArray assemblies = item["Others"]?["Assemblies"] as JArray;
                if (assemblies != null)
                {
                    assemblyMap[typeId] = assemblies;

                    // A type's unit comes from its first layer's LineItem through the mapping.
                    // Types without an Assemblies array get "EACH" and no entry in assemblyMap.
                    string itemLineItem = assemblies.FirstOrDefault()?["LineItem"]?.ToString();

                    string unit = !string.IsNullOrEmpty(itemLineItem) && lineItemToUnit.ContainsKey(itemLineItem)
                        ? lineItemToUnit[itemLineItem]
                        : "EACH";

                    typeIdToUnitMap[typeId] = unit;
                }
                else
                {
                    typeIdToUnitMap[typeId] = "EACH";
                }
            }

            // === Regenerate Instances ===
            JArray newInstances = new JArray();

            foreach (JObject oldInst in originalInstances)
            {
                // The original is deep-cloned and kept ahead of its expansion records.
                newInstances.Add(oldInst.DeepClone()); // Keep original

                string roomId = oldInst["RoomID"]?.ToString();
                string typeId = oldInst["TypeID"]?.ToString();
                // Instances missing RoomID or TypeID are kept as clones but not expanded.
                if (string.IsNullOrEmpty(roomId) || string.IsNullOrEmpty(typeId)) continue;

                double count = 0;
                // A Count that is missing or fails to parse becomes 0.
                double.TryParse(oldInst["Count"]?.ToString(), out count);

                if (assemblyMap.TryGetValue(typeId, out var assemblyLineItems))
                {
                    foreach (JObject lineItem in assemblyLineItems)
                    {
                        string lineItemTypeId = lineItem["TypeID"]?.ToString();
                        // The unit lookup uses the layer's TypeID, but the map is keyed by parent
                        // TypeIDs. A layer whose TypeID matches no parent type therefore gets
                        // "EACH".
                        if (string.IsNullOrEmpty(lineItemTypeId)) continue;

                        // Use the computed unit for this TypeID
                        string unit = typeIdToUnitMap.ContainsKey(lineItemTypeId) 
                            ? typeIdToUnitMap[lineItemTypeId] 
                            : "EACH";

                        JObject newInstance = new JObject
                        {
                            ["RoomID"] = roomId,
                            ["TypeID"] = lineItemTypeId,
                            ["Unit"] = unit,
                            ["Count"] = count
                        };

                        newInstances.Add(newInstance);
                        System.Diagnostics.Debug.WriteLine($"Assembly:\n {newInstance}");

                        
                    }
                }
                else
                {
                    // A type with no Assemblies array, or not listed in AssemblyType, adds a
                    // placeholder after the original, with an empty TypeID, unit "EACH" and Count
                    // 0.
                    JObject newInstance = new JObject
                    {
                        ["RoomID"] = roomId,
                        ["TypeID"] = "",
                        ["Unit"] = "EACH",
                        ["Count"] = 0
                    };
                    newInstances.Add(newInstance);

                }
            }

            catSection["Instances"] = newInstances;
        }


        /// <summary>
        /// Expands each instance into itself plus one copy per assembly layer of its type, then
        /// groups by RoomID and TypeID and computes each group's Count with the helper chosen by
        /// unit. If either argument is null, the instances are returned as they are.
        /// </summary>
        private static JArray CollapseInstancesWithUnit(JArray instances, JArray assemblyTypes)
        {
            if (instances == null || assemblyTypes == null)
                return instances;

            // Load mapping: LineItem → Unit
            string lineItemMappingPath = Path.Combine(UserData.SchedulePath.Json, "Norvaza_LineItem_Unit_Mapping.json");
            // The mapping file is read once per call. If it is missing, every unit defaults to
            // "EACH".
            Dictionary<string, string> lineItemToUnit = File.Exists(lineItemMappingPath)
                ? Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(lineItemMappingPath))
                : new Dictionary<string, string>();

            // Step 1: Build TypeID → Assemblies and Unit Map
            var assemblyMap = new Dictionary<string, JArray>();
            var typeIdToUnitMap = new Dictionary<string, string>();

            foreach (JObject item in assemblyTypes)
            {
                string typeId = item["TypeID"]?.ToString();
                if (string.IsNullOrEmpty(typeId)) continue;

                JArray assemblies = item["Others"]?["Assemblies"] as JArray;
                // A parent type without layers is counted as "EACH". Parent types with layers get
                // no unit entry of their own, so their instances also fall back to "EACH" through
                // the default in step 3.
                if (assemblies == null || assemblies.Count == 0)
                {
                    typeIdToUnitMap[typeId] = "EACH";
                    continue;
                }

                assemblyMap[typeId] = assemblies;

                foreach (JObject asm in assemblies)
                {
                    string asmTypeId = asm["TypeID"]?.ToString();
                    string asmLineItem = asm["LineItem"]?.ToString();

                    if (string.IsNullOrEmpty(asmTypeId)) continue;

                    string unit = "EACH";
                    if (!string.IsNullOrEmpty(asmLineItem) && lineItemToUnit.ContainsKey(asmLineItem))
                        unit = lineItemToUnit[asmLineItem];

                    // Units are keyed by layer TypeID. If the same layer ID appears under several
                    // parents, the last one processed sets its unit.
                    typeIdToUnitMap[asmTypeId] = unit;
                }
            }

            // Step 2: Create new needed instances for any assemblies
            JArray newInstances = new JArray();

            foreach (JObject inst in instances)
            {
                // The original is kept. Each layer gets a copy with the same RoomID and a deep
                // copy of the parent's Others, so the unit helpers can read the parent's Area,
                // Length and IfcGUID for that layer.
                newInstances.Add(inst.DeepClone());

                string typeId = inst["TypeID"]?.ToString();
                if (string.IsNullOrEmpty(typeId)) continue;

                if (assemblyMap.ContainsKey(typeId))
                {
                    JArray asmList = assemblyMap[typeId];

                    foreach (JObject asm in asmList)
                    {
                        string asmTypeId = asm["TypeID"]?.ToString();
                        if (string.IsNullOrEmpty(asmTypeId)) continue;

                        JObject newInst = new JObject();
                        newInst["RoomID"] = inst["RoomID"]?.ToString();
                        newInst["TypeID"] = asmTypeId;

                        JObject otherData = inst["Others"] as JObject;
                        if (otherData != null)
                            newInst["Others"] = otherData.DeepClone();
                        else
                            newInst["Others"] = new JObject();

                        // Example: one wall in R1 of type W with layers A (SQFT) and B (CY)
                        // becomes three instances. They collapse to W as EACH 1, A as SQFT with
                        // the wall's area, and B as CY from the model volume found by IfcGUID.
                        newInstances.Add(newInst);
                    }
                }
            }

            instances = newInstances;

            // Step 3: Group and apply unit logic
            var grouped = instances
            .OfType<JObject>() // Extra safety in case some entries are weird
            .GroupBy(inst => new
            {
                RoomID = inst["RoomID"]?.ToString(),
                TypeID = inst["TypeID"]?.ToString()
            });


            JArray newInstancesWithUnits = new JArray();

            foreach (var group in grouped)
            {
                string roomId = group.Key.RoomID;
                string typeId = group.Key.TypeID;

                // Groups missing either ID are dropped.
                if (string.IsNullOrEmpty(roomId) || string.IsNullOrEmpty(typeId))
                    continue;

                if (!typeIdToUnitMap.TryGetValue(typeId, out var unit))
                {
                    unit = "EACH";
                }

                JObject appliedUnitObj;
                // Unit strings other than the four named cases are counted with the EACH helper
                // but keep their own unit text.
                switch (unit)
                {
                    case "SQFT":
                        appliedUnitObj = ApplyUnitSQFT(roomId, typeId, group, unit);
                        break;
                    case "CY":
                        appliedUnitObj = ApplyUnitCY(roomId, typeId, group, unit);
                        break;
                    case "LBS":
                        appliedUnitObj = ApplyUnitLBS(roomId, typeId, group, unit);
                        break;
                    case "LF":
                        appliedUnitObj = ApplyUnitLF(roomId, typeId, group, unit);
                        break;
                    default:
                        appliedUnitObj = ApplyUnitEACH(roomId, typeId, group, unit);
                        break;
                }

                newInstancesWithUnits.Add(appliedUnitObj);
            }

            // The collapsed result is written to debug output before it is returned.
            System.Diagnostics.Debug.WriteLine($"Parent:\n {newInstancesWithUnits}");
            return newInstancesWithUnits;
        }


        // Logging method - writes to a log file on the Desktop
        private static void LogToFile(string message)
        {
            // Appends one line to a log file on the current user's desktop, prefixed with the
            // local time as [yyyy-MM-dd HH:mm:ss]. Any exception is swallowed, so a logging
            // failure never reaches the caller.
            try
            {
                string desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                string logFilePath = Path.Combine(desktopPath, "Norvaza_JsonCollapse.log");
                
                // Create a timestamp
                string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                
                // Format the log message
                string logMessage = $"[{timestamp}] {message}";
                
                // Write to file immediately (not async so we don't lose logs if crash)
                File.AppendAllText(logFilePath, logMessage + Environment.NewLine);
            }
            catch
            {
                // Silent fail - we don't want logging issues to affect the main application
            }
        }

        // Shared cleanup logic
        private static void RemoveAndAssignKeys(JObject item)
        {
            // Only an Others object holding an Assemblies array is changed, and each layer in it
            // must be a JObject.
            if (item["Others"] is JObject others && others.ContainsKey("Assemblies"))
            {
                if (others["Assemblies"] is JArray assemblyArray)
                {
                    foreach (JObject asm in assemblyArray)
                    {
                        // Function and StructuralMaterial are removed from every layer. Removing a
                        // key that is absent does nothing.
                        asm.Remove("Function");
                        asm.Remove("StructuralMaterial");

                        // Overwrite TypeID with random hex string
                        string newHexId = Guid.NewGuid().ToString("N").Substring(0, 22);
                        asm["TypeID"] = newHexId;
                    }
                }
            }
        }

        /// <summary>
        /// Re-reads and deserialises the mapping file on every call. It returns null for a null or
        /// empty ID, a missing file, an unknown ID, or any read or parse exception.
        /// </summary>
        private static string GetUnitFromLineItemMapping(string lineItemId)
        {
            try
            {
                if (string.IsNullOrEmpty(lineItemId)) return null;

                // Path to the Norvaza_LineItem_Unit_Mapping.json file
                string mappingPath = Path.Combine(UserData.SchedulePath.Json, "Norvaza_LineItem_Unit_Mapping.json");
                
                if (!File.Exists(mappingPath)) return null;

                string jsonText = File.ReadAllText(mappingPath);
                var mappingData = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, string>>(jsonText);
                
                if (mappingData != null && mappingData.TryGetValue(lineItemId, out string unit))
                {
                    return unit;
                }
            }
            catch
            {
                // Silent fail - return null if mapping lookup fails
            }
            
            return null;
        }

        private static double ParseLength(string lengthString)
        {
            try
            {
                if (string.IsNullOrEmpty(lengthString)) return 0;

                // Remove common length indicators and convert to decimal
                string cleanString = lengthString
                    .Replace("'", "")
                    .Replace("\"", "")
                    .Replace("ft", "")
                    .Replace("in", "")
                    .Trim();

                // Unit marks are stripped and the rest is parsed first: "12.5 ft" becomes "12.5",
                // which gives 12.5.
                if (double.TryParse(cleanString, out double result))
                {
                    return result;
                }

                // Handle feet and inches format like "10' 6""
                if (lengthString.Contains("'") || lengthString.Contains("\""))
                {
                    // The split uses the original text. Example: "10' 6\"" cleans to "10 6", which
                    // does not parse, so it splits into "10" and " 6" and gives 10 + 6 / 12 =
                    // 10.5.
                    string[] parts = lengthString.Split(new string[] { "'", "\"" }, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length >= 1 && double.TryParse(parts[0], out double feet))
                    {
                        double totalFeet = feet;
                        if (parts.Length >= 2 && double.TryParse(parts[1], out double inches))
                        {
                            totalFeet += inches / 12.0; // Convert inches to feet
                        }
                        return totalFeet;
                    }
                }

                // Try parsing as simple decimal
                if (double.TryParse(cleanString, out double decimalResult))
                {
                    return decimalResult;
                }

                // Text that matches none of the forms gives 0, which the caller treats as no
                // length.
                return 0;
            }
            catch
            {
                // Any exception also yields 0, so callers never see a parse failure.
                return 0;
            }
        }
    }
}
