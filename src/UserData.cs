/*
 * Holds process-wide session state in one static class: login and plan details, project and
 * version ids, selected views, sheets and schedules, and the category lists used for export. Every
 * member is static, so all callers share one copy, and values stay until overwritten. The folder
 * properties build paths under FolderPath and create the directories each time they are read.
 * Cookies are written to a JSON file and loaded back into a container bound to the service host.
 * Two small option classes pair a schedule with selection and initialization flags, one holding a
 * Revit ViewSchedule and one holding a string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Newtonsoft.Json;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace BelveTia
{
    public static class UserData
    {
        /// <summary>
        /// Null until some caller assigns it.
        /// </summary>
        public static List<string> OutputMessage { get; set; }

        // Authentication properties
        public static string Username { get; set; }

        /// <summary>
        /// Only tier 1 maps to "Pro". Any other value, such as 0 or 2, gives "Basic".
        /// </summary>
        public static string PlanLabel => PlanTier switch
        {
            1 => "Pro",
            _ => "Basic"
        };

        public static bool IsLoggedIn { get; set; } = false;

        /// <summary>
        /// Current project name
        /// </summary>
        public static string Current_project_name { get; set; }

        /// <summary>
        /// Organization ID
        /// </summary>
        public static int OrgId { get; set; }

        /// <summary>
        /// Plan tier: 0 = basic, 1 = pro
        /// </summary>
        public static int PlanTier { get; set; } = 0;

        /// <summary>
        /// Project IDs for different branches
        /// Key: branch name (e.g., "Main", "Version 1")
        /// Value: project ID for that branch
        /// </summary>
        public static Dictionary<string, int> ProjectBranch { get; set; }

        /// <summary>
        /// Set by callers. This class never checks it against the ProjectBranch keys.
        /// </summary>
        public static string SelectedBranch { get; set; }


        /// <summary>
        /// Combines FolderPath, "schedules" and the sub-folder, and creates any missing directories
        /// on the way. With FolderPath "X" and "csv", the result is X\schedules\csv. FolderPath
        /// starts as the initial Rootfolder value, because static initializers run in text order,
        /// and it does not follow later changes to Rootfolder.
        /// </summary>
        private static string GetSchedulePath(string subFolder)
        {
            var path = Path.Combine(FolderPath, "schedules", subFolder);
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// Recomputed on every read, so it follows the current FolderPath. A file-system error
        /// while creating the directory propagates to the caller.
        /// </summary>
        public static string SheetPath
        {
            get
            {
                var path = Path.Combine(FolderPath, "sheets");
                Directory.CreateDirectory(path);
                return path;
            }
        }

        /// <summary>
        /// All four paths are recomputed on every access, and Main is the parent of Txt, Csv and
        /// Json.
        /// </summary>
        public static class SchedulePath
        {
            public static string Txt => GetSchedulePath("txt");
            public static string Csv => GetSchedulePath("csv");
            public static string Json => GetSchedulePath("json");

            public static string Main
            {
                get
                {
                    var path = Path.Combine(FolderPath, "schedules");
                    Directory.CreateDirectory(path);
                    return path;
                }
            }
        }

        /// <summary>
        /// -1 marks "not set yet". The same holds for VersionId and LatestVersion.
        /// </summary>
        public static int ProjectId { get; set; } = -1;
        public static int VersionId { get; set; } = -1;

        public static int LatestVersion { get; set; } = -1;
        /// <summary>
        /// Set Root folder
        /// </summary>
        public static string Rootfolder { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Norvaza");
        /// <summary>
        /// Selected Project/ version folder path
        /// </summary>
        public static string FolderPath { get; set; } = Rootfolder;

        /// <summary>
        /// Null until assigned, like ViewSheets and ViewSchedules.
        /// </summary>
        public static Dictionary<string, bool> Views { get; set; }
        public static Dictionary<string, bool> ViewSheets { get; set; }

        public static List<EasyScheduleOptions> ViewSchedules { get; set; }

        /// <summary>
        /// Checkbox list for categories
        /// </summary>
        public static bool InitializeCat { get; set; } = false;

        /// <summary>
        /// Notifies listeners when categories initialization/check flag changes
        /// </summary>
        public static event System.Action CategoriesCompletionChanged;

        /// <summary>
        /// Any exception thrown by a listener is swallowed. Listeners after the one that throws in
        /// the invocation list are not called.
        /// </summary>
        public static void RaiseCategoriesCompletionChanged()
        {
            try
            {
                CategoriesCompletionChanged?.Invoke();
            }
            catch { }
        }

        /// <summary>
        /// Categories that need to be exported
        /// </summary>
        public static List<BuiltInCategory> Categories { get; set; } = new List<BuiltInCategory>()
        {
            BuiltInCategory.OST_Casework,
            BuiltInCategory.OST_Columns,
            BuiltInCategory.OST_CurtainWallPanels,
            BuiltInCategory.OST_Doors,
            BuiltInCategory.OST_DuctSystem,
            BuiltInCategory.OST_ElectricalEquipment,
            BuiltInCategory.OST_ElectricalFixtures,
            BuiltInCategory.OST_Floors,
            BuiltInCategory.OST_FoodServiceEquipment,
            BuiltInCategory.OST_Furniture,
            BuiltInCategory.OST_LightingFixtures,
            BuiltInCategory.OST_MechanicalEquipment,
            BuiltInCategory.OST_PipingSystem,
            BuiltInCategory.OST_Planting,
            BuiltInCategory.OST_PlumbingFixtures,
            BuiltInCategory.OST_Roofs,
            BuiltInCategory.OST_SpecialityEquipment,
            BuiltInCategory.OST_Stairs,
            BuiltInCategory.OST_StructuralColumns,
            BuiltInCategory.OST_StructuralFoundation,
            BuiltInCategory.OST_StructuralFraming,
            BuiltInCategory.OST_Walls,
            BuiltInCategory.OST_Windows,
        };

        /// <summary>
        /// Each entry is a category name without the "OST_" prefix and matches one entry of
        /// Categories.
        /// </summary>
        public static List<string> SQFTUnits { get; set; } = new List<string>()
        {
            "CurtainWallPanels",
            "Floors",
            "Roofs",
            "StructuralFoundation",
            "StructuralFraming",
            "Walls",
        };

        public static List<int> Trade { get; set; } = new List<int>()
        {
            1,
            2,
            3
        };

        /// <summary>
        /// The Revit document in use. It is null until a caller sets it.
        /// </summary>
        public static Document Current_doc { get; set; }

        /// <summary>
        /// Only the cookies the container would send to the service host are written, as a JSON
        /// list, and the file is overwritten each time.
        /// </summary>
        public static void SaveCookies(CookieContainer cookieContainer, string filePath)
        {
            var domain = new Uri("https://api.estimating-service.example");
            var cookies = cookieContainer.GetCookies(domain);
            var cookieList = cookies.Cast<Cookie>().ToList();
            var json = JsonConvert.SerializeObject(cookieList);
            System.IO.File.WriteAllText(filePath, json);
        }

        /// <summary>
        /// A missing, empty or "null" file gives an empty container. Each cookie is re-added under
        /// the service host whatever domain it was saved with.
        /// </summary>
        public static CookieContainer LoadCookies(string filePath)
        {
            var cookieContainer = new CookieContainer();
            if (System.IO.File.Exists(filePath))
            {
                var json = System.IO.File.ReadAllText(filePath);
                var cookieList = JsonConvert.DeserializeObject<List<Cookie>>(json);
                foreach (var cookie in cookieList ?? new List<Cookie>())
                {
                    cookieContainer.Add(new Uri("https://api.estimating-service.example"), cookie);
                }
            }
            return cookieContainer;
        }
    }

    /// <summary>
    /// Holds the Revit ViewSchedule object itself, unlike EasyScheduleOptions.
    /// </summary>
    public class ScheduleOptions
    {
        public ViewSchedule ViewSchedule { get; set; }
        public bool IsSelected { get; set; }
        public bool IsInitialized { get; set; }

        public ScheduleOptions() { }
    }

    /// <summary>
    /// The form kept in UserData.ViewSchedules, where the schedule is held as a string.
    /// </summary>
    public class EasyScheduleOptions
    {
        public string ViewSchedule { get; set; }
        public bool IsSelected { get; set; }
        public bool IsInitialized { get; set; }

        public EasyScheduleOptions() { }
    }
}
