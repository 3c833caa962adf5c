/*
 * End-to-end tests of the modeling workflow. ModelWithSavedLineItems prepares a project with line
 * items saved for the given categories, and other test classes reuse it. The main test walks
 * SaveAndSyncViewModel through its steps and checks the generated Output.json section by section.
 * It also checks the files uploaded under the current project and version, and the return to step
 * 1.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using BelveTia;
using BelveTia.ViewModels;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BelveTia.Tests
{
    public class ModelingTests
    {
        /// <summary>Signs in, creates the project and matches and saves the given categories as the Categories tab does.</summary>
        internal static async Task<Document> ModelWithSavedLineItems(params BuiltInCategory[] categories)
        {
            // Order matters: sign in, then create the project with its zip code, then load, match
            // and save each category in turn, stopping on the first failed save.
            Document doc = TestEnvironment.Reset();
            await RequestHandler.SignIn(TestEnvironment.User, TestEnvironment.Password);
            await new CreateProjectViewModel { Zipcode = "10010" }.CreateAsync();
            var categoriesTab = new SharedParamViewModel();
            foreach (var category in categories)
            {
                categoriesTab.LoadCategory(category);
                await categoriesTab.MatchAsync();
                Assert.True(await categoriesTab.SaveAsync());
            }
            return doc;
        }

        [Fact]
        public async Task Modeling_WalksTheSteps_GeneratesTheModelsFiles_AndUploadsThem()
        {
            await ModelWithSavedLineItems(BuiltInCategory.OST_Doors, BuiltInCategory.OST_Walls, BuiltInCategory.OST_Floors);
            var vm = new SaveAndSyncViewModel();
            // Step 1 lists the saved categories alphabetically, not in the order they were saved.
            Assert.Equal(new[] { "Doors", "Floors", "Walls" }, vm.StepItems.Select(i => i.Name));
            await vm.NextAsync();
            // Step 2 lists the model's sheet.
            Assert.Equal(new[] { "Floor Plan" }, vm.StepItems.Select(i => i.Name));
            await vm.NextAsync();
            Assert.Equal(3, vm.CurrentStep);
            vm.StepItems.Single(i => i.Name == "Level 1").IsSelected = true;
            var inProgress = new List<bool>();
            // Records the upload flag on each progress change; the flag must be true for every
            // change and false before and after NextAsync.
            vm.Progress.PropertyChanged += (s, e) => inProgress.Add(vm.IsUploadInProgress());
            Assert.False(vm.IsUploadInProgress());

            await vm.NextAsync();

            Assert.Equal("", vm.ErrorMessage);
            Assert.Equal(5, vm.CurrentStep);
            Assert.False(vm.IsUploadInProgress());
            Assert.NotEmpty(inProgress);
            Assert.All(inProgress, Assert.True);

            var model = JArray.Parse(File.ReadAllText(Path.Combine(UserData.SchedulePath.Main, "Output.json")));
            JObject Section(string name) => (JObject)model.OfType<JObject>().Single(o => o.ContainsKey(name))[name];
            var rooms = (JArray)model.OfType<JObject>().Single(o => o.ContainsKey("RoomType"))["RoomType"];
            // The room-less door and the walls fall under a room named "Overall", next to room 101
            // "Living".
            Assert.Equal(new[] { "Living", "Overall" }, rooms.Select(r => (string)r["Name"]).OrderBy(n => n));
            string living = (string)rooms.Single(r => (string)r["Name"] == "Living")["RoomID"];
            string overall = (string)rooms.Single(r => (string)r["Name"] == "Overall")["RoomID"];

            var doors = Section("Doors");
            string doorType = (string)doors["ItemType"].Single()["TypeID"];
            Assert.Equal("LI-081400", (string)doors["ItemType"].Single()["LineItem"]);
            var doorCounts = doors["Instances"].ToDictionary(i => (string)i["RoomID"], i => (double)i["Count"]);
            // Two doors are in Living and the third is in Overall, all of the single door type,
            // counted EACH.
            Assert.Equal(new Dictionary<string, double> { [living] = 2, [overall] = 1 }, doorCounts);
            Assert.All(doors["Instances"], i => { Assert.Equal(doorType, (string)i["TypeID"]); Assert.Equal("EACH", (string)i["Unit"]); });

            var walls = Section("Walls");
            var wallType = walls["AssemblyType"].Single();
            Assert.Equal("LI-061100", (string)wallType["LineItem"]);
            var layerIds = wallType["Others"]["Assemblies"].Select(a => (string)a["TypeID"]).ToList();
            Assert.Equal(3, layerIds.Count);
            var layerAreas = walls["Instances"].Where(i => layerIds.Contains((string)i["TypeID"])).ToList();
            Assert.Equal(3, layerAreas.Count);
            // Each of the three layers counts the combined area of both walls, 100 + 125 = 225
            // SQFT, under Overall.
            Assert.All(layerAreas, i => { Assert.Equal(overall, (string)i["RoomID"]); Assert.Equal("SQFT", (string)i["Unit"]); Assert.Equal(225.0, (double)i["Count"]); });
            // The slab's layer is concrete, priced by volume: 112.5 CF is 4.17 CY.
            Assert.Contains(Section("Floors")["Instances"], i => (string)i["Unit"] == "CY" && (double)i["Count"] == 4.17);

            var uploaded = TestEnvironment.Server.Uploads[$"{UserData.ProjectId}/{UserData.VersionId}"].Keys.OrderBy(k => k);
            // Uploads are keyed by "projectId/versionId", each holding its files by name.
            Assert.Equal(new[] { "1.pdf", "2.pdf", "Output.json", "Sheets_metadata.json" }, uploaded);

            vm.ResetToStep1();
            Assert.Equal(1, vm.CurrentStep);
        }
    }
}
