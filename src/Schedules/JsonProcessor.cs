/*
 * Restructures per-category element exports, stored as JSON files under a key equal to the file
 * name, and enriches them with line-item and assembly data. InjectLineItemsIntoJson works on the
 * flat instance array and writes a LineItem onto each element, taken from a main mapping file or a
 * per-category assembly file through GetLineItemIdForFamilyType. ProcessElementsJson turns that
 * flat array into deduplicated rooms and types plus instances that point at them by ID.
 * ProcessAssemblyJson then works on the restructured ItemType list, so it needs
 * ProcessElementsJson to have run on the category file first. All three overwrite the files they
 * read.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BelveTia.Schedules;

namespace BelveTia.Schedules
{
    /// <summary>
    /// Stateless helper with only static methods; every input and output passes through files named
    /// after the category.
    /// </summary>
    public class JsonProcessor
    {
        /// <summary>
        /// Rewrites the exported element list in place, replacing the flat array under the
        /// file-name key with RoomInfo, ItemType and Instances arrays. Running it twice on the
        /// same file fails, because the key then holds an object, not an array.
        /// </summary>
        public static void ProcessElementsJson(string filePath)
        {
            string jsonContent = File.ReadAllText(filePath);
            // The file name is both the key read here and the key written back, so "Walls.json" is
            // read from and written to rootObject["Walls"].
            string jsonKey = Path.GetFileNameWithoutExtension(filePath);

            JObject rootObject = JObject.Parse(jsonContent);
            // The explicit cast throws if the key is missing or already holds an object.
            JArray InstancesArray = (JArray)rootObject[jsonKey];

            // Initialize lists
            var RoomInfos = new List<RoomInfo>();
            // Rooms, types and instances are kept in lists and searched linearly with Exists and
            // Find, so the cost grows with rooms times elements.
            var TypesInfos = new List<TypeInfo>();
            var InstancesInfos = new List<InstanceInfo>();


            foreach (var token in InstancesArray)
            {
                var item = (JObject)token;
                // A null, empty or whitespace room number becomes "Overall", so unplaced elements
                // on one level share one room entry.
                string RoomNumber = string.IsNullOrWhiteSpace(item.Value<string>("RoomNumber")) ? "Overall" : item.Value<string>("RoomNumber");
                string Level = item.Value<string>("Level");
                string RoomID;

                // Check if the RoomInfo entry already exists and if not, add it with a new GUID
                if (!RoomInfos.Exists(r => r.RoomNumber == RoomNumber && r.Level == Level))
                {
                    // Format "N" yields 32 hex digits with no dashes, and only the first 8 are
                    // kept. The ID is random on every run, so room IDs differ between runs on the
                    // same input.
                    RoomID = Guid.NewGuid().ToString("N").Substring(0, 8); // Generate an 8-digit unique ID
                    RoomInfos.Add(new RoomInfo
                    {
                        RoomNumber = RoomNumber,
                        Level = Level,
                        RoomID = RoomID
                    });
                }

                // Check if the TypeInfo already exists, considering both Family and Type
                string Family = item.Value<string>("Family");
                string Type = item.Value<string>("Type");
                // A type is keyed by Family plus Type, and its first instance supplies TypeID,
                // MasterFormat and LineItem. Later instances of the same pair with different
                // values are ignored.
                if (!TypesInfos.Exists(t => t.Family == Family && t.Type == Type))
                {
                    var typeInfoObj = new TypeInfo
                    {
                        Family = Family,
                        Type = Type,
                        TypeID = item.Value<string>("Type IfcGUID"),
                        MasterFormat = item.Value<string>("MasterFormat"),
                        LineItem = item.Value<string>("LineItem") // Add LineItem from the original data
                    };

                    // Populate Others based on available keys in the original item that aren't standard properties
                    if (item.ContainsKey("Height"))
                        typeInfoObj.Others["Height"] = item.Value<string>("Height");
                    if (item.ContainsKey("Width"))
                        typeInfoObj.Others["Width"] = item.Value<string>("Width");
                    // Structural Material is kept as a type property for every category except
                    // Walls, Roofs and Floors.
                    if (Path.GetFileNameWithoutExtension(filePath) != "Walls" && Path.GetFileNameWithoutExtension(filePath) != "Roofs" && Path.GetFileNameWithoutExtension(filePath) != "Floors")
                    {
                        if (item.ContainsKey("Structural Material"))
                            typeInfoObj.Others["Structural Material"] = item.Value<string>("Structural Material");
                    }

                    TypesInfos.Add(typeInfoObj);
                }

                // Both lookups are sure to succeed because the entries were added above when
                // missing.
                var roomInfo = RoomInfos.Find(r => r.RoomNumber == RoomNumber && r.Level == Level);
                var typeInfo = TypesInfos.Find(t => t.Family == Family && t.Type == Type);

                // Instances link to their room and type only through these IDs. A type whose "Type
                // IfcGUID" is absent gets a null TypeID, which its instances share.
                var instanceInfo = new InstanceInfo
                {
                    RoomID = roomInfo.RoomID,
                    TypeID = typeInfo.TypeID
                };

                // Populate Others dictionary with category-specific properties
                if (Path.GetFileNameWithoutExtension(filePath) == "Walls")
                {
                    if (item.ContainsKey("Length"))
                        instanceInfo.Others["Length"] = item.Value<string>("Length");
                }
                // Length is kept only for Walls, Area for Walls, Roofs, Floors and
                // CurtainWallPanels, and IfcGUID for any category where present.
                if (Path.GetFileNameWithoutExtension(filePath) == "Roofs" || Path.GetFileNameWithoutExtension(filePath) == "Floors" || Path.GetFileNameWithoutExtension(filePath) == "Walls" || Path.GetFileNameWithoutExtension(filePath) == "CurtainWallPanels")
                {
                    if (item.ContainsKey("Area"))
                        instanceInfo.Others["Area"] = item.Value<string>("Area");
                }
                if (item.ContainsKey("IfcGUID"))
                    instanceInfo.Others["IfcGUID"] = item.Value<string>("IfcGUID");

                InstancesInfos.Add(instanceInfo);
            }

            // Combine room, type, and element data into one output
            var outputData = new Dictionary<string, object>
            {
                { jsonKey, new
                {
                    RoomInfo    = RoomInfos,
                    ItemType    = TypesInfos,
                    Instances   = InstancesInfos
                }
                }
            };
            // The anonymous object serializes as an object with RoomInfo, ItemType and Instances
            // arrays under the same key, replacing the flat array.
            string outputJson = JsonConvert.SerializeObject(outputData, Formatting.Indented);
            File.WriteAllText(filePath, outputJson);
        }

        /// <summary>
        /// Must run on the flat array, before ProcessElementsJson, because that method copies each
        /// type's LineItem from the flat items. After restructuring, the JArray cast below throws
        /// and the error is only logged.
        /// </summary>
        public static void InjectLineItemsIntoJson(string filePath)
        {
            try
            {
                // Load the Line Item to Unit Price mapping
                string lineItemMappingPath = Path.Combine(UserData.SchedulePath.Json, "Norvaza_LineItem_Unit_Mapping.json");
                // A missing or empty unit mapping file ends injection silently and leaves the file
                // untouched.
                if (!File.Exists(lineItemMappingPath))
                    return;

                string lineItemMappingContent = File.ReadAllText(lineItemMappingPath);
                var lineItemMapping = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, string>>(lineItemMappingContent);
                
                // Check if the mapping file is empty - if so, skip injection and keep original LineItem data
                if (lineItemMapping == null || lineItemMapping.Count == 0)
                    return;

                // Load the original JSON file to inject LineItem data
                string originalJsonContent = File.ReadAllText(filePath);
                JObject originalRootObject = JObject.Parse(originalJsonContent);
                string jsonKey = Path.GetFileNameWithoutExtension(filePath);

                // Without the key nothing is done, unlike ProcessElementsJson, which would throw.
                if (!originalRootObject.ContainsKey(jsonKey))
                    return;

                JArray InstancesArray = (JArray)originalRootObject[jsonKey];
                bool hasChanges = false;

                // Update each instance with LineItem information
                foreach (JObject item in InstancesArray)
                {
                    // Elements without both Family and Type keep whatever LineItem they had.
                    string family = item["Family"]?.ToString();
                    string type = item["Type"]?.ToString();
                    
                    if (string.IsNullOrEmpty(family) || string.IsNullOrEmpty(type))
                        continue;

                    // Get the LineItem ID for this family-type combination
                    string lineItemId = GetLineItemIdForFamilyType(family, type, jsonKey);
                    
                    // Only a found ID overwrites LineItem, so an element with no match keeps its
                    // exported value.
                    if (!string.IsNullOrEmpty(lineItemId))
                    {
                        // Store only the LineItem ID in the json
                        item["LineItem"] = lineItemId;
                        hasChanges = true;
                        
                        Console.WriteLine($"[InjectLineItemsIntoJson] Injected LineItem '{lineItemId}' for {family} - {type}");
                    }
                }

                // Save the updated JSON if changes were made
                if (hasChanges)
                {
                    // The file is rewritten only when at least one element changed, and the write
                    // keeps the flat layout.
                    string updatedJsonContent = originalRootObject.ToString(Formatting.Indented);
                    File.WriteAllText(filePath, updatedJsonContent);
                    Console.WriteLine($"[InjectLineItemsIntoJson] Updated {filePath} with LineItem information");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[InjectLineItemsIntoJson] Error: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns the line-item ID for a family and type, or null when neither source matches or a
        /// read or parse fails. Both mapping files are read again on every call, once per element.
        /// </summary>
        private static string GetLineItemIdForFamilyType(string family, string type, string category)
        {
            try
            {
                // First, try to get LineItem from MainItem_LineItem mapping file (priority source)
                string mainItemMappingPath = Path.Combine(UserData.SchedulePath.Json, "Norvaza_MainItem_LineItem_Mapping.json");
                if (File.Exists(mainItemMappingPath))
                {
                    string mainItemMappingContent = File.ReadAllText(mainItemMappingPath);
                    var mainItemMapping = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, object>>(mainItemMappingContent);

                    if (mainItemMapping != null)
                    {
                        // The main mapping is keyed by family and type joined with an underscore,
                        // so family "Basic Wall" and type "Generic 200" give "Basic Wall_Generic
                        // 200", matched exactly and case-sensitively.
                        string familyTypeKey = $"{family}_{type}";

                        if (mainItemMapping.TryGetValue(familyTypeKey, out object mapping))
                        {
                            // Deserialize the mapping object to get LineItemId property
                            dynamic mappingObj = Newtonsoft.Json.JsonConvert.DeserializeObject<object>(Newtonsoft.Json.JsonConvert.SerializeObject(mapping));
                            // Round-tripping the value through JSON gives a dynamic object whose
                            // LineItemId is read. A missing or empty LineItemId falls through to
                            // the assembly file.
                            string lineItemId = mappingObj?.LineItemId?.ToString();
                            
                            if (!string.IsNullOrEmpty(lineItemId))
                            {
                                Console.WriteLine($"[GetLineItemIdForFamilyType] Found LineItem '{lineItemId}' from main item mapping for {family} - {type}");
                                return lineItemId;
                            }
                        }
                    }
                }

                // Fallback to assembly file reading if not found in main mapping
                string assemblyFilePath = Path.Combine(UserData.SchedulePath.Json, $"{category}AssemblyLineItems.json");
                
                // The fallback file is named from the category, for example
                // "WallsAssemblyLineItems.json" for category "Walls".
                if (!File.Exists(assemblyFilePath))
                    return null;

                string assemblyContent = File.ReadAllText(assemblyFilePath);
                // The assembly file must be a top-level JSON array of objects, or parsing throws
                // and null is returned.
                JArray assemblyItems = JArray.Parse(assemblyContent);

                // Find the LineItem ID for this family-type combination
                foreach (JObject assemblyItem in assemblyItems)
                {
                    string assemblyFamily = assemblyItem["FamilyName"]?.ToString();
                    string assemblyType = assemblyItem["TypeName"]?.ToString();
                    
                    // Here FamilyName and TypeName are compared ignoring case. The first match
                    // with a non-empty LineItem wins, and a match with an empty one lets the
                    // search continue.
                    if (string.Equals(assemblyFamily, family, StringComparison.OrdinalIgnoreCase) && 
                        string.Equals(assemblyType, type, StringComparison.OrdinalIgnoreCase))
                    {
                        string lineItemId = assemblyItem["LineItem"]?.ToString();
                        if (!string.IsNullOrEmpty(lineItemId))
                        {
                            Console.WriteLine($"[GetLineItemIdForFamilyType] Found LineItem '{lineItemId}' from assembly file for {family} - {type}");
                            return lineItemId;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[GetLineItemIdForFamilyType] Error: {ex.Message}");
            }

            return null;
        }

        /// <summary>
        /// Reads "{category}Assemblies.json" and "{category}.json" from the schedule JSON folder.
        /// Either file missing, or a target not yet restructured, throws to the caller.
        /// </summary>
        public static void ProcessAssemblyJson(string category, string jsonFile)
        {
            var assembliesFile = Path.Combine(UserData.SchedulePath.Json, $"{category}Assemblies.json");
            var targetFile = Path.Combine(UserData.SchedulePath.Json, $"{category}.json");
            // Load and parse Assemblies JSON
            var assembliesJson = File.ReadAllText(assembliesFile);
            var assemblies = JsonConvert.DeserializeObject<List<dynamic>>(assembliesJson);

            // Load and parse Target JSON
            var targetJson = File.ReadAllText(targetFile);
            var targetData = JsonConvert.DeserializeObject<dynamic>(targetJson);

            // ItemType exists only after ProcessElementsJson has rewritten the category file.
            foreach (var assembly in targetData[category]["ItemType"])
            {
                string family = assembly.Family;
                string type = assembly.Type;
                // Find corresponding Assembly element
                var matchingAssembly = assemblies.FirstOrDefault(a => JsonProcessor.NormalizeForMatch((string)a.Family) == JsonProcessor.NormalizeForMatch(family) && JsonProcessor.NormalizeForMatch((string)a.Type) == JsonProcessor.NormalizeForMatch(type));

                // If found, copy certain properties
                if (matchingAssembly != null)
                {
                    // The assembly's Layers value is stored as Others.Assemblies on the type.
                    // Types with no matching assembly are left unchanged.
                    assembly.Others.Assemblies = matchingAssembly.Layers;
                }
            }

            // Save updated target JSON
            string updatedTargetJson = JsonConvert.SerializeObject(targetData, Formatting.Indented);
            File.WriteAllText(targetFile, updatedTargetJson);
        }

        /// <summary>
        /// Removes double-quote characters, lowercases with the current culture and trims, so
        /// "\"Basic Wall \"" and "basic wall" compare equal. Null input throws
        /// NullReferenceException.
        /// </summary>
        internal static string NormalizeForMatch(string input)
        {
            return input.Replace("\"", "").Replace("\"\"", "").ToLower().Trim();
        }
    }
}
