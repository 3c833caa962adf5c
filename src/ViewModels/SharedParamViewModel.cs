/*
 * Lists one category's family types in Items, each with its material and the values of four shared
 * parameters read from the model. Types in assembly categories also get their layers.
 * BuildRequestItems and ApplyResults send the rows to LineItemMatchService and put each result
 * back by its row and layer position, and SaveAsync hands the rows to a handler run through a
 * Revit external event before merging them into JSON mapping files. PropertyChanged handlers
 * attached to each row mark a hand-edited line item as the user's own and set Unsaved, while the
 * _applying flag keeps match results from counting as hand edits. LoadCategory has to run first,
 * because matching and saving both work on Items and SelectedCategory.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BelveTia.AssemblyItem;
using BelveTia.Services;
using BelveTia.Utilities;
using BelveTia.Views;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using static BelveTia.Models.RequestMatchClient;

namespace BelveTia.ViewModels
{
    /// <summary>
    /// Categories tab: lists a category's types with their material and Norvaza parameters,
    /// matches them (and the layers of walls, floors and roofs) to line items through the
    /// service, and saves the choice into the model through Norvaza2RevitHandler and into the
    /// mapping files that JsonProcessor and JsonCollapse read. The external event is created
    /// here, while the window is built inside Revit's API context.
    /// </summary>
    public class SharedParamViewModel : ViewModelBase
    {
        /// <summary>
        /// The same four names are read from each type in LoadCategory and handed to the save
        /// handler.
        /// </summary>
        public static readonly List<string> SharedParamNames = new List<string> { "MasterFormat", "LineItem", "LineItemName", "Description" };
        /// <summary>
        /// Types of these categories get expandable rows with layers, and only these categories get
        /// their own assembly mapping file on save.
        /// </summary>
        private static readonly BuiltInCategory[] AssemblyCategories = ModelFileGenerator.AssemblyCategories;

        private readonly Norvaza2RevitHandler _handler = new Norvaza2RevitHandler();
        private readonly ExternalEvent _event;
        /// <summary>
        /// Set by hand edits and applied matches. Cleared by LoadCategory and by a successful save.
        /// </summary>
        private bool _unsaved;
        /// <summary>
        /// True only while ApplyResults is running, so that OnEdited ignores the changes it makes.
        /// </summary>
        private bool _applying;
        private string _statusMessage = string.Empty;

        public SharedParamViewModel()
        {
            _event = ExternalEvent.Create(_handler);
            RefreshGroups();
        }

        public ObservableCollection<ParameterGroupItem> ParameterGroups { get; } = new ObservableCollection<ParameterGroupItem>();
        public ObservableCollection<SharedParameterItem> Items { get; } = new ObservableCollection<SharedParameterItem>();
        public BuiltInCategory? SelectedCategory { get; private set; }
        public bool Unsaved { get => _unsaved; set => SetField(ref _unsaved, value); }
        public string StatusMessage { get => _statusMessage; set => SetField(ref _statusMessage, value); }

        /// <summary>
        /// An empty string when no project name is known.
        /// </summary>
        private static string Project => UserData.Current_project_name ?? string.Empty;

        /// <summary>One group per category, alphabetical as GetCategoriesCompletionStatus orders its statuses.</summary>
        public void RefreshGroups()
        {
            // Without a document nothing is refreshed, and any groups built earlier stay as they
            // are.
            if (UserData.Current_doc == null) return;
            // Groups are paired with statuses by position, so both lists must follow the same
            // alphabetical order of the enum names.
            var categories = UserData.Categories.OrderBy(c => c.ToString()).ToList();
            var statuses = SharedParam.GetCategoriesCompletionStatus();
            for (int i = 0; i < categories.Count; i++)
            {
                // Groups are added only when missing and never replaced, so existing objects and a
                // combo box selection on them survive a refresh. Groups beyond the category count
                // are left untouched.
                if (ParameterGroups.Count <= i) ParameterGroups.Add(new ParameterGroupItem { BaseText = categories[i].ToString().Replace("OST_", "") });
                var group = ParameterGroups[i];
                group.CompletionStatus = statuses[i];
                // Status 1 adds "(complete)", status 2 adds "(no elements)", and any other value
                // adds nothing, so OST_Doors with status 1 shows "Doors (complete)".
                group.DisplayText = group.BaseText + (statuses[i] == 1 ? " (complete)" : statuses[i] == 2 ? " (no elements)" : "");
            }
        }

        /// <summary>The default materials of the project's construction type, for GetMaterialParameter.</summary>
        public static Dictionary<string, string> DefaultMaterials(string constructionType)
        {
            // The array order matters: index 0 is exterior walls, 1 primary structure, and 2
            // floors and roofs. Any unlisted string, null included, falls to the last set.
            string[] m = constructionType switch
            {
                "Type I (Fire-Resistive)" => new[] { "Cast-in-Place Concrete", "Reinforced Concrete", "Concrete Floors and Roofs" },
                "Type II (Non-Combustible)" => new[] { "Metal Panel", "Structural Steel", "Steel Deck with Concrete" },
                "Type III (Ordinary)" => new[] { "Brick Masonry", "Wood Framing", "Wood Joists" },
                "Type IV (Heavy Timber)" => new[] { "Heavy Timber", "Heavy Timber", "Heavy Timber Decking" },
                _ => new[] { "Wood Stud Framing", "Wood Framing", "Wood Joists and Rafters" },
            };
            return new Dictionary<string, string> { ["ExteriorWalls"] = m[0], ["PrimaryStructure"] = m[1], ["FloorsAndRoofs"] = m[2] };
        }

        /// <summary>Lists the category's types with their material and the values already in the model.</summary>
        public void LoadCategory(BuiltInCategory category)
        {
            Document doc = UserData.Current_doc;
            var sharedParam = new SharedParam();
            // The construction type saved for the project picks the default materials that
            // GetMaterialParameter receives.
            var defaults = DefaultMaterials(DataSaver.GetConstructionType(Project));
            SelectedCategory = category;
            Items.Clear();
            foreach (var familyType in sharedParam.GetFamiliesAndTypes(category))
            {
                var elementType = doc.GetElement(familyType.Element.GetTypeId()) as ElementType;
                // Only assembly categories get an expandable row, with its components loaded at
                // once.
                SharedParameterItem item = AssemblyCategories.Contains(category)
                    ? new ExpandableSharedParameterItem { AssemblyComponents = new ObservableCollection<AssemblyComponentItem>(LoadComponents(doc, elementType)) }
                    : new SharedParameterItem();
                item.Category = category.ToString().Replace("OST_", "");
                item.FamilyName = familyType.FamilyName;
                item.TypeName = familyType.TypeName;
                item.Material = sharedParam.GetMaterialParameter(category, familyType, defaults);
                // LookupParameter gives null when the element lacks the parameter, and the
                // null-conditional turns that into a null value rather than an exception.
                item.MasterFormat = familyType.Element.LookupParameter("MasterFormat")?.AsString();
                item.LineItem = familyType.Element.LookupParameter("LineItem")?.AsString();
                item.LineItemName = familyType.Element.LookupParameter("LineItemName")?.AsString();
                item.Description = familyType.Element.LookupParameter("Description")?.AsString();
                // Handlers are attached only after the values are filled in, so loading from the
                // model does not count as a hand edit.
                Watch(item);
                Items.Add(item);
            }
            // The rows now match the model, so nothing is pending.
            Unsaved = false;
        }

        /// <summary>The components saved on the type's assembly, else the layers of its compound structure.</summary>
        private static List<AssemblyComponentItem> LoadComponents(Document doc, ElementType elementType)
        {
            // Components already saved on the type win. Otherwise the compound-structure layers
            // are used, with only Function and Material filled in and no line item yet.
            var saved = new AssemblyManager(doc).LoadAssemblyComponents(elementType);
            if (saved.Count > 0) return saved;
            return new AssemblyTemplateBuilder(doc).GetAssemblies(elementType)
                .Select(layer => new AssemblyComponentItem { Function = layer.Function, Material = layer.Material })
                .ToList();
        }

        /// <summary>A line item changed by hand, not by a match, is the user's own.</summary>
        private void Watch(SharedParameterItem item)
        {
            // Only LineItem on a type and LineItemId on a component count as a hand edit, not unit
            // or cost changes. Each closure captures its own row, and components added after this
            // call get no handler.
            item.PropertyChanged += (s, e) => OnEdited(e, nameof(SharedParameterItem.LineItem), () => item.IsUserAssigned = true);
            foreach (var component in (item as ExpandableSharedParameterItem)?.AssemblyComponents ?? new ObservableCollection<AssemblyComponentItem>())
                component.PropertyChanged += (s, e) => OnEdited(e, nameof(AssemblyComponentItem.LineItemId), () => component.IsUserAssigned = true);
        }

        private void OnEdited(PropertyChangedEventArgs e, string lineItemProperty, Action markUser)
        {
            // Changes made while ApplyResults runs, or to other properties, are ignored.
            if (_applying || e.PropertyName != lineItemProperty) return;
            markUser();
            Unsaved = true;
        }

        /// <summary>One request per type, and one per assembly component, each carrying the indexes that its result comes back to.</summary>
        public List<LineItemMatchService.MatchRequestItem> BuildRequestItems()
        {
            // A type's request carries only its row index, while each component's request carries
            // the row index and its layer index. For two types where the first has three layers,
            // the result is five requests: (0), (0,0), (0,1), (0,2), (1). Component payloads carry
            // just the category, material and function.
            var requests = new List<LineItemMatchService.MatchRequestItem>();
            for (int i = 0; i < Items.Count; i++)
            {
                var item = Items[i];
                requests.Add(new LineItemMatchService.MatchRequestItem
                {
                    SharedParamIndex = i,
                    Payload = new ReceiveMatchItem { Category = item.Category, FamilyName = item.FamilyName, TypeName = item.TypeName, Material = item.Material, Description = item.Description },
                });
                var components = (item as ExpandableSharedParameterItem)?.AssemblyComponents;
                for (int j = 0; j < (components?.Count ?? 0); j++)
                {
                    requests.Add(new LineItemMatchService.MatchRequestItem
                    {
                        SharedParamIndex = i,
                        AssemblyIndex = j,
                        Payload = new ReceiveMatchItem { Category = item.Category, Material = components[j].Material, Function = components[j].Function },
                    });
                }
            }
            return requests;
        }

        /// <summary>Puts each result on the type or component that its indexes name.</summary>
        public void ApplyResults(IEnumerable<LineItemMatchService.MatchResult> results)
        {
            // The flag is cleared in finally, so an exception partway through does not leave later
            // hand edits ignored.
            _applying = true;
            try
            {
                foreach (var result in results)
                {
                    // The indexes are positions in Items as BuildRequestItems saw them, so Items
                    // must not be reloaded between building the requests and applying the results.
                    var item = Items[result.SharedParamIndex];
                    if (result.AssemblyIndex is int j)
                    {
                        // Only requests from expandable rows carry an AssemblyIndex, which is what
                        // this cast relies on.
                        var component = ((ExpandableSharedParameterItem)item).AssemblyComponents[j];
                        component.LineItemId = result.LineItem;
                        component.LineItemName = result.LineItemName;
                        component.Unit = result.Unit;
                        component.UnitCost = result.UnitCost;
                        component.Confidence = result.Confidence;
                        // Marks the value as matched. OnEdited, silenced by _applying, cannot flip
                        // it back.
                        component.IsUserAssigned = false;
                        continue;
                    }
                    item.LineItem = result.LineItem;
                    item.LineItemName = result.LineItemName;
                    item.Unit = result.Unit;
                    item.UnitCost = result.UnitCost;
                    item.Confidence = result.Confidence;
                    item.MasterFormat = result.MasterFormat;
                    item.IsUserAssigned = false;
                }
                // Unsaved is raised even when no result came back.
                Unsaved = true;
            }
            finally
            {
                _applying = false;
            }
        }

        public async Task MatchAsync(IProgress<(int statusCode, int debugInfo)> progress = null)
        {
            // The project's saved zip code is passed through ZipcodeMapper before being sent.
            string zipcode = ZipcodeMapper.GetBestZipcode(DataSaver.GetZipCode(Project));
            StatusMessage = "Matching...";
            try
            {
                // The requests are built from Items at the moment of the call. Any exception from
                // the service or from ApplyResults becomes the status message and is not rethrown.
                ApplyResults(await new LineItemMatchService().MatchAsync(zipcode, BuildRequestItems(), progress));
                StatusMessage = string.Empty;
            }
            catch (Exception ex)
            {
                StatusMessage = "Matching failed: " + ex.Message;
            }
        }

        /// <summary>Writes the items into the model, then the mapping files, and refreshes the statuses.</summary>
        public async Task<bool> SaveAsync()
        {
            // With no category loaded, no event is raised and false is returned.
            if (SelectedCategory == null) return false;
            // The handler runs later in Revit's context and reads these fields then, so they must
            // all be set before Raise. Items is the live collection, not a copy.
            _handler.Doc = UserData.Current_doc;
            _handler.Category = SelectedCategory.Value;
            _handler.SharedParamNames = SharedParamNames;
            _handler.Items = Items;
            _handler.CompletionSource = new TaskCompletionSource<bool>();
            _event.Raise();
            // When the handler reports failure, no file is written and Unsaved stays as it was.
            if (!await _handler.CompletionSource.Task) return false;

            // The files are written only after the model holds the values. Then the statuses are
            // recomputed and other listeners are told.
            WriteMappingFiles();
            Unsaved = false;
            RefreshGroups();
            UserData.RaiseCategoriesCompletionChanged();
            return true;
        }

        /// <summary>
        /// Norvaza_LineItem_Unit_Mapping.json (line item to unit), Norvaza_MainItem_LineItem_Mapping.json
        /// ("Family_Type" to the line item) and {Category}AssemblyLineItems.json (the layers' line
        /// items of this category's types), in UserData.SchedulePath.Json.
        /// </summary>
        public void WriteMappingFiles()
        {
            string folder = UserData.SchedulePath.Json;
            string unitPath = Path.Combine(folder, "Norvaza_LineItem_Unit_Mapping.json");
            string mainPath = Path.Combine(folder, "Norvaza_MainItem_LineItem_Mapping.json");
            // Existing files are read and merged, so entries from other categories survive. A
            // missing file starts empty.
            var units = File.Exists(unitPath) ? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(unitPath)) : new Dictionary<string, string>();
            var main = File.Exists(mainPath) ? JObject.Parse(File.ReadAllText(mainPath)) : new JObject();

            foreach (var item in Items)
            {
                // A row without a line item writes nothing, and any entry it had in the file
                // stays.
                if (!string.IsNullOrEmpty(item.LineItem))
                {
                    // The key joins family and type with an underscore, so "Basic Wall" and
                    // "Generic 200" give "Basic Wall_Generic 200". The same key from any category
                    // overwrites the earlier entry.
                    main[$"{item.FamilyName}_{item.TypeName}"] = JObject.FromObject(new { LineItemId = item.LineItem, item.LineItemName, item.MasterFormat, item.Category });
                    // Units are keyed by line item, so the last row that carries a given line item
                    // sets its unit.
                    if (!string.IsNullOrEmpty(item.Unit)) units[item.LineItem] = item.Unit;
                }
                foreach (var component in (item as ExpandableSharedParameterItem)?.AssemblyComponents ?? new ObservableCollection<AssemblyComponentItem>())
                    if (!string.IsNullOrEmpty(component.LineItemId) && !string.IsNullOrEmpty(component.Unit)) units[component.LineItemId] = component.Unit;
            }
            File.WriteAllText(unitPath, JsonConvert.SerializeObject(units, Formatting.Indented));
            File.WriteAllText(mainPath, main.ToString());

            // The assembly file is written only for assembly categories and is replaced whole, not
            // merged: OST_Walls gives WallsAssemblyLineItems.json.
            if (SelectedCategory is BuiltInCategory category && AssemblyCategories.Contains(category))
            {
                var assemblies = Items.OfType<ExpandableSharedParameterItem>().Select(item => new
                {
                    item.FamilyName,
                    item.TypeName,
                    item.LineItem,
                    AssemblyLineItems = (item.AssemblyComponents ?? new ObservableCollection<AssemblyComponentItem>())
                        .Select(c => new { c.Function, c.Material, LineItem = c.LineItemId }).ToList(),
                });
                File.WriteAllText(Path.Combine(folder, category.ToString().Replace("OST_", "") + "AssemblyLineItems.json"), JsonConvert.SerializeObject(assemblies, Formatting.Indented));
            }
        }
    }
}
