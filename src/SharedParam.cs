/*
 * Binds shared parameters from a resource shared parameter file to Revit categories, builds
 * schedules over them, writes their values on instances of a chosen type, and reads material
 * descriptions and completion status per category. The binding and update methods point the
 * application's shared parameter file at the resource file, open its named group, look definitions
 * up by name, then bind or write them; the initializing and updating methods put the user's
 * previous file back afterwards. Methods that take no document read UserData.Current_doc, so it
 * must be set first. Status and family lookups share GetExpectedClassForCategory, so a category is
 * filtered to the same element class in both.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB.Architecture;
using System.ComponentModel.Design;
using Autodesk.Revit.ApplicationServices;
using System.ComponentModel;

namespace BelveTia
{
    public class SharedParam
    {
        /// <summary>
        /// Adds the schedulable field whose parameter id equals the built-in parameter's id. If the
        /// schedule's category offers no such field, the schedule is left unchanged and no error is
        /// raised. Fields append as columns in call order.
        /// </summary>
        private void AddFieldToSchedule(ScheduleDefinition definition, BuiltInParameter param)
        {
            SchedulableField field = definition.GetSchedulableFields()
                .FirstOrDefault(f => f.ParameterId == new ElementId(param));

            if (field != null)
            {
                definition.AddField(field);
            }
        }

        /// <summary>
        /// Same lookup by an existing parameter id, used for shared parameters found on placed
        /// instances. An InvalidElementId or an unknown id matches nothing, so no column is added.
        /// </summary>
        private void AddFieldToSchedule(ScheduleDefinition definition, ElementId paramId)
        {
            SchedulableField field = definition.GetSchedulableFields()
                .FirstOrDefault(f => f.ParameterId == paramId);

            if (field != null)
            {
                definition.AddField(field);
            }
        }

        private ElementId GetSharedParameterId(Document doc, Guid paramGuid)
        {
            FilteredElementCollector collector = new FilteredElementCollector(doc)
                .OfClass(typeof(FamilyInstance))
                .WhereElementIsNotElementType();

            foreach (Element element in collector)
            {
                foreach (Parameter param in element.Parameters)
                {
                    if (param.IsShared && param.GUID == paramGuid)
                    {
                        return param.Id;
                    }
                }
            }

            return ElementId.InvalidElementId;
        }

        /// <summary>
        /// Scans placed family instances in collector order and returns the id of the first shared
        /// parameter whose name matches exactly, case included. It returns InvalidElementId when
        /// the document has no family instances, or when a parameter bound to the document is
        /// carried by none of them.
        /// </summary>
        public ElementId GetSharedParameterIdByName(Document doc, string paramName)
        {
            FilteredElementCollector collector = new FilteredElementCollector(doc)
                .OfClass(typeof(FamilyInstance))
                .WhereElementIsNotElementType();

            foreach (Element element in collector)
            {
                foreach (Parameter param in element.Parameters)
                {
                    if (param.IsShared && param.Definition.Name == paramName)
                    {
                        return param.Id;
                    }
                }
            }

            return ElementId.InvalidElementId;
        }

        /// <summary>
        /// Binds one definition as an instance parameter under Identity Data inside its own
        /// transaction, so the caller must not already have one open. A missing file, group or
        /// definition shows a dialog and returns before the document is touched.
        /// </summary>
        public void AddSharedParameterToCategory(Document doc, string sharedParamName, BuiltInCategory builtInCategory)
        {
            string sharedParamFile = PathHelper.GetNorvazaResourcePath("NorvazaSP.txt");
            Autodesk.Revit.ApplicationServices.Application app = doc.Application;
            // This sets the application-wide shared parameter file, so it stays in effect for
            // later OpenSharedParameterFile calls.
            app.SharedParametersFilename = sharedParamFile;
            DefinitionFile definitionFile = app.OpenSharedParameterFile();

            if (definitionFile == null)
            {
                TaskDialog.Show("Error", "Failed to open shared parameter file.");
                return;
            }

            DefinitionGroup definitionGroup = definitionFile.Groups.get_Item("Norvaza");
            if (definitionGroup == null)
            {
                TaskDialog.Show("Error", "Failed to find group in shared parameter file.");
                return;
            }

            Definition definition = definitionGroup.Definitions.get_Item(sharedParamName);
            if (definition == null)
            {
                TaskDialog.Show("Error", $"Failed to find the '{sharedParamName}' parameter in shared parameter file.");
                return;
            }

            CategorySet categorySet = app.Create.NewCategorySet();
            Category category = doc.Settings.Categories.get_Item(builtInCategory);
            // Doors are inserted alongside the requested category, so the binding always covers
            // Doors. Passing OST_Doors inserts the same category twice, and the set holds it once.
            Category sharedLineItemCategory = doc.Settings.Categories.get_Item(BuiltInCategory.OST_Doors);
            categorySet.Insert(category);
            categorySet.Insert(sharedLineItemCategory);

            InstanceBinding instanceBinding = app.Create.NewInstanceBinding(categorySet);

            bool bound;
            using (Transaction tx = new Transaction(doc, "Bind Shared Parameter"))
            {
                tx.Start();
                bound = doc.ParameterBindings.Insert(definition, instanceBinding, GroupTypeId.IdentityData);
                tx.Commit();
            }

            // Insert changes nothing and returns false when the parameter is already bound.
            if (bound)
                TaskDialog.Show("Success", $"Shared parameter '{sharedParamName}' bound to {builtInCategory} successfully.");
            else
                TaskDialog.Show("Error", $"Shared parameter '{sharedParamName}' is already bound; {builtInCategory} was not added.");
        }

        /// <summary>
        /// Binds each named definition to all of the given categories as an instance parameter in
        /// the Identity Data group. ParameterBindings.Insert is called with no transaction here, so
        /// the caller must have one open on doc. Because Insert's result is ignored, names that are
        /// already bound are left as they are.
        /// </summary>
        public void InitializeSharedParameters(Document doc, List<string> sharedParamNames, List<BuiltInCategory> builtInCategories)
        {
            string sharedParamFile = PathHelper.GetNorvazaResourcePath("NorvazaSP.txt");
            Autodesk.Revit.ApplicationServices.Application app = doc.Application;
            // The shared parameter file is an application-wide setting: the user's own is put
            // back at the end.
            string previousSharedParamFile = app.SharedParametersFilename;
            app.SharedParametersFilename = sharedParamFile;
            try
            {
                DefinitionFile definitionFile = app.OpenSharedParameterFile();

                if (definitionFile == null)
                {
                    TaskDialog.Show("Error", "Failed to open shared parameter file.");
                    return;
                }

                DefinitionGroup definitionGroup = definitionFile.Groups.get_Item("Norvaza");
                if (definitionGroup == null)
                {
                    TaskDialog.Show("Error", "Failed to find group in shared parameter file.");
                    return;
                }

                // A missing name stops the loop at once: names before it stay bound, names after
                // it are not processed, and the finally block still restores the previous file.
                foreach (var name in sharedParamNames)
                {
                    Definition definition = definitionGroup.Definitions.get_Item(name);
                    if (definition == null)
                    {
                        TaskDialog.Show("Error", $"Failed to find the '{name}' parameter in shared parameter file.");
                        return;
                    }

                    // Each name gets its own set and binding built from the full category list.
                    // For example, two names and three categories give two bindings of three
                    // categories each.
                    CategorySet categorySet = app.Create.NewCategorySet();
                    foreach (BuiltInCategory builtInCategory in builtInCategories)
                    {
                        Category category = doc.Settings.Categories.get_Item(builtInCategory);
                        categorySet.Insert(category);
                    }

                    InstanceBinding instanceBinding = app.Create.NewInstanceBinding(categorySet);
                    doc.ParameterBindings.Insert(definition, instanceBinding, GroupTypeId.IdentityData);

                }
            }
            finally
            {
                app.SharedParametersFilename = previousSharedParamFile;
            }
        }

        /// <summary>
        /// Builds a schedule with Family, Type and the shared parameter columns. The schedule is
        /// created and committed even when the shared parameter is not found. View names are
        /// unique, so a schedule of that name from an earlier call is kept as it is.
        /// </summary>
        public void CreateSharedParamSchedule(Document doc, string sharedParamName, BuiltInCategory builtInCategory)
        {
            // The name joins the enum name and the parameter name, e.g. OST_Doors and "LineItem"
            // give "OST_Doors Schedule with LineItem". The existence check matches that exact
            // string.
            string scheduleName = builtInCategory.ToString() + " Schedule with " + sharedParamName;
            if (new FilteredElementCollector(doc).OfClass(typeof(ViewSchedule)).Any(v => v.Name == scheduleName)) return;
            using (Transaction tx = new Transaction(doc, "Create Schedule"))
            {
                tx.Start();
                // The schedule is created for the category from its built-in id and starts with no
                // fields. The columns are then added as Family, Type, then the shared parameter.
                ViewSchedule newSchedule = ViewSchedule.CreateSchedule(doc,new ElementId(builtInCategory));
                newSchedule.Name = scheduleName;

                ScheduleDefinition definition = newSchedule.Definition;

                // Add built-in parameters
                AddFieldToSchedule(definition, BuiltInParameter.ELEM_FAMILY_PARAM);
                AddFieldToSchedule(definition, BuiltInParameter.ELEM_TYPE_PARAM);

                // Use the method to get the shared parameter ID
                ElementId sharedParamId = GetSharedParameterIdByName(doc, sharedParamName);
                // The shared parameter is found through placed family instances, so a parameter
                // bound to a category that has no placed family instances gets no column.
                if (sharedParamId != ElementId.InvalidElementId)
                {
                    AddFieldToSchedule(definition, sharedParamId);
                }
                else
                {
                    TaskDialog.Show("Error", "Shared parameter not found.");
                }

                tx.Commit();
            }
        }


        /// <summary>
        /// Writes each value to the parameter of the same name on every collected element whose
        /// type is elementType. Names and values pair by index and must have equal counts. Needs an
        /// open transaction; reads the names from the Norvaza shared parameter file.
        /// </summary>
        public void UpdateSharedParameters(Document doc, List<string> sharedParamNames, List<string> sharedParamValues, ElementType elementType, FilteredElementCollector elementCollector)
        {
            string previousSharedParamFile = doc.Application.SharedParametersFilename;
            try
            {
                // The count check runs before the application's file is switched, so a mismatch
                // leaves every element untouched.
                if (sharedParamNames.Count != sharedParamValues.Count)
                {
                    TaskDialog.Show("Error", "Mismatch between shared parameter names and values.");
                    return;
                }

                Autodesk.Revit.ApplicationServices.Application app = doc.Application;
                // Points the application at the resource file before opening it. The finally block
                // puts back the value read before the try, whichever way the method leaves.
                app.SharedParametersFilename = PathHelper.GetNorvazaResourcePath("NorvazaSP.txt");

                DefinitionFile defFile = app.OpenSharedParameterFile();
                // Throws NullReferenceException if the file is missing or has no "Norvaza" group;
                // the outer catch rethrows it.
                DefinitionGroup defGroup = defFile.Groups.get_Item("Norvaza");
                Exception failure = null;

                for (int i = 0; i < sharedParamNames.Count; i++)
                {
                    try
                    {
                        string sharedParamName = sharedParamNames[i];
                        string sharedParamValue = sharedParamValues[i];

                        Definition def = defGroup.Definitions.get_Item(sharedParamName);
                        if (def == null)
                        {
                            TaskDialog.Show("Error", $"Failed to find the '{sharedParamName}' parameter in the shared parameter file.");
                            continue;
                        }

                        // The collector is walked once per name, and only instances whose type id
                        // equals elementType.Id are written. Instances that lack the parameter or
                        // hold it read-only are skipped silently. LookupParameter matches by name
                        // only, so any parameter carrying the same name is the one written.
                        foreach (Element element in elementCollector)
                        {
                            if (element.GetTypeId() == elementType.Id)
                            {
                                Parameter parameter = element.LookupParameter(sharedParamName);
                                if (parameter != null && !parameter.IsReadOnly)
                                {
                                    // Set with a string only succeeds for text parameters; for
                                    // other storage types it throws, and the inner catch moves on
                                    // to the next name and reports the failure at the end.
                                    parameter.Set(sharedParamValue);
                                }
                            }
                        }

                    }
                    catch (Exception ex)
                    {
                        // A failure drops only the rest of the current name, and elements already
                        // set for it keep their new value; it is thrown once the other names are
                        // written, so the caller learns of it.
                        failure = ex;
                        continue;
                    }
                }
                if (failure != null) throw failure;
            }
            catch (Exception ex)
            {
                throw;
            }
            finally
            {
                // The user's own shared parameter file is put back.
                doc.Application.SharedParametersFilename = previousSharedParamFile;
            }
        }

        /// <summary>
        /// Maps a category to the element class its instances are expected to be, so collectors
        /// drop other objects in the same category. For example, OST_Roofs keeps every RoofBase
        /// subclass, such as footprint and extrusion roofs. Unlisted categories map to Element,
        /// which every element passes.
        /// </summary>
        private static Type GetExpectedClassForCategory(BuiltInCategory bic)
        {
            switch (bic)
            {
                case BuiltInCategory.OST_Walls:
                    return typeof(Wall);
                case BuiltInCategory.OST_Floors:
                    return typeof(Floor);
                case BuiltInCategory.OST_Roofs:
                    return typeof(RoofBase);
                case BuiltInCategory.OST_CurtainWallPanels:
                    return typeof(Panel);
                case BuiltInCategory.OST_Doors:
                case BuiltInCategory.OST_Windows:
                case BuiltInCategory.OST_Columns:
                case BuiltInCategory.OST_StructuralFraming:
                    return typeof(FamilyInstance);
                default:
                    return typeof(Element);
            }
        }

        /// <summary>
        /// Returns one entry per distinct type used by placed instances of the category in
        /// UserData.Current_doc. Each entry pairs the type's family and type names with the first
        /// instance found of that type, as a sample.
        /// </summary>
        public List<(string FamilyName, string TypeName, Element Element)> GetFamiliesAndTypes(BuiltInCategory builtInCategory)
        {
            Document doc = UserData.Current_doc;

            var expectedClass = GetExpectedClassForCategory(builtInCategory);

            var collector = new FilteredElementCollector(doc)
                .OfCategory(builtInCategory)
                .WhereElementIsNotElementType()
                .Where(e => expectedClass.IsAssignableFrom(e.GetType()));

            // Instances without a type are dropped, then grouping by type id keeps the first
            // instance per type. For example, three walls of two wall types give two entries.
            var uniqueTypes = collector
                .Where(e => e.GetTypeId() != ElementId.InvalidElementId)
                .GroupBy(e => e.GetTypeId())
                .Select(g => g.First())
                .ToList();

            var familiesAndTypes = new List<(string FamilyName, string TypeName, Element Element)>();
            foreach (var element in uniqueTypes)
            {
                // Type ids that do not resolve to an ElementType are skipped, so the list can be
                // shorter than the number of groups.
                if (doc.GetElement(element.GetTypeId()) is ElementType elementType)
                {
                    familiesAndTypes.Add((elementType.FamilyName, elementType.Name, element));
                }
            }

            // Sorting is by family name only. OrderBy is stable, so types of the same family keep
            // their grouping order.
            var sortedFamiliesAndTypes = familiesAndTypes
                .OrderBy(t => t.FamilyName)
                .ToList();

            return sortedFamiliesAndTypes;
        }

        /// <summary>
        /// Returns one status code per category in UserData.Categories, ordered alphabetically by
        /// enum name (OST_Doors comes before OST_Walls). Callers must pair the results with
        /// categories sorted the same way. Each code comes from DoesParameterExist for the
        /// parameter "LineItem".
        /// </summary>
        public static List<int> GetCategoriesCompletionStatus()
        {
            Document doc = UserData.Current_doc;
            List<int> results=new();

            foreach(BuiltInCategory cat in UserData.Categories.OrderBy(cat => cat.ToString()))
            {
                int status=DoesParameterExist(doc,cat,"LineItem");
                results.Add(status);
            }

            return results;
        }

        /// <summary>
        /// Builds a material description for one family-type entry by checking category groups in a
        /// fixed order and returning from the first group that contains the category. A category in
        /// none of the groups yields "N/A". The lookup tables are rebuilt on every call.
        /// defaultMaterials must hold every key the chosen branch reads, or indexing throws
        /// KeyNotFoundException.
        /// </summary>
        public string GetMaterialParameter(
            BuiltInCategory category,
            (string FamilyName, string TypeName, Element Element) familyType,
            Dictionary<string, string> defaultMaterials)
        {

            // Direct type-level parameters (e.g.material defined at family type level).
            Dictionary<BuiltInCategory, string> typeParams =new Dictionary<BuiltInCategory, string>
            {
                {BuiltInCategory.OST_CurtainWallPanels,"Material"},
                {BuiltInCategory.OST_Doors,"Panel Material"},
                {BuiltInCategory.OST_Windows,"Exterior Frame Material"},
                {BuiltInCategory.OST_LightingFixtures,"Lamp"}
            };

            // Instance-level parameters
            Dictionary<BuiltInCategory,string> instanceParams = new Dictionary<BuiltInCategory, string>
            {
                {BuiltInCategory.OST_StructuralColumns, "Structural Material"},
            };

            // assembly-based categories
            var assemblyBasedCategories = new HashSet<BuiltInCategory>
            {
                BuiltInCategory.OST_Floors,BuiltInCategory.OST_Roofs,BuiltInCategory.OST_Walls
            };

            // some default mappings
            var defaultMatCategories = new HashSet<BuiltInCategory>
            {
                BuiltInCategory.OST_Columns, BuiltInCategory.OST_Stairs
            };

            // A category in this set is sent to the zoning-plus-type-material branch.
            var zoneEffectCategories = new HashSet<BuiltInCategory>
            {
                (BuiltInCategory)(-2001043), BuiltInCategory.OST_Furniture,
                BuiltInCategory.OST_SpecialityEquipment
            };

            // 1) Check type-level parameters:
            if (typeParams.TryGetValue(category, out string typeParamName))
            {
                var elementType = UserData.Current_doc.GetElement(familyType.Element.GetTypeId()) as ElementType;
                // Lighting fixtures get " Lamp" appended, so a Lamp value of "LED" gives "LED
                // Lamp". A missing or empty value gives "N/A Lamp".
                if(category == BuiltInCategory.OST_LightingFixtures)
                    return GetTypeParameterValue(elementType, typeParamName) + " Lamp";
                else
                return GetTypeParameterValue(elementType, typeParamName);
            }

            // 2) Check instance-level parameters:
            if (instanceParams.TryGetValue(category, out string instanceParamName))
            {
                // This reads the sample instance's parameter rather than its type's, so an
                // ElementId value comes back as the numeric id, not a material name.
                return GetParameterValue(familyType.Element, instanceParamName);
            }

            // 3) If category requires assembly-based retrieval:
            if (assemblyBasedCategories.Contains(category))
            {
                // Walls, floors and roofs go through the layered lookup, which has its own chain
                // of fallbacks.
                return GetAssemblyMaterial(familyType.Element,defaultMaterials);
            }

            // 4) Categories that use the default primary structure material
            if (defaultMatCategories.Contains(category))
            {
                // Columns and stairs take the "PrimaryStructure" entry directly, without reading
                // the element.
                return defaultMaterials["PrimaryStructure"];
            }

              // 5) Categories described by the project zoning and a type material
              if (zoneEffectCategories.Contains(category))
              {
                    var elementType = UserData.Current_doc.GetElement(familyType.Element.GetTypeId()) as ElementType;
                // The result is the zoning string, a comma and a space, then the value of the
                // first type parameter whose name contains "material". When no such parameter has
                // a value, the text ends in ", ".
                return $"{DataSaver.GetZoning(UserData.Current_project_name,"Residential")}, {TryGetTypeParameterValue(elementType)}";
              }

            return "N/A";
        }

        //gets material param value from a certain type
        public static string GetParameterValue(Element element, string parameterName, string defaultValue = "N/A")
        {
            // Zero values and empty strings count as unset and return defaultValue, so a real 0
            // can't be told apart from a missing parameter. Doubles print in Revit's internal
            // units with the current culture, and ElementId values print as the raw id number. A
            // storage type that matches no case returns the fixed text below instead of
            // defaultValue.
            Parameter parameter = element.LookupParameter(parameterName);
            if (parameter == null) return defaultValue;

            switch (parameter.StorageType)
            {
                case StorageType.String:
                    return string.IsNullOrEmpty(parameter.AsString()) ? defaultValue : parameter.AsString();

                case StorageType.Integer:
                    int intValue = parameter.AsInteger();
                    return intValue == 0 ? defaultValue : intValue.ToString();

                case StorageType.Double:
                    double doubleValue = parameter.AsDouble();
                    return doubleValue == 0.0 ? defaultValue : doubleValue.ToString();

                case StorageType.ElementId:
                    ElementId idValue = parameter.AsElementId();
                    return idValue == ElementId.InvalidElementId ? defaultValue : idValue.Value.ToString();
            }

            return "Unknown parameter type.";
        }

        /// <summary>
        /// Applies the same rules as GetParameterValue to a type, except that an ElementId value is
        /// resolved to the referenced element's name; a material id, for example, gives the
        /// material's name. A null type, or an id that no longer resolves, gives defaultValue.
        /// </summary>
        public string GetTypeParameterValue(ElementType elementType, string parameterName, string defaultValue = "N/A")
        {
            if (elementType == null) return defaultValue;

            Parameter parameter = elementType.LookupParameter(parameterName);
            if (parameter == null) return defaultValue;

            switch (parameter.StorageType)
            {
                case StorageType.String:
                    return string.IsNullOrEmpty(parameter.AsString()) ? defaultValue : parameter.AsString();

                case StorageType.Integer:
                    int intValue = parameter.AsInteger();
                    return intValue == 0 ? defaultValue : intValue.ToString();

                case StorageType.Double:
                    double doubleValue = parameter.AsDouble();
                    return doubleValue == 0.0 ? defaultValue : doubleValue.ToString();

                case StorageType.ElementId:
                    ElementId idValue = parameter.AsElementId();
                    if (idValue == ElementId.InvalidElementId) return defaultValue;

                    Element referencedElement = elementType.Document.GetElement(idValue);
                    return referencedElement?.Name ?? defaultValue;
            }

            return "Unknown parameter type.";
        }

        //gets the "general layer material" of an assembled element/type
        public string GetAssemblyMaterial(
            Element element,
            Dictionary<string,string> defaultMaterials) // mapping "ExteriorWalls", "PrimaryStructure", etc.
        {
            // Tries sources in order and returns the first material it finds: the first Structure
            // layer of the wall, floor or roof type; then the structural material parameter; then
            // the family symbol's "Material" text; then, for doors, a curtain panel host's
            // "Material" text; then the first face material in instance geometry; and finally
            // defaults chosen by category name.
            Document doc = UserData.Current_doc;
            // 1) If the element is a wall, floor, or roof type with a compound structure,
            //    retrieve the dominant or first "Structure" layer material.
            CompoundStructure compStructure = null;

            // If the element is a Wall
            if (element is Wall wall)
            {
                compStructure = wall.WallType.GetCompoundStructure();
            }
            // If the element is a Floor
            else if (element is Floor floor)
            {
                compStructure = floor.FloorType.GetCompoundStructure();
            }
            // If the element is a Roof
            else if (element is RoofBase roof)
            {
                compStructure = roof.RoofType.GetCompoundStructure();
            }

            // If we found a compound structure, look for the "Structure" function layer
            if (compStructure != null)
            {
                // Layers are checked in GetLayers order, so when a type has two Structure layers
                // the first one listed wins. A Structure layer whose material id resolves to
                // nothing is passed over.
                foreach (var layer in compStructure.GetLayers())
                {
                    // e.g., function = Structure
                    if (layer.Function == MaterialFunctionAssignment.Structure)
                    {
                        Material mat = doc.GetElement(layer.MaterialId) as Material;
                        if (mat != null) return mat.Name;
                    }
                }
            }

            // 2) Attempt a "Structural Material" check if we still have nothing
            Parameter structuralMaterial = element.get_Parameter(BuiltInParameter.STRUCTURAL_MATERIAL_PARAM);
            // Only a material id that resolves to a Material returns here; an unset parameter
            // falls through to the next source.
            if (structuralMaterial != null)
            {
                ElementId matId = structuralMaterial.AsElementId();
                Material mat = doc.GetElement(matId) as Material;
                if (mat != null) return mat.Name;
            }

            // 3) If it is a FamilyInstance, maybe check the family symbol's parameters for a material
            if (element is FamilyInstance familyInstance)
            {
                FamilySymbol symbol = familyInstance.Symbol;
                if (symbol != null)
                {
                    Parameter symbolMaterialParam = symbol.LookupParameter("Material");
                    if (symbolMaterialParam != null && symbolMaterialParam.HasValue)
                    {
                        return symbolMaterialParam.AsString();
                    }
                }
            }

            // 1) If the door is hosted in a curtain panel, retrieve the “Material” from the curtain panel
            if (element.Category != null && element.Category.Name == "Doors")
            {
                // The category test compares display names, not BuiltInCategory values. The host
                // is read only for doors, and its material is used only when the host is a curtain
                // panel.
                var doorInstance = element as FamilyInstance;
                if (doorInstance != null)
                {
                    // Attempt to get the host element (curtain panel)
                    Element hostElement = doc.GetElement(doorInstance.Host?.Id);
                    if (hostElement != null)
                    {
                        // If the host is a curtain panel, get its Material parameter
                        if (hostElement.Category.Name== "Curtain Panels")
                        {
                            Parameter curtainPanelMaterialParam = hostElement.LookupParameter("Material");
                            if (curtainPanelMaterialParam != null && curtainPanelMaterialParam.HasValue)
                            {
                                return curtainPanelMaterialParam.AsString();
                            }
                        }
                    }
                }
            }

            // Only solids nested in geometry instances are searched, using default Options, so
            // solids stored directly in the element's geometry are not examined.
            Options geomOptions = new Options();
            GeometryElement geomElement = element.get_Geometry(geomOptions);
            if (geomElement != null)
            {
                foreach (GeometryObject geomObj in geomElement)
                {
                    GeometryInstance geomInstance = geomObj as GeometryInstance;
                    if (geomInstance != null)
                    {
                        foreach (GeometryObject instanceGeomObj in geomInstance.GetInstanceGeometry())
                        {
                            Solid solid = instanceGeomObj as Solid;

                            // a) the solid should exist and have at least one face
                            if (solid != null && solid.Faces.Size > 0)
                            {
                                // Returns the first face whose material id resolves to a Material;
                                // faces without one are passed over.
                                foreach(Face face in solid.Faces)
                                {
                                    ElementId materialId=face.MaterialElementId;
                                    Material geoMaterial=doc.GetElement(materialId) as Material;
                                    if (geoMaterial!=null) return geoMaterial.Name;
                                }
                            }
                        }
                    }
                }
            }

            // 4) Fallback:
            if (element.Category.Name == "Walls")
            {
                // If we assume exterior walls vs. interior walls by name
                if (element.Name.Contains("Exterior"))
                {
                    // Contains is case-sensitive, so a wall named with lower-case "exterior" falls
                    // through to the PrimaryStructure default.
                    return defaultMaterials["ExteriorWalls"];
                }
                else
                {
                    return defaultMaterials["PrimaryStructure"];
                }
            }
            else if (element.Category.Name == "Floors" || element.Category.Name == "Roofs")
            {
                // e.g. "Concrete Floors and Roofs"
                return defaultMaterials["FloorsAndRoofs"];
            }

            // Categories other than walls, floors and roofs end here when no material was found
            // anywhere.
            return "N/A";
        }

        /// <summary>
        /// Returns the value of the first type parameter, in the Parameters set's enumeration
        /// order, whose name contains "material" in any case and that has a value. That first match
        /// decides the result even when its value reads as empty or zero, which gives an empty
        /// string without trying later parameters. A null type, or no match, also gives an empty
        /// string.
        /// </summary>
        public string TryGetTypeParameterValue(ElementType elementType)
        {
            if (elementType == null) return string.Empty;

            foreach (Parameter parameter in elementType.Parameters)
            {
                if (
                    parameter.Definition.Name.IndexOf("Material", StringComparison.OrdinalIgnoreCase) >= 0
                    && parameter.HasValue)
                {
                    // 3) Retrieve value depending on storage type
                    switch (parameter.StorageType)
                    {
                        case StorageType.String:
                            return string.IsNullOrEmpty(parameter.AsString()) ? string.Empty : parameter.AsString();

                        case StorageType.Integer:
                            int intValue = parameter.AsInteger();
                            return (intValue == 0) ? string.Empty : intValue.ToString();

                        case StorageType.Double:
                            double doubleValue = parameter.AsDouble();
                            return (doubleValue == 0.0) ? string.Empty : doubleValue.ToString();

                        case StorageType.ElementId:
                            ElementId idValue = parameter.AsElementId();
                            if (idValue == ElementId.InvalidElementId) return string.Empty;

                            Element referencedElement = elementType.Document.GetElement(idValue);
                            return referencedElement?.Name ?? string.Empty;

                        default:
                            return "Unknown parameter type.";
                    }
                }
            }

            // 4) If no match or it's empty, return a fallback
            return string.Empty;
        }


        /// <summary>
        /// Reports how filled a category is as a code: 2 when the category has no placed elements
        /// of its expected class, 0 as soon as one element lacks the parameter or holds an empty
        /// string, and 1 when every element has it. Only text parameters are checked for emptiness,
        /// so a non-text parameter counts as filled whenever it exists. For example, five doors
        /// where one has an empty LineItem give 0.
        /// </summary>
        public static int DoesParameterExist(Document doc, BuiltInCategory builtInCategory, string parameterName)
        {
            var expectedClass = GetExpectedClassForCategory(builtInCategory);
            if (expectedClass == null)
                return 3; // or skip category

            var elements = new FilteredElementCollector(doc)
                .OfCategory(builtInCategory)
                .WhereElementIsNotElementType()
                .Where(e => expectedClass.IsAssignableFrom(e.GetType()))
                .ToList();

            if (elements.Count == 0) return 2; // No elements to check

            foreach (var element in elements)
            {
                Parameter param = element.LookupParameter(parameterName);
                if (param == null ||
                    (param.StorageType == StorageType.String && string.IsNullOrEmpty(param.AsString())))
                {
                    return 0; // Parameter missing or empty
                }
            }

            return 1; // All elements have the parameter populated
        }

    }
}
