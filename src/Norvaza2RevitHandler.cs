using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BelveTia;
using BelveTia.Views;
using BelveTia.AssemblyItem;

/// <summary>
/// Runs on Revit's external-event thread so the document can be changed; the caller fills the
/// properties before raising the event and may await CompletionSource or get OnExecutionComplete.
/// </summary>
public class Norvaza2RevitHandler : IExternalEventHandler
{
    #region User Inputs
    // Names of the shared parameters to be added
    public List<string> SharedParamNames { get; set; }
    #endregion

    #region Inputs for each Schedule category
    public BuiltInCategory Category { get; set; }

    public Document Doc { get; set; }

    public ObservableCollection<BelveTia.Views.SharedParameterItem> Items { get; set;}

    // Callback action to execute when external event completes
    public System.Action OnExecutionComplete { get; set; }

    // TaskCompletionSource to signal completion of the external event
    public TaskCompletionSource<bool> CompletionSource { get; set; }
    #endregion

    #region External Event - Set and add shared params to Schedules (main func)
    // Main External Event
    // Adds shared parameter by Categories
    public void Execute(UIApplication app)
    {
        // Cleared when an item fails to be written, so that the caller learns of it.
        bool allItemsWritten = true;
        // Ensure completion callback is called even if execution is cancelled
        try
        {
            // Any missing input ends the run before a transaction opens, so nothing in the model
            // changes; OnExecutionComplete still fires through the finally block.
            if ((Doc == null) || SharedParamNames == null || SharedParamNames.Count == 0 || Items == null)
            {
                TaskDialog.Show("Error", "Document, shared parameter names, or data items are not valid.");
                CompletionSource?.SetResult(false);
                return;
            }

            // Start transaction group
            using (TransactionGroup tg = new TransactionGroup(Doc, "Ungroup and Bind Shared Parameter"))
            {
                // The group wraps the ungroup and bind transactions, but only the bind transaction
                // rolls back on failure; the ungrouping stays committed when the group is disposed
                // after an early return.
                tg.Start();

                // Create and start a transaction
                using (Transaction ungroupTransaction = new Transaction(Doc, "Ungroup Elements"))
                {
                    // Start the transaction
                    ungroupTransaction.Start();

                    // Find all group instances in the document
                    FilteredElementCollector groupCollector = new FilteredElementCollector(Doc)
                        .OfClass(typeof(Group));

                    // Ungroup each group instance; the groups are listed first, since ungrouping
                    // changes the element table that the collector reads.
                    foreach (Group group in groupCollector.Cast<Group>().ToList())
                    {
                        // Every group in the whole document is dissolved, not only those of
                        // Category, before any parameter values are written.
                        group.UngroupMembers();
                    }

                    // Commit the transaction
                    ungroupTransaction.Commit();
                }

                // Create and start a transaction
                using (Transaction t = new Transaction(Doc, "Bind Shared Parameter"))
                {
                    // Any exception from binding or collecting rolls back only this transaction,
                    // shows the message, and reports false.
                    try
                    {
                        // Start the transaction
                        t.Start();

                        // instance SP class
                        SharedParam spDef = new SharedParam();

                        // if existing, skip binding shared params 
                        int existingParam = SharedParam.DoesParameterExist(Doc, Category, "MasterFormat");
                        // Binding is skipped only when DoesParameterExist returns 1 for
                        // "MasterFormat" on Category; any other result rebinds all
                        // SharedParamNames across UserData.Categories.
                        if (existingParam != 1) // not existing param = 1
                        {
                            Debug.WriteLine("Loading Norvaza Shared Parameters");
                            // Add Bindings to the shared parameters
                            spDef.InitializeSharedParameters(Doc, this.SharedParamNames, UserData.Categories);
                        }

                        // Get all element types of the specified category
                        FilteredElementCollector collector = new FilteredElementCollector(Doc)
                            .OfCategory(this.Category)
                            .WhereElementIsElementType();
                        // Materialized once so each item's lookup does not re-run the collector.
                        var elementTypes = collector.Cast<ElementType>().ToList();
                        
                        // Get all element instances of the specified category
                        FilteredElementCollector elementCollector = new FilteredElementCollector(Doc)
                            .OfCategory(this.Category)
                            .WhereElementIsNotElementType();
                        
                        // Items with no matching family and type name are passed over without
                        // notice; when several types match, only the first is updated.
                        foreach (var item in Items)
                        {
                            // A failure on one item is noted so the remaining items are still
                            // written in the same transaction, and the run reports false.
                            try
                            {
                                // Find the corresponding element type based on the item's family and type
                                var elementType = elementTypes.FirstOrDefault(elementType =>
                                    elementType.FamilyName == item.FamilyName &&
                                    elementType.Name == item.TypeName);

                                // Values follow the order of SharedParamNames, so the first four
                                // names must be MasterFormat, line item, line item name and
                                // description; a null field is written as an empty string.
                                if (elementType != null)
                                {
                                    // Prepare the values to update, in the order of SharedParamNames
                                    List<string> values = new List<string> { 
                                        item.MasterFormat ?? "", 
                                        item.LineItem ?? "", 
                                        item.LineItemName ?? "", 
                                        item.Description ?? "" 
                                    };

                                    // Update the shared parameters for the element type
                                    spDef.UpdateSharedParameters(
                                        Doc, 
                                        SharedParamNames, 
                                        values, 
                                        elementType,
                                        elementCollector
                                    );

                                    // Check if this is an expandable item with assembly components
                                    if (item is ExpandableSharedParameterItem expandableItem && 
                                        expandableItem.AssemblyComponents != null && 
                                        expandableItem.AssemblyComponents.Count > 0)
                                    {
                                        // Create or update the assembly with components
                                        var assemblyManager = new AssemblyManager(Doc);
                                        // Only items that carry at least one assembly component
                                        // build or update an assembly for their type.
                                        assemblyManager.CreateOrUpdateAssembly(
                                            elementType, 
                                            expandableItem.AssemblyComponents.ToList()
                                        );
                                        
                                        // Log saved assembly components for debugging
                                        foreach (var component in expandableItem.AssemblyComponents)
                                        {
                                            Debug.WriteLine($"  Saving assembly component - Function: {component.Function}, Material: {component.Material}, LineItemId: '{component.LineItemId}', LineItemName: '{component.LineItemName}'");
                                        }
                                        
                                        Debug.WriteLine("Created/Updated assembly for " + item.FamilyName + " - " + item.TypeName);
                                    }
                                }
                            }
                            catch
                            {
                                allItemsWritten = false;
                            }
                        }


                        // Commit the transaction
                        t.Commit();
                        // Logs the category name without its "OST_" prefix, e.g. OST_Walls becomes
                        // "Walls".
                        Debug.WriteLine("Updated " + this.Category.ToString().Replace("OST_", "") + " shared parameters.");
                    }
                    catch (Exception ex)
                    {
                        // Roll back if there was an issue
                        TaskDialog.Show("Error", ex.Message);
                        t.RollBack();

                        // Call completion callback with failure
                        CompletionSource?.SetResult(false);
                        // Returning here skips the success result below, so CompletionSource gets
                        // false exactly once.
                        return; // Exit to trigger finally block
                    }
                }

                tg.Commit();
            }
        }
        catch (Exception ex)
        {
            // A failure outside the bind transaction, such as while ungrouping, still completes
            // the caller's wait.
            TaskDialog.Show("Error", ex.Message);
            CompletionSource?.TrySetResult(false);
            return;
        }
        finally
        {
            // Always call the completion callback
            OnExecutionComplete?.Invoke();
        }

        // Call completion callback with success, or false when an item failed
        CompletionSource?.SetResult(allItemsWritten);
    }
    #endregion

