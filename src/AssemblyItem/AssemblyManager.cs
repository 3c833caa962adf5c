/*
 * Stores a list of assembly components for a Revit element type as JSON text in the
 * "AssemblyLineItems" parameter of an assembly instance, and reads it back. CreateOrUpdateAssembly
 * looks for an assembly that holds an instance of the type. If one is found, only its parameter is
 * rewritten; if not, every placed instance of the type is first grouped into a new assembly.
 * Before each write, the parameter's binding to the Assemblies category is checked against a
 * shared parameter file kept beside the add-in, and SharedParam is asked to create the parameter
 * when no such binding is found. LoadAssemblyComponents reads the same four string fields back,
 * and errors go to debug output instead of reaching the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using BelveTia.Views;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BelveTia.AssemblyItem
{
    public class AssemblyManager
    {
        /// <summary>
        /// Every lookup and change goes through this document. Creating assemblies and setting
        /// parameters need an open Revit transaction, and this class starts none, so the caller
        /// must provide one.
        /// </summary>
        private readonly Document _doc;

        public AssemblyManager(Document doc)
        {
            _doc = doc;
        }

        /// <summary>
        /// A null type or a null or empty component list returns at once, so an empty list can
        /// never clear data that is already stored.
        /// </summary>
        public void CreateOrUpdateAssembly(ElementType elementType, List<AssemblyComponentItem> assemblyComponents)
        {
            if (elementType == null || assemblyComponents == null || assemblyComponents.Count == 0)
                return;

            try
            {
                // Check if an assembly already exists for this element type
                AssemblyInstance existingAssembly = FindExistingAssembly(elementType);
                
                // When an assembly is found, its members are left unchanged, so instances placed
                // since it was made are not added to it.
                if (existingAssembly != null)
                {
                    // Update existing assembly parameters
                    UpdateAssemblyParameters(existingAssembly, assemblyComponents);
                }
                else
                {
                    // Create a new assembly instance
                    CreateNewAssembly(elementType, assemblyComponents);
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error in CreateOrUpdateAssembly: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns the first assembly, in collector order, that has at least one member of the
        /// given type. An assembly that mixes types therefore matches each of its types. Returns
        /// null when nothing matches or the search throws.
        /// </summary>
        private AssemblyInstance FindExistingAssembly(ElementType elementType)
        {
            try
            {
                // Get all assembly instances
                var assemblies = new FilteredElementCollector(_doc)
                    .OfClass(typeof(AssemblyInstance))
                    .Cast<AssemblyInstance>();

                // Find the one that contains elements of this type
                foreach (var assembly in assemblies)
                {
                    var memberIds = assembly.GetMemberIds();
                    foreach (var memberId in memberIds)
                    {
                        var member = _doc.GetElement(memberId);
                        // Comparing type ids rather than names ties the match to this exact type.
                        if (member != null && member.GetTypeId() == elementType.Id)
                        {
                            return assembly;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error in FindExistingAssembly: {ex.Message}");
            }
            
            return null;
        }

        /// <summary>
        /// The category id is cast to BuiltInCategory, so the collector narrows to the type's
        /// category before filtering by type id. For example, a type with three placed instances
        /// yields an assembly of those three. With none placed, nothing is created and the
        /// components are not stored anywhere.
        /// </summary>
        private void CreateNewAssembly(ElementType elementType, List<AssemblyComponentItem> assemblyComponents)
        {
            // Get all instances of this element type
            var instances = new FilteredElementCollector(_doc)
                .OfCategory((BuiltInCategory)elementType.Category.Id.Value)
                .WhereElementIsNotElementType()
                .Cast<Element>()
                .Where(e => e.GetTypeId() == elementType.Id)
                .ToList();

            // AssemblyInstance.Create needs at least one element, so the method stops here when
            // the type has no instances.
            if (instances.Count == 0)
                return;

            // Use all instances to create the assembly
            var elementIds = instances.Select(e => e.Id).ToList();
            
            var firstElement = instances.First();
            // Every instance shares the type's category, so taking the naming category from the
            // first one stands for all of them.
            var assembly = AssemblyInstance.Create(_doc, elementIds, firstElement.Category.Id);
            
            // A failure while setting parameters is only logged, and the new assembly stays in the
            // document without component data.
            if (assembly != null)
            {
                try
                {
                    // Update parameters with component data
                    UpdateAssemblyParameters(assembly, assemblyComponents);
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine($"Warning - Could not set assembly parameters: {ex.Message}");
                }
            }
        }
        
        /// <summary>
        /// Each call replaces the whole stored value, for example
        /// [{"Function":"F","Material":"M","LineItemId":"1","LineItemName":"N"}], so components
        /// left out of the list are dropped.
        /// </summary>
        private void UpdateAssemblyParameters(AssemblyInstance assembly, List<AssemblyComponentItem> assemblyComponents)
        {
            try
            {
                // First, ensure the shared parameters exist
                EnsureAssemblyParametersExist();
                
                // Create JSON string of assembly components with material, function, and line item data
                var componentsData = assemblyComponents.Select(comp => new
                {
                    Function = comp.Function,
                    Material = comp.Material,
                    LineItemId = comp.LineItemId,
                    LineItemName = comp.LineItemName
                }).ToList();

                string serializedData = JsonConvert.SerializeObject(componentsData);
                
                // Try to set parameter
                var assemblyLineItemsParam = assembly.LookupParameter("AssemblyLineItems");
                // If the parameter is still not bound to assemblies, the value is silently not
                // stored.
                if (assemblyLineItemsParam != null)
                {
                    assemblyLineItemsParam.Set(serializedData);
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error updating assembly parameters: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Looks up the "AssemblyLineItems" definition in group "Norvaza" of the add-in's own
        /// shared parameter file. It then asks whether the document's binding map holds an instance
        /// binding for that definition that includes the Assemblies category.
        /// </summary>
        private void EnsureAssemblyParametersExist()
        {
            try
            {
                // Check if the Assemblies category exists
                Category category = Category.GetCategory(_doc, BuiltInCategory.OST_Assemblies);
                if (category == null)
                    return;

                // Try to check if the parameter exists in the shared parameter file
                BindingMap bindingMap = _doc.ParameterBindings;
                bool parameterExists = false;
                // The shared parameter file is an application-wide setting: the user's own is put
                // back once the check is done.
                string previousSharedParamFile = _doc.Application.SharedParametersFilename;
                
                try
                {
                    // Access shared parameter file
                    var app = _doc.Application;
                    string addinDirectory = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                    // The file path is resolved from the folder of the running add-in assembly,
                    // not from the current working directory.
                    string sharedParamFilePath = Path.Combine(addinDirectory, "Resources", "NorvazaSP.txt");
                    
                    // Set the shared parameter file to our custom file
                    app.SharedParametersFilename = sharedParamFilePath;
                    
                    // Open the definition file
                    DefinitionFile definitionFile = app.OpenSharedParameterFile();
                    if (definitionFile != null)
                    {
                        DefinitionGroup group = definitionFile.Groups["Norvaza"];
                        if (group != null)
                        {
                            Definition definition = group.Definitions["AssemblyLineItems"];
                            if (definition != null)
                            {
                                // Check if the parameter is bound to the Assemblies category
                                Binding binding = bindingMap[definition];
                                if (binding is InstanceBinding instanceBinding)
                                {
                                    // Only an instance binding counts, and the Assemblies category
                                    // is matched by comparing its id value with the built-in enum
                                    // value.
                                    parameterExists = instanceBinding.Categories.Cast<Category>().Any(c => c.Id.Value == (long)BuiltInCategory.OST_Assemblies);
                                }
                            }
                        }
                    }
                }
                catch
                {
                    // If we fail to check, assume it doesn't exist
                    parameterExists = false;
                }
                finally
                {
                    // Runs whether or not the check succeeded, so a missing file or group still
                    // puts the user's setting back.
                    _doc.Application.SharedParametersFilename = previousSharedParamFile;
                }
                
                // If parameter doesn't exist, create it
                if (!parameterExists)
                {
                    // This also runs when the check itself failed, for example because the file
                    // could not be opened.
                    CreateAssemblyParameter();
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error ensuring assembly parameters exist: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Asks SharedParam to set up exactly one parameter name for exactly one category. Any
        /// exception from it is logged and not passed on.
        /// </summary>
        private void CreateAssemblyParameter()
        {
            try
            {
                var sharedParam = new SharedParam();
                
                // Define parameters to create
                var paramNames = new List<string> { "AssemblyLineItems" };
                
                // Create parameters in the Assemblies category
                var categories = new List<BuiltInCategory> { BuiltInCategory.OST_Assemblies };
                
                // Initialize the shared parameters
                sharedParam.InitializeSharedParameters(_doc, paramNames, categories);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error creating assembly parameter: {ex.Message}");
            }
        }

        /// <summary>
        /// Reads back the JSON written by UpdateAssemblyParameters. It returns an empty list when
        /// there is no assembly for the type, no parameter, an empty value, or invalid JSON.
        /// </summary>
        public List<AssemblyComponentItem> LoadAssemblyComponents(ElementType elementType)
        {
            var components = new List<AssemblyComponentItem>();
            
            try
            {
                AssemblyInstance assembly = FindExistingAssembly(elementType);
                if (assembly == null)
                    return components;
                
                // Get serialized component data
                var assemblyLineItemsParam = assembly.LookupParameter("AssemblyLineItems");
                if (assemblyLineItemsParam == null)
                    return components;
                
                string serializedData = assemblyLineItemsParam.AsString();
                if (string.IsNullOrEmpty(serializedData))
                    return components;
                
                // Deserialize the assembly component data using Newtonsoft.Json
                var componentsData = JsonConvert.DeserializeObject<List<JObject>>(serializedData);
                
                // A stored value of "null" deserializes to a null list. The loop then throws, and
                // the catch returns the empty list.
                foreach (var data in componentsData)
                {
                    // Create a new component
                    var component = new AssemblyComponentItem
                    {
                        Function = data["Function"]?.ToString() ?? "",
                        Material = data["Material"]?.ToString() ?? "",
                        LineItemId = data["LineItemId"]?.ToString() ?? "",
                        LineItemName = data["LineItemName"]?.ToString() ?? ""
                    };
                    
                    components.Add(component);
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error loading assembly components: {ex.Message}");
            }
            
            return components;
        }
    }
}
