/*
 * Reads wall, floor and roof types from a Revit document and describes their layered compound
 * structures, either as an indented JSON file or as a list of function and material pairs. The
 * constructor collects the three type lists once, so JsonBuilder exports what the document held at
 * construction time. GetAssemblies works on a single type passed in and looks up materials through
 * UserData.Current_doc rather than the stored document.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Newtonsoft.Json;
using System.IO;

namespace BelveTia.AssemblyItem
{
    public class AssemblyTemplateBuilder
    {
        private Document _doc;

        /// <summary>
        /// Filled once in the constructor and never refreshed, so types added to the document later
        /// are not exported.
        /// </summary>
        List<ElementType> WallTypes;
        List<ElementType> FloorTypes;
        List<ElementType> RoofTypes;

        public AssemblyTemplateBuilder(Document doc)
        {
            _doc = doc;
            WallTypes = GetElementTypesByCategory(BuiltInCategory.OST_Walls);
            FloorTypes = GetElementTypesByCategory(BuiltInCategory.OST_Floors);
            RoofTypes = GetElementTypesByCategory(BuiltInCategory.OST_Roofs);
        }

        // Fetches all element types of a category
        public List<ElementType> GetElementTypesByCategory(BuiltInCategory category)
        {
            FilteredElementCollector collector = new FilteredElementCollector(_doc);
            return collector.OfCategory(category).WhereElementIsElementType().Cast<ElementType>().ToList();
        }

        public void JsonBuilder(string outputPath, BuiltInCategory category)
        {
            List<ElementType> typesToExport;

            switch (category)
            {
                case BuiltInCategory.OST_Roofs:
                    typesToExport = RoofTypes;
                    break;
                case BuiltInCategory.OST_Floors:
                    typesToExport = FloorTypes;
                    break;
                case BuiltInCategory.OST_Walls:
                    typesToExport = WallTypes;
                    break;
                default:
                    // Only the three enum values above are accepted; any other category throws
                    // here, before any file is written.
                    throw new ArgumentException("Invalid category. Use 'Wall', 'Floor', or 'Roof'.");
            }

            List<dynamic> jsonTypes = new List<dynamic>();

            foreach (var type in typesToExport)
            {
                // Types that are not HostObjAttributes, or that have no compound structure or
                // layer list, are skipped without notice, so the file can hold an empty JSON
                // array.
                if (type is HostObjAttributes hostObj)
                {
                    CompoundStructure compoundStructure = hostObj.GetCompoundStructure();
                    if (compoundStructure == null) continue;

                    IList<CompoundStructureLayer> layers = compoundStructure.GetLayers();
                    if (layers == null) continue;

                    // Widths are in Revit's internal length unit (feet). A layer whose material id
                    // does not resolve to a Material is written as "Unknown". IsCore is true only
                    // for layers with the Structure function.
                    var jsonType = new
                    {
                        Family = type.FamilyName,
                        Type = type.Name,
                        Width = compoundStructure.GetWidth(),
                        Layers = layers.Select(layer => new
                        {
                            Function = layer.Function.ToString(),
                            Material = (hostObj.Document.GetElement(layer.MaterialId) as Material)?.Name ?? "Unknown",
                            Width = layer.Width,
                            IsCore = layer.Function == MaterialFunctionAssignment.Structure
                        }).ToList()
                    };
                    jsonTypes.Add(jsonType);
                }
            }

            string json = JsonConvert.SerializeObject(jsonTypes, Formatting.Indented);
            // Replaces any existing file at outputPath.
            File.WriteAllText(outputPath, json);
        }

        public List<(string Function, string Material)> GetAssemblies(ElementType elementType)
        {
            List<(string Function, string Material)> layersList = new List<(string, string)>();

            if (elementType == null || elementType.Category == null)
            {
                Console.WriteLine($"GetAssemblies: elementType or category is null");
                return layersList;
            }

            // Built-in category ids carry the enum value, so the cast maps the type's category
            // back to BuiltInCategory.
            BuiltInCategory category = (BuiltInCategory)elementType.Category.Id.Value;
            Console.WriteLine($"GetAssemblies: Processing {elementType.FamilyName} {elementType.Name}, Category: {category}");

            if (category != BuiltInCategory.OST_Walls && category != BuiltInCategory.OST_Floors && category != BuiltInCategory.OST_Roofs)
            {
                Console.WriteLine($"GetAssemblies: Category {category} not supported");
                return layersList;
            }

            // If the type is not the class matching its category, the "as" cast gives null and the
            // check below returns the empty list.
            CompoundStructure compoundStructure = null;
            switch (category)
            {
                case BuiltInCategory.OST_Walls:
                    compoundStructure = (elementType as WallType)?.GetCompoundStructure();
                    break;
                case BuiltInCategory.OST_Floors:
                    compoundStructure = (elementType as FloorType)?.GetCompoundStructure();
                    break;
                case BuiltInCategory.OST_Roofs:
                    compoundStructure = (elementType as RoofType)?.GetCompoundStructure();
                    break;
            }

            if (compoundStructure == null)
            {
                Console.WriteLine($"GetAssemblies: CompoundStructure is null for {elementType.FamilyName} {elementType.Name}");
                return layersList;
            }

            // Every early return hands back an empty list, so callers cannot tell a failed lookup
            // from a type with no layers.
            IList<CompoundStructureLayer> layers = compoundStructure.GetLayers();
            Console.WriteLine($"GetAssemblies: Found {layers.Count} layers for {elementType.FamilyName} {elementType.Name}");

            foreach (var layer in layers)
            {
                string function = layer.Function.ToString();
                // Materials are resolved in UserData.Current_doc, not in _doc or the type's own
                // document. A layer whose material is not found there is reported as "No Material
                // Assigned".
                Material material = UserData.Current_doc.GetElement(layer.MaterialId) as Material;
                string materialName = material != null ? material.Name : "No Material Assigned";

                layersList.Add((function, materialName));
                Console.WriteLine($"  Layer: Function={function}, Material={materialName}");
            }

            return layersList;
        }
    }
}
