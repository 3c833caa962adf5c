/*
 * Tests of the categories workflow. They cover matching items to line items through
 * LineItemMatchService, loading, matching and saving a category through SharedParamViewModel, and
 * where each category's material comes from. Saving writes to both the model and the JSON mapping
 * files. Each test first calls TestEnvironment.Reset, and any test that reaches the matching
 * service signs in before the first request. Project settings are stored through DataSaver under
 * UserData.Current_project_name and must be set before the view model reads them.
 * UserData.CategoriesCompletionChanged is a static event, so the test that subscribes to it
 * unsubscribes in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using BelveTia;
using BelveTia.AssemblyItem;
using BelveTia.Models;
using BelveTia.Schedules;
using BelveTia.Services;
using BelveTia.ViewModels;
using BelveTia.Views;
using Newtonsoft.Json.Linq;
using Xunit;
using static BelveTia.Models.RequestMatchClient;

namespace BelveTia.Tests
{
    public class CategoriesTests
    {
        /// <summary>
        /// Implements IProgress directly instead of using Progress&lt;T&gt;, so Report runs on the
        /// caller's thread and every report is in Reports, in order, by the time MatchAsync
        /// returns.
        /// </summary>
        private sealed class Recorder : IProgress<(int statusCode, int debugInfo)>
        {
            public List<(int, int)> Reports { get; } = new List<(int, int)>();
            public void Report((int statusCode, int debugInfo) value) => Reports.Add(value);
        }

        [Fact]
        public async Task MatchAsync_PairsResultsBackByIndex_AndNormalisesMasterFormat()
        {
            TestEnvironment.Reset(withModel: false);
            await RequestHandler.SignIn(TestEnvironment.User, TestEnvironment.Password);
            // The request with SharedParamIndex 5 (family "xyzzy") gets no match. Results
            // therefore hold only indices 4 and 6, which shows they are paired back to requests by
            // SharedParamIndex rather than by position.
            var items = new[]
            {
                new LineItemMatchService.MatchRequestItem { SharedParamIndex = 4, Payload = new ReceiveMatchItem { FamilyName = "Single-Flush", TypeName = "wood door" } },
                new LineItemMatchService.MatchRequestItem { SharedParamIndex = 5, Payload = new ReceiveMatchItem { FamilyName = "xyzzy" } },
                new LineItemMatchService.MatchRequestItem { SharedParamIndex = 6, AssemblyIndex = 1, Payload = new ReceiveMatchItem { Material = "Gypsum Wall Board" } },
            };
            var progress = new Recorder();

            var results = await new LineItemMatchService().MatchAsync("10001", items, progress);

            Assert.Equal(new[] { 4, 6 }, results.Select(r => r.SharedParamIndex));
            Assert.Equal(new int?[] { null, 1 }, results.Select(r => r.AssemblyIndex));
            Assert.Equal(new[] { "LI-081400", "LI-092900" }, results.Select(r => r.LineItem));
            // The normalised MasterFormat is the line item's six digits split into pairs:
            // LI-081400 gives "08 14 00".
            Assert.Equal(new[] { "08 14 00", "09 29 00" }, results.Select(r => r.MasterFormat));
            Assert.All(results, r => Assert.InRange(r.Confidence.Value, 0.1, 10));
            // Exactly two progress reports are expected, in this order.
            Assert.Equal(new[] { (1, 0), (2, 3) }, progress.Reports);

            // A request still running when the time is up is given up with an exception.
            string requestId = await new RequestMatchClient().SubmitRequestAsync(new ReceiveMatchConfig(), new List<ReceiveMatchItem>());
            // An empty request is submitted only to get a request id. The wait is limited to 10
            // ms, so it throws TimeoutException while the request is still running.
            await Assert.ThrowsAsync<TimeoutException>(() => new StatusCheckClient().WaitForCompletionAsync(requestId, null, TimeSpan.FromMilliseconds(10), TimeSpan.Zero));

            // An empty list sends nothing: with the service unreachable it still answers.
            Environment.SetEnvironmentVariable("NORVAZA_SERVICE_URL", "http://127.0.0.1:9");
            Assert.Empty(await new LineItemMatchService().MatchAsync("10001", Array.Empty<LineItemMatchService.MatchRequestItem>(), null));
            // The same items that matched above now throw, so the service address is read after
            // the variable changed, at construction or at call time.
            await Assert.ThrowsAnyAsync<Exception>(() => new LineItemMatchService().MatchAsync("10001", items, null));
        }

        [Fact]
        public async Task Categories_MatchAndSave_WriteTheModelAndTheMappingFiles()
        {
            Document doc = TestEnvironment.Reset();
            await RequestHandler.SignIn(TestEnvironment.User, TestEnvironment.Password);
            // The zip code is stored for the current project name before the view model is
            // created.
            DataSaver.SetZipCode(UserData.Current_project_name, "10010");
            int completionChanges = 0;
            // Counts raises of the static completion event; it is removed in finally so later
            // tests don't increment this counter.
            Action onChange = () => completionChanges++;
            UserData.CategoriesCompletionChanged += onChange;
            try
            {
                var vm = new SharedParamViewModel();
                // One parameter group per entry in UserData.Categories.
                Assert.Equal(UserData.Categories.Count, vm.ParameterGroups.Count);
                var walls = vm.ParameterGroups.Single(g => g.BaseText == "Walls");
                Assert.Equal(0, walls.CompletionStatus);
                // Windows are disabled; the model built by SampleModel.Build has no windows.
                Assert.True(vm.ParameterGroups.Single(g => g.BaseText == "Windows").IsDisabled);

                vm.LoadCategory(BuiltInCategory.OST_Walls);
                // Both walls share one wall type, so they load as a single item. Its material is
                // the structure layer's "Wood Stud", not the first layer's gypsum finish.
                var item = Assert.IsType<ExpandableSharedParameterItem>(Assert.Single(vm.Items));
                Assert.Equal("Wood Stud", item.Material);
                Assert.Equal(new[] { "Finish1", "Structure", "Finish2" }, item.AssemblyComponents.Select(c => c.Function));

                await vm.MatchAsync();
                Assert.Equal("", vm.StatusMessage);
                Assert.Equal("LI-061100", item.LineItem);
                Assert.Equal("06 11 00", item.MasterFormat);
                // Each of the three layers gets its own line item, in layer order: gypsum, stud,
                // gypsum.
                Assert.Equal(new[] { "LI-092900", "LI-061100", "LI-092900" }, item.AssemblyComponents.Select(c => c.LineItemId));
                Assert.True(vm.Unsaved);
                // Line items set by matching are not marked user-assigned.
                Assert.False(item.IsUserAssigned);

                // Setting a component's line item by hand marks it as user-assigned, and that
                // value must survive the save.
                item.AssemblyComponents[2].LineItemId = "LI-072100";
                Assert.True(item.AssemblyComponents[2].IsUserAssigned);

                // The user's own shared parameter file stays the application's setting.
                string userParameters = Path.Combine(UserData.FolderPath, "user-parameters.txt");
                doc.Application.SharedParametersFilename = userParameters;
                Assert.True(await vm.SaveAsync());
                Assert.Equal(userParameters, doc.Application.SharedParametersFilename);
                Assert.False(vm.Unsaved);
                // Saving moves the Walls group from 0 to 1 and raises the completion event exactly
                // once.
                Assert.Equal(1, walls.CompletionStatus);
                Assert.Equal(1, completionChanges);
                // Every wall instance receives its type's line item.
                foreach (var wall in new FilteredElementCollector(doc).OfClass(typeof(Wall)))
                    Assert.Equal("LI-061100", wall.LookupParameter("LineItem").AsString());
                var wallType = new FilteredElementCollector(doc).OfClass(typeof(WallType)).Cast<ElementType>().Single();
                Assert.Equal(new[] { "LI-092900", "LI-061100", "LI-072100" },
                    new AssemblyManager(doc).LoadAssemblyComponents(wallType).Select(c => c.LineItemId));

                // Reloading the category reads the saved components back.
                vm.LoadCategory(BuiltInCategory.OST_Walls);
                Assert.Equal("LI-072100", ((ExpandableSharedParameterItem)vm.Items[0]).AssemblyComponents[2].LineItemId);

                string json = UserData.SchedulePath.Json;
                var units = JObject.Parse(File.ReadAllText(Path.Combine(json, "Norvaza_LineItem_Unit_Mapping.json")));
                // The unit mapping file maps each line item id to its unit, e.g. LI-061100 to
                // SQFT.
                Assert.Equal("SQFT", (string)units["LI-061100"]);
                var assemblies = JArray.Parse(File.ReadAllText(Path.Combine(json, "WallsAssemblyLineItems.json")));
                // The assembly file holds one entry per wall type, each with an AssemblyLineItems
                // array in layer order; index 2 is the user's change.
                Assert.Equal("LI-072100", (string)assemblies[0]["AssemblyLineItems"][2]["LineItem"]);

                // JsonProcessor finds the type's line item through the main mapping file.
                string exported = Path.Combine(json, "Walls.json");
                // A minimal export naming only the family and type; InjectLineItemsIntoJson must
                // add the LineItem by looking those two up.
                File.WriteAllText(exported, "{\"Walls\":[{\"Family\":\"Basic Wall\",\"Type\":\"Interior - Wood Stud\"}]}");
                JsonProcessor.InjectLineItemsIntoJson(exported);
                Assert.Equal("LI-061100", (string)JObject.Parse(File.ReadAllText(exported))["Walls"][0]["LineItem"]);
            }
            finally
            {
                UserData.CategoriesCompletionChanged -= onChange;
            }
        }

        [Fact]
        public void LoadCategory_TakesEachCategorysMaterialFromItsOwnSource()
        {
            Document doc = TestEnvironment.Reset();
            DataSaver.SetConstructionType(UserData.Current_project_name, "Type I (Fire-Resistive)");
            Category Cat(BuiltInCategory c) => Category.GetCategory(doc, c);
            // Type creates an element type with family "F", named after its category; Place adds
            // an instance of the given type.
            ElementType Type<T>(BuiltInCategory c) where T : ElementType, new() => doc.Add(new T { FamilyName = "F", Name = c.ToString(), Category = Cat(c) });
            void Place<T>(ElementType type) where T : Element, new() => doc.Add(new T { TypeId = type.Id, Category = type.Category });

            var veneer = doc.Add(new Material { Name = "Wood Veneer" });
            // At this point the door type from the model is the only FamilySymbol, so the veneer
            // is set as the doors' type parameter.
            doc.GetElement(new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).First().Id).Set("Panel Material", veneer.Id);
            var columnType = Type<FamilySymbol>(BuiltInCategory.OST_StructuralColumns);
            doc.Add(new FamilyInstance { TypeId = columnType.Id, Category = columnType.Category }).Set("Structural Material", "Steel, A992");
            // This column has no material parameter at all, so its material must come from the
            // construction type's default.
            Place<FamilyInstance>(Type<FamilySymbol>(BuiltInCategory.OST_Columns));
            var deskType = Type<FamilySymbol>(BuiltInCategory.OST_Furniture);
            deskType.Set("Finish Material", "Oak");
            Place<FamilyInstance>(deskType);
            // The roof type has no compound structure, so no layer can supply the material.
            Place<RoofBase>(Type<RoofType>(BuiltInCategory.OST_Roofs));

            var vm = new SharedParamViewModel();
            // Each category is expected to load as exactly one item.
            string MaterialOf(BuiltInCategory c) { vm.LoadCategory(c); return Assert.Single(vm.Items).Material; }

            Assert.Equal("Wood Veneer", MaterialOf(BuiltInCategory.OST_Doors));              // type parameter
            Assert.Equal("Steel, A992", MaterialOf(BuiltInCategory.OST_StructuralColumns));  // instance parameter
            Assert.Equal("Wood Stud", MaterialOf(BuiltInCategory.OST_Walls));                // compound structure
            Assert.Equal("Reinforced Concrete", MaterialOf(BuiltInCategory.OST_Columns));     // construction type's default
            Assert.Equal("Residential, Oak", MaterialOf(BuiltInCategory.OST_Furniture));      // zoning and type material
            Assert.Equal("Concrete Floors and Roofs", MaterialOf(BuiltInCategory.OST_Roofs)); // a roof without layers
        }
    }
}
