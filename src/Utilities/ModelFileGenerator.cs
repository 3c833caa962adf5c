using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BelveTia.AssemblyItem;
using BelveTia.Schedules;
using Newtonsoft.Json.Linq;

namespace BelveTia.Utilities
{
    /// <summary>
    /// Generates the model's files in Revit's API context, for Modeling's step 4 and for Quick
    /// Estimate: one schedule per category, turned into JSON with rooms, types and instances, the
    /// assemblies of walls, floors and roofs, the analysed rooms, all merged into one file and
    /// collapsed; optionally the chosen sheets and views as PDFs. CompletionSource gets the merged
    /// file's path, or the exception.
    /// </summary>
    public class ModelFileGenerator : IExternalEventHandler
    {
        /// <summary>The categories whose types are layered assemblies.</summary>
        internal static readonly BuiltInCategory[] AssemblyCategories = { BuiltInCategory.OST_Walls, BuiltInCategory.OST_Floors, BuiltInCategory.OST_Roofs };

        public List<BuiltInCategory> Categories { get; set; } = new List<BuiltInCategory>();
        /// <summary>Sheets and views to export as PDFs; none when null.</summary>
        public List<View> Views { get; set; }
        public List<string> PDFNames { get; private set; } = new List<string>();
        public Action<string> Progress { get; set; }
        public TaskCompletionSource<string> CompletionSource { get; set; }

        public string GetName() => "Norvaza model file generator";

        public void Execute(UIApplication app)
        {
            try
            {
                CompletionSource?.SetResult(Generate(UserData.Current_doc));
            }
            catch (Exception ex)
            {
                CompletionSource?.SetException(ex);
            }
        }

        private string Generate(Document doc)
        {
            string jsonFolder = UserData.SchedulePath.Json;
            var names = new List<string>();
            foreach (BuiltInCategory category in Categories)
            {
                Progress?.Invoke($"Exporting {category.ToString().Replace("OST_", "")}...");
                ViewSchedule schedule = ScheduleCollector.CreateSchedule(doc, category);
                ScheduleExporter.ExportSelectedSchedule(doc, schedule);
                string jsonPath = Path.Combine(jsonFolder, schedule.Name + ".json");
                ScheduleConverter.txt2json(Path.Combine(UserData.SchedulePath.Txt, schedule.Name + ".txt"), jsonPath);
                JsonProcessor.InjectLineItemsIntoJson(jsonPath);
                JsonProcessor.ProcessElementsJson(jsonPath);
                names.Add(schedule.Name);
            }

            var builder = new AssemblyTemplateBuilder(doc);
            foreach (BuiltInCategory category in AssemblyCategories.Where(Categories.Contains))
            {
                string name = category.ToString().Replace("OST_", "");
                Progress?.Invoke($"Reading {name} assemblies...");
                builder.JsonBuilder(Path.Combine(jsonFolder, name + "Assemblies.json"), category);
                JsonProcessor.ProcessAssemblyJson(name, Path.Combine(jsonFolder, name + ".json"));
            }

            Progress?.Invoke("Measuring rooms...");
            string roomPath = Path.Combine(jsonFolder, "RoomType.json");
            ScheduleConverter.GenRoom(roomPath);
            JoinRooms(roomPath, names.Select(n => Path.Combine(jsonFolder, n + ".json")));
            names.Add("RoomType");

            Progress?.Invoke("Merging files...");
            string output = Path.Combine(UserData.SchedulePath.Main, "Output.json");
            ScheduleConverter.MergeJsonFiles(names, jsonFolder, output);
            JsonCollapse.CollapseRooms(output);
            JsonCollapse.CleanUpAssemblies(output);
            JsonCollapse.CollapseLineItem(output);

            if (Views != null && Views.Count > 0)
            {
                Progress?.Invoke("Exporting sheets and views...");
                new PDFExporter(doc).ExportSelectedViewsToPDF(Views, "Sheets", out List<string> pdfNames);
                PDFNames = pdfNames;
            }
            return output;
        }

        /// <summary>
        /// Each category file names its rooms by number and level with ids of its own: those ids
        /// become the id of the analysed room with the same number and level. A room without one,
        /// such as "Overall", gets its own RoomType entry.
        /// </summary>
        public static void JoinRooms(string roomTypePath, IEnumerable<string> categoryPaths)
        {
            JObject roomRoot = JObject.Parse(File.ReadAllText(roomTypePath));
            JArray rooms = (JArray)roomRoot["RoomType"];
            foreach (string path in categoryPaths.Where(File.Exists))
            {
                JObject root = JObject.Parse(File.ReadAllText(path));
                JObject section = root[Path.GetFileNameWithoutExtension(path)] as JObject;
                if (section?["RoomInfo"] is not JArray roomInfos) continue;

                var newIds = new Dictionary<string, string>();
                foreach (JObject info in roomInfos)
                {
                    string number = info["RoomNumber"]?.ToString(), level = info["Level"]?.ToString() ?? "", id = info["RoomID"]?.ToString();
                    var room = rooms.FirstOrDefault(r => r["Number"]?.ToString() == number && (r["Level"]?.ToString() ?? "") == level);
                    if (room == null)
                    {
                        room = new JObject
                        {
                            ["Number"] = number, ["Name"] = number, ["Level"] = level,
                            ["Area"] = 0, ["Perimeter"] = 0, ["Height"] = 0, ["RoomID"] = id,
                        };
                        rooms.Add(room);
                    }
                    newIds[id] = room["RoomID"].ToString();
                    info["RoomID"] = newIds[id];
                }
                foreach (JObject instance in section["Instances"] as JArray ?? new JArray())
                {
                    string id = instance["RoomID"]?.ToString();
                    if (id != null && newIds.ContainsKey(id)) instance["RoomID"] = newIds[id];
                }
                File.WriteAllText(path, root.ToString());
            }
            File.WriteAllText(roomTypePath, roomRoot.ToString());
        }
    }
}