    /// <summary>
    /// Revit uses this name to identify the handler.
    /// </summary>
    public string GetName() => "External Event Handler for Adding Shared Parameters";

    #region HasBindings - Check if existing shared parameters are bound
    // Returns true if bindings exist under the schedule
    public bool HasBindings()
    {
        // Find out which shared parameters are not bound
        var unboundParams = GetUnboundSharedParameters(Doc, SharedParamNames, UserData.Categories);
        // True only when every name in SharedParamNames is bound as an instance parameter to every
        // category in UserData.Categories.
        if (unboundParams.Count == 0)
        {
            Debug.WriteLine("All specified shared parameters are already bound to the required categories.");
            return true;
        }
        return false;
    }
    #endregion

    #region Get Shared Parameters
    // Returns shared parameters that are not bound based on inputted params and category
    private List<string> GetUnboundSharedParameters(
        Document doc,
        List<string> sharedParamNames,
        List<BuiltInCategory> categories)
    {
        var unboundParams = new List<string>();
        var bindings = doc.ParameterBindings;

        // inspect each element
        foreach (var param in sharedParamNames)
        {
            bool isBoundProp = false;

            // iterate through the SharedParams to verify its in place; enumerating the map
            // itself gives the bindings, its iterator's Key the definitions
            DefinitionBindingMapIterator iterator = bindings.ForwardIterator();
            while (iterator.MoveNext())
            {
                Definition definition = iterator.Key;
                // Matching is by definition name only, so any bound parameter of the same name
                // counts.
                if (definition != null && definition.Name == param)
                {
                    Binding assignedBinding = bindings[definition];
                    InstanceBinding instanceBinding = assignedBinding as InstanceBinding;

                    // Type bindings never count as bound, so a name bound only to types is
                    // reported unbound.
                    if (instanceBinding != null)
                    {
                        // true if all cat is bound
                        isBoundProp = categories.All(cat =>
                            instanceBinding.Categories.Cast<Autodesk.Revit.DB.Category>().Any(c => c.Id.Value == (int)cat));

                        // One binding that covers all categories is enough; others with the same
                        // name are not checked.
                        if (isBoundProp)
                            break;
                    }
                }
            }

            if (!isBoundProp)
            {
                unboundParams.Add(param);
            }
        }

        return unboundParams;
    }
    #endregion
}
