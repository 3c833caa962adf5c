/*
 * Tests of the converters and exporters: parsing schedule text into rows, naming PDF files and
 * their metadata, listing views, collapsing wall instances in the merged model JSON, parsing
 * feet-and-inches strings and looking up element volumes. Most tests start from
 * TestEnvironment.Reset and read files from the folders that UserData names.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using BelveTia;
using BelveTia.Schedules;
using BelveTia.Utilities;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BelveTia.Tests
{
    public class ConverterTests
    {
        [Fact]
        public void ScheduleArray_LabelsEachRowWithItsOwnGroup()
        {
            // Schedule text lines in order: title, header, a blank line, group headings such as
            // "Level 1" with an empty second cell, data rows, and a grand total line.
            string[] lines =
            {
                "Doors", "Family\tType", "", "Level 1\t", "Single\tA", "Single\tB", "Level 2\t", "Double\tC", "Grand total: 3\t",
            };
            ScheduleConverter.JSONData.InitStructures(lines, out var headers, out _, out var groups);
            var rows = ScheduleConverter.JSONData.ScheduleArray(lines, headers, groups, out bool hasTotal, out int total);
            Assert.Equal(new[] { "A", "B", "C" }, rows.Select(r => (string)r["Type"]));
            Assert.True(hasTotal);
            Assert.Equal(3, total);
            // Each row takes the last group heading above it, so C falls under Level 2 and A and B
            // under Level 1.
            Assert.Equal(new[] { "Level 1", "Level 1", "Level 2" }, rows.Select(r => (string)r["Group"]));
        }

        [Fact]
        public void PDFExport_NamesTheMetadataAfterTheFileEachViewGets_AfterASkippedView()
        {
            Document doc = TestEnvironment.Reset();
            var views = new List<View>
            {
                doc.Add(new ViewSchedule { Name = "Door Schedule", CanBePrinted = false }),
                doc.Add(new ViewSection { Name = "Section 1" }),
                doc.Add(new View3D { Name = "Axon" }),
            };
            // The schedule cannot be printed and is skipped, so the section and the 3D view are
            // numbered 1 and 2 by exported view, not by position in the list.
            new PDFExporter(doc).ExportSelectedViewsToPDF(views, "Views", out var pdfNames);

            Assert.Equal(new[] { "1", "2" }, pdfNames);
            Assert.Equal("1", PDFExporter.GetSheetId("Views", "Section 1"));
            Assert.Equal("2", PDFExporter.GetSheetId("Views", "Axon"));
            Assert.Contains("Axon", File.ReadAllText(Path.Combine(UserData.SheetPath, "2.pdf")));
        }

        [Fact]
        public void ExtractAllViews_ReturnsTheViewsSortedByKind()
        {
            Document doc = TestEnvironment.Reset();
            doc.Add(new ViewSection { Name = "Section 1" });
            var kinds = ViewCollector.ExtractAllViews(doc).Select(v => v.GetType().Name).ToList();
            // The model's 3D view and plan plus the added section; the model's sheet is not among
            // them.
            Assert.Equal(new[] { "View3D", "ViewPlan", "ViewSection" }, kinds);
        }

        [Fact]
        public void ReformatAssemblies_AveragesTheHeightOfAGroupsWalls()
        {
            TestEnvironment.Reset(withModel: false);
            string path = Path.Combine(UserData.SchedulePath.Main, "merged.json");
            var wall = new JObject { ["RoomID"] = "r1", ["TypeID"] = "t1", ["Others"] = new JObject { ["Area"] = "100 SF", ["Length"] = "10' - 0\"" } };
            // Two identical walls with the same RoomID and TypeID, each 100 SF over a 10 ft
            // length.
            File.WriteAllText(path, new JArray(new JObject { ["Walls"] = new JObject { ["Instances"] = new JArray(wall, wall.DeepClone()) } }).ToString());

            JsonCollapse.ReformatAssemblies(path);

            var grouped = JArray.Parse(File.ReadAllText(path))[0]["Walls"]["Instances"].Single();
            // Each wall's height is 100 / 10 = 10, so the average is 10, and the areas add up to
            // 200.
            Assert.Equal(10.0, (double)grouped["H"]);
            Assert.Equal(200.0, (double)grouped["A"]);
            Assert.Equal(80.0, (double)grouped["P"]);
        }

        [Fact]
        public void ParseFeetAndInches_ReadsTheInchesAfterTheDash()
        {
            Assert.Equal(5.5, RevitUtility.ParseFeetAndInches("5' - 6\""));
            Assert.Equal(5.5, RevitUtility.ParseFeetAndInches("5'-6\""));
            // Inches are divided by 12 and added to the feet: 11 1/4 in gives 11.25 / 12 = 0.9375,
            // so 5.9375. Spaces around the dash are optional.
            Assert.Equal(5.9375, RevitUtility.ParseFeetAndInches("5' - 11 1/4\""));
        }

        [Fact]
        public void ElementVolume_OfAnElementWithoutVolumeOrGeometry_IsZero()
        {
            Document doc = TestEnvironment.Reset();
            var floor = doc.Add(new Floor { Category = Category.GetCategory(doc, BuiltInCategory.OST_Floors) });
            // The floor is looked up by its IfcGUID parameter; with no volume parameter and no
            // geometry, its volume is 0.
            Assert.Equal(0, JsonCollapse.GetElementVolumeByIfcGuid(floor.LookupParameter("IfcGUID").AsString()));
        }
    }
}
