/*
 * Stores per-user sign-in details and per-project settings in one JSON file under the user root
 * folder, and picks which window to open after sign-in. Every getter and setter starts with
 * LoadJson, which writes a blank file when none exists and otherwise reads and deserializes the
 * whole document. Setters change one field and then rewrite the entire file, so nothing is cached
 * between calls and the latest write wins. Per-project values live in PrjInfo, keyed by project
 * name, and getters return a caller-supplied default when the project or field is missing or
 * empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using BelveTia;
using BelveTia.Views;

public class DataSaver
{
    // Filepath to save
    private static string FilePath = Path.Combine(BelveTia.UserData.Rootfolder, "project_data.json");

    /// <summary>
    /// A null argument leaves the stored value unchanged, so SaveJson(userName: "x") keeps the
    /// existing session, while an empty string overwrites it.
    /// </summary>
    public static void SaveJson(string authSession = null, string userName = null)
    {
        // Loading first keeps the project entries and any untouched fields when the file is
        // rewritten.
        SaveData data = LoadJson();

        if (authSession != null) data.AuthSession = authSession;
        if (userName != null) data.UserName = userName;
        data.Date = DateTime.Now; // optional

        // File.WriteAllText does not create missing folders, so the root folder is created first;
        // the call does nothing if it already exists.
        Directory.CreateDirectory(UserData.Rootfolder);
        string jsonString = JsonConvert.SerializeObject(data, Newtonsoft.Json.Formatting.Indented);
        
        File.WriteAllText(FilePath, jsonString);
    }

    public static bool IsJsonExist()
    {
        return File.Exists(FilePath);
    }

    /// <summary>
    /// Reading through LoadJson means a first call with no file creates a blank one and returns
    /// false.
    /// </summary>
    public static bool IsProjectExist(string projectName)
    {
        SaveData data = LoadJson();
        return data.PrjInfo.ContainsKey(projectName);
    }

    /// <summary>
    /// With no file, a blank SaveData is written and that same object is returned; otherwise
    /// properties absent from the JSON keep the initializer defaults declared in SaveData.
    /// </summary>
    public static SaveData LoadJson()
    {
        if (!File.Exists(FilePath))
        {
            SaveData newData = CreateBlankJson();
            Directory.CreateDirectory(UserData.Rootfolder);
            string newJsonString = JsonConvert.SerializeObject(newData, Newtonsoft.Json.Formatting.Indented);
            File.WriteAllText(FilePath, newJsonString);
            return newData;
        }
        string jsonString = File.ReadAllText(FilePath);
        return JsonConvert.DeserializeObject<SaveData>(jsonString);
    }

    public static string GetAuthSession()
    {
        SaveData data = LoadJson();
        // Yields an empty string rather than null when no session is stored.
        return data?.AuthSession ?? string.Empty;
    }

    // Clear auth-related fields on logout
    public static void ClearAuth()
    {
        // Only the auth fields are reset, to empty strings rather than null; project entries are
        // written back unchanged.
        SaveData data = LoadJson();
        data.AuthSession = string.Empty;
        data.UserName = string.Empty;
        data.Date = DateTime.Now;

        Directory.CreateDirectory(UserData.Rootfolder);
        string jsonString = JsonConvert.SerializeObject(data, Newtonsoft.Json.Formatting.Indented);
        File.WriteAllText(FilePath, jsonString);
    }

    public static DateTime GetDate()
    {
        SaveData data = LoadJson();
        return data?.Date ?? DateTime.MinValue;
    }

    public static string GetUserName()
    {
        SaveData data = LoadJson();
        return data?.UserName ?? string.Empty;
    }

    /// <summary>
    /// An empty stored value counts as unset, so a project saved with Zoning "" still returns
    /// "Residential", as does a project name not in the file.
    /// </summary>
    public static string GetZoning(string projectName, string defaultZone = "Residential")
    {
        SaveData data = LoadJson();
        if (data?.PrjInfo != null && data.PrjInfo.TryGetValue(projectName, out var info) && !string.IsNullOrEmpty(info?.Zoning))
        {
            return info.Zoning;
        }
        return defaultZone;
    }

    public static string GetConstructionType(string projectName, string defaultType = "Type V (Wood-Framed)")
    {
        SaveData data = LoadJson();
        if (data?.PrjInfo != null && data.PrjInfo.TryGetValue(projectName, out var info) && !string.IsNullOrEmpty(info?.ConstructionType))
        {
            return info.ConstructionType;
        }
        return defaultType;
    }

    public static string GetPhaseType(string projectName, string defaultPhase = "Schematic Design 25%")
    {
        SaveData data = LoadJson();
        if (data?.PrjInfo != null && data.PrjInfo.TryGetValue(projectName, out var info) && !string.IsNullOrEmpty(info?.Phase))
        {
            return info.Phase;
        }
        return defaultPhase;
    }

    public static string GetQualityType(string projectName, string defaultQuality = "Comfort")
    {
        SaveData data = LoadJson();
        if (data?.PrjInfo != null && data.PrjInfo.TryGetValue(projectName, out var info) && !string.IsNullOrEmpty(info?.Quality))
        {
            return info.Quality;
        }
        return defaultQuality;
    }

    /// <summary>
    /// Reads ProjectPhase, a field separate from the Phase value read by GetPhaseType, with its own
    /// default.
    /// </summary>
    public static string GetProjectPhase(string projectName, string defaultPhase = "SD 25%")
    {
        var data = LoadJson();
        string toReturn;
        if (data?.PrjInfo != null && data.PrjInfo.TryGetValue(projectName, out var info) && !string.IsNullOrEmpty(info?.ProjectPhase))
        {
            toReturn = info.ProjectPhase;
        }
        else
        {
            toReturn = defaultPhase;
        }
        return toReturn;
    }

    /// <summary>
    /// The string parameter makes this a static overload that does not clash with object.GetType().
    /// </summary>
    public static string GetType(string projectName, string defaultType = "Singlefamily House")
    {
        var data = LoadJson();
        string toReturn;
        if (data?.PrjInfo != null && data.PrjInfo.TryGetValue(projectName, out var info) && !string.IsNullOrEmpty(info?.Type))
        {
            toReturn = info.Type;
        }
        else
        {
            toReturn = defaultType;
        }
        return toReturn;
    }

    // Get Schedules added/ mapped previously
    public class ScheduleInfo
    {
        public string Name { get; set; }
        public bool Checked { get; set; }
        public bool Initialized { get; set; }
    }

    // Get sheets added/ mapped previously
    public class ViewSheetInfo
    {
        public string Name { get; set; }
        public bool Checked { get; set; }
    }

    // Get view added/ mapped previously
    public class ViewInfo
    {
        public string Name { get; set; }
        public bool Checked { get; set; }
    }


    // Class definition outside of SaveData class
    // "Type" differentiates between different Account project types.
    public class ProjectInfo
    {
        /// <summary>
        /// Strings start empty so a newly created entry serializes without nulls and the getters
        /// fall back to their defaults.
        /// </summary>
        public string Zoning { get; set; } = string.Empty;
        public string ConstructionType { get; set; } = string.Empty;
        public string ZipCode { get; set; } = string.Empty;

        public string Phase { get; set; } = string.Empty;

        public string Quality { get; set; } = string.Empty;
        
        public string ProjectPhase { get; set; } = string.Empty;
        public string Type { get; set; } = string.Empty;

        public bool RoomToRoomCompleted { get; set; } = false;
        
        /// <summary>
        /// The lists start empty so a new project entry serializes them as empty arrays instead of
        /// null.
        /// </summary>
        public List<ScheduleInfo> Schedules { get; set; } = new();
        public List<ViewSheetInfo> ViewSheets { get; set; } = new();
        public List<ViewInfo> Views { get; set; } = new();
    }

    public class SaveData
    {
        public string AuthSession { get; set; } = string.Empty; // handles string null error
        public string UserName { get; set; } = string.Empty;
        public DateTime Date { get; set; } = DateTime.MinValue;  // Default to MinValue if not set

        /// <summary>
        /// Keys are project names compared with the default string comparer, so "Tower" and "tower"
        /// are separate entries.
        /// </summary>
        public Dictionary<string, ProjectInfo> PrjInfo { get; set; } = new();
    }

    /// <summary>
    /// Gets the ZipCode for a specific project from the JSON data
    /// </summary>
    /// <param name="projectName">The name of the project</param>
    /// <returns>The project's ZipCode as a string or empty string if not found</returns>
    public static string GetZipCode(string projectName)
    {
        // Unlike the other string getters there is no default parameter; a missing or empty zip
        // code yields an empty string.
        SaveData data = LoadJson();
        if (data?.PrjInfo != null && data.PrjInfo.TryGetValue(projectName, out var info) && !string.IsNullOrEmpty(info?.ZipCode))
        {
            return info.ZipCode;
        }
        return string.Empty;
    }

    /// <summary>
    /// Sets the ZipCode for a specific project in the JSON data
    /// </summary>
    /// <param name="projectName">The name of the project</param>
    /// <param name="zipcode">The ZipCode to set</param>
    public static void SetZipCode(string projectName, string zipcode)
    {
        // Each setter follows the same pattern: load, add a default ProjectInfo if the project is
        // new, set one field, rewrite the whole file.
        SaveData data = LoadJson();
        if (!data.PrjInfo.ContainsKey(projectName))
        {
            // The new entry carries empty strings and empty lists, so setting only the zip code
            // leaves every other field at its default.
            data.PrjInfo[projectName] = new ProjectInfo();
        }
        data.PrjInfo[projectName].ZipCode = zipcode;

        string jsonString = JsonConvert.SerializeObject(data, Newtonsoft.Json.Formatting.Indented);
        File.WriteAllText(FilePath, jsonString);
    }

    public static void SetZoning(string projectName, string zoning)
    {
        SaveData data = LoadJson();
        if (!data.PrjInfo.ContainsKey(projectName))
        {
            data.PrjInfo[projectName] = new ProjectInfo();
        }
        data.PrjInfo[projectName].Zoning = zoning;

        string jsonString = JsonConvert.SerializeObject(data, Newtonsoft.Json.Formatting.Indented);
        File.WriteAllText(FilePath, jsonString);
    }

    public static void SetConstructionType(string projectName, string constructionType)
    {
        SaveData data = LoadJson();
        if (!data.PrjInfo.ContainsKey(projectName))
        {
            data.PrjInfo[projectName] = new ProjectInfo();
        }
        data.PrjInfo[projectName].ConstructionType = constructionType;
        string jsonString = JsonConvert.SerializeObject(data, Newtonsoft.Json.Formatting.Indented);
        File.WriteAllText(FilePath, jsonString);
    }

    public static void SetPhaseType(string projectName, string phase)
    {
        SaveData data = LoadJson();
        if (!data.PrjInfo.ContainsKey(projectName))
        {
            data.PrjInfo[projectName] = new ProjectInfo();
        }
        data.PrjInfo[projectName].Phase = phase;
        string jsonString = JsonConvert.SerializeObject(data, Newtonsoft.Json.Formatting.Indented);
        File.WriteAllText(FilePath, jsonString);
    }

    public static void SetQualityType(string projectName, string quality)
    {
        SaveData data = LoadJson();
        if (!data.PrjInfo.ContainsKey(projectName))
        {
            data.PrjInfo[projectName] = new ProjectInfo();
        }
        data.PrjInfo[projectName].Quality = quality;
        string jsonString = JsonConvert.SerializeObject(data, Newtonsoft.Json.Formatting.Indented);
        File.WriteAllText(FilePath, jsonString);
    }

    public static void SetProjectPhase(string projectName, string projectPhase)
    {
        SaveData data = LoadJson();
        if (!data.PrjInfo.ContainsKey(projectName))
        {
            data.PrjInfo[projectName] = new ProjectInfo();
        }
        data.PrjInfo[projectName].ProjectPhase = projectPhase;
        string jsonString = JsonConvert.SerializeObject(data, Newtonsoft.Json.Formatting.Indented);
        File.WriteAllText(FilePath, jsonString);
    }

    public static void SetType(string projectName, string type)
    {
        SaveData data = LoadJson();
        if (!data.PrjInfo.ContainsKey(projectName))
        {
            data.PrjInfo[projectName] = new ProjectInfo();
        }
        data.PrjInfo[projectName].Type = type;
        string jsonString = JsonConvert.SerializeObject(data, Newtonsoft.Json.Formatting.Indented);
        File.WriteAllText(FilePath, jsonString);
    }

    /// <summary>
    /// A stored false is returned as is; the default applies only when the project has no entry.
    /// </summary>
    public static bool GetRoomToRoomCompleted(string projectName, bool defaultValue = false)
    {
        var data = LoadJson();
        if (data?.PrjInfo != null && data.PrjInfo.TryGetValue(projectName, out var info))
        {
            return info.RoomToRoomCompleted;
        }
        return defaultValue;
    }

    /// <summary>
    /// Creates the project entry when absent, so recording completion also registers the project
    /// name in the file.
    /// </summary>
    public static void SetRoomToRoomCompleted(string projectName, bool completed)
    {
        var data = LoadJson();
        if (!data.PrjInfo.ContainsKey(projectName))
        {
            data.PrjInfo[projectName] = new ProjectInfo();
        }
        data.PrjInfo[projectName].RoomToRoomCompleted = completed;
        string jsonString = JsonConvert.SerializeObject(data, Newtonsoft.Json.Formatting.Indented);
        File.WriteAllText(FilePath, jsonString);
    }

    // Helper method to decide which window to open
    public static async Task<int> WindowToOpen()
    {
        // Check if we should force creation mode (newly created project from shared param)
        bool forceCreateProject = false;
        
        if (forceCreateProject)
        {
            return 2; // Project Creation - skip all other checks
        }
        
        bool canSignIn;
        // A quick sign-in is attempted only when the handler reports no current session.
        if (!RequestHandler.SignedIn)
        {
            canSignIn = await RequestHandler.QuickSignIn();
        }
        else
        {
            canSignIn = true;
        }

        // Return codes used by this method: 0 not signed in, 1 open the schedule mapper, 2 open
        // project creation.
        if (canSignIn)
        {
            bool projectDataInitialized = await RequestHandler.InitializeProjectData();
            // The organization id is fetched after initialization whether or not initialization
            // succeeded.
            UserData.OrgId = await RequestHandler.GetOrgId();

            // A failed initialization or a ProjectId of -1 both route to project creation.
            if (!projectDataInitialized || UserData.ProjectId == -1)
            {
                return 2; // Not yet created project
            }
            else
            {
                // Project versions are awaited before returning 1, so they are loaded by the time
                // the caller acts on the result.
                await RequestHandler.GetProjectVersionAsList();
                return 1; // Schedule Mapper
            }
        }

        return 0; // Not signed in
    }

    // Helper method to check and open shared param
    public static async Task<int> WindowToOpenSharedParam()
    {
        // Same sign-in check as WindowToOpen, but a successful sign-in returns 1 without any
        // project checks.
        bool canSignIn;
        if (!RequestHandler.SignedIn)
        {
            canSignIn = await RequestHandler.QuickSignIn();
        }
        else
        {
            canSignIn = true;
        }

        if (canSignIn)
        {
            return 1;
        }

        return 0; // Not signed in
    }

    /// <summary>
    /// Only Date is set; session, user name and project map keep their empty defaults.
    /// </summary>
    public static SaveData CreateBlankJson()
    {
        return new SaveData
        {
            Date = DateTime.Now
        };
    }

    // Established method to ensure project name retrieves proper value
    public static void SetProjectName(Document doc)
    {
        // The project name is read from the document's Project Information built-in parameter.
        Parameter projNameParam = doc.ProjectInformation.get_Parameter(BuiltInParameter.PROJECT_NAME);
        // If the parameter still holds the text "Project Name", the file name is used instead, so
        // a document saved as Tower.rvt gives "Tower"; a missing parameter or a null value gives
        // "Unknown Project".
        string projectNameStr = projNameParam?.AsString() == "Project Name" ? Path.GetFileNameWithoutExtension(doc.PathName) : projNameParam?.AsString() ?? "Unknown Project";
        
        // The result is kept in UserData.Current_project_name rather than returned.
        UserData.Current_project_name = projectNameStr;
    }
}
