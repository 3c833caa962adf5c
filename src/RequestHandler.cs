/*
 * Wraps the estimating web service. SendAsync builds every request on one shared HttpClient.
 * CallAsync adds JSON parsing and turns a refusal or an exception into null plus LastError. The
 * sign-in methods store the session in UserData and DataSaver through ApplySession. The project
 * methods read and write UserData's ProjectId, VersionId and folder, so InitializeProjectData or
 * CreateProject runs before GetProjectVersionAsList, and that runs before UploadFiles and
 * GetEstimate. AuthToken, SignedIn and LastError are static state shared by all callers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BelveTia
{
    /// <summary>
    /// Calls to the estimating web service. Every request carries AuthToken as a bearer token. The
    /// service address is the NORVAZA_SERVICE_URL environment variable, else the service host
    /// that UserData names.
    /// </summary>
    public static class RequestHandler
    {
        /// <summary>
        /// The 60-second timeout covers each whole request, including buffering the body. When it
        /// expires, a TaskCanceledException is thrown, which CallAsync records in LastError.
        /// </summary>
        private static readonly HttpClient httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };

        public static bool SignedIn { get; set; } = false;
        public static string AuthToken { get; set; } = string.Empty;
        /// <summary>The message of the last refused or failed call, for the views to show.</summary>
        public static string LastError { get; private set; } = string.Empty;

        /// <summary>
        /// The variable is read on every access, so a change takes effect at the next request.
        /// Trimming keeps a value ending in "/" from producing "//projects".
        /// </summary>
        public static string BaseUrl =>
            (Environment.GetEnvironmentVariable("NORVAZA_SERVICE_URL") ?? "https://api.estimating-service.example").TrimEnd('/');

        /// <summary>
        /// This returns the same address as BaseUrl.
        /// </summary>
        public static string BaseUrlGPTDemo => BaseUrl;

        internal static async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, HttpContent content = null, System.Threading.CancellationToken cancellationToken = default)
        {
            // The path is appended as it is, so each one starts with "/", as every caller here
            // passes it.
            var request = new HttpRequestMessage(method, BaseUrl + path) { Content = content };
            // The header is always set, with an empty token while signed out.
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AuthToken ?? "");
            return await httpClient.SendAsync(request, cancellationToken);
        }

        internal static StringContent Json(object body) =>
            new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");

        /// <summary>Sends the request and parses the JSON answer; null (with LastError set) when refused or unreachable.</summary>
        private static async Task<JToken> CallAsync(HttpMethod method, string path, object body = null)
        {
            try
            {
                // A null body sends no content, as the GET calls need.
                using var response = await SendAsync(method, path, body == null ? null : Json(body));
                string text = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                {
                    // Uses the service's "Error" text, or the status name such as "Unauthorized".
                    // A body that is not a JSON object makes Parse throw, and the catch below
                    // records that exception's message instead.
                    LastError = JObject.Parse(text)["Error"]?.ToString() ?? response.StatusCode.ToString();
                    return null;
                }
                // JToken lets callers receive either an array or an object.
                return JToken.Parse(text);
            }
            catch (Exception ex)
            {
                // This records network failures, timeouts and parse errors alike.
                LastError = ex.Message;
                return null;
            }
        }

        private static void ApplySession(JToken session)
        {
            // The current token is kept when the answer carries no Token.
            AuthToken = session["Token"]?.ToString() ?? AuthToken;
            SignedIn = true;
            UserData.Username = session["Username"]?.ToString();
            // A missing PlanTier becomes 0.
            UserData.PlanTier = session["PlanTier"]?.ToObject<int>() ?? 0;
            UserData.IsLoggedIn = true;
            // The flags are set before the buttons are updated, so the buttons read the new state.
            // The token and username are then persisted.
            Application.UpdateLogoutButtonState();
            DataSaver.SaveJson(AuthToken, UserData.Username);
        }

        public static async Task<bool> SignIn(string username, string password)
        {
            var session = await CallAsync(HttpMethod.Post, "/auth/signin", new { Username = username, Password = password });
            // On failure, the earlier state is left untouched and LastError holds the reason.
            if (session == null) return false;
            ApplySession(session);
            return true;
        }

        /// <summary>Signs in again with the session saved by DataSaver, without asking the user.</summary>
        public static async Task<bool> QuickSignIn()
        {
            string saved = DataSaver.GetAuthSession();
            if (string.IsNullOrEmpty(saved)) return false;
            // The token is set before the call because SendAsync reads AuthToken for the header.
            AuthToken = saved;
            var session = await CallAsync(HttpMethod.Get, "/auth/session");
            if (session == null)
            {
                // A rejected saved token is cleared so later calls don't send it; SignedIn is left
                // unchanged.
                AuthToken = string.Empty;
                return false;
            }
            ApplySession(session);
            return true;
        }

        /// <summary>Looks up the project of UserData.Current_project_name; ProjectId is -1 when there is none.</summary>
        public static async Task<bool> InitializeProjectData()
        {
            var projects = await CallAsync(HttpMethod.Get, "/projects");
            if (projects == null) return false;
            // Takes the first exact, case-sensitive name match, so with duplicate names the first
            // one wins.
            var project = projects.FirstOrDefault(p => p["Name"]?.ToString() == UserData.Current_project_name);
            // Returns true even without a match, because true only means the service answered.
            UserData.ProjectId = project?["ProjectId"]?.ToObject<int>() ?? -1;
            return true;
        }

        public static async Task<int> GetOrgId()
        {
            var org = await CallAsync(HttpMethod.Get, "/org");
            // Falls back to UserData.OrgId when the call is refused or OrgId is missing.
            return org?["OrgId"]?.ToObject<int>() ?? UserData.OrgId;
        }

        public static async Task<bool> CreateProject(string projectName, string zipcode)
        {
            var project = await CallAsync(HttpMethod.Post, "/projects", new { Name = projectName, Zipcode = zipcode });
            if (project == null) return false;
            // An answer without ProjectId throws here.
            UserData.ProjectId = project["ProjectId"].ToObject<int>();
            return true;
        }

        /// <summary>
        /// Loads the project's versions into ProjectBranch (name to id) and selects the latest,
        /// whose files go under Rootfolder\project\version.
        /// </summary>
        public static async Task<List<string>> GetProjectVersionAsList()
        {
            var versions = await CallAsync(HttpMethod.Get, $"/projects/{UserData.ProjectId}/versions");
            // An empty answer leaves the earlier branches and selection in place.
            if (versions == null || !versions.Any()) return new List<string>();
            // Two versions with the same Name make ToDictionary throw ArgumentException.
            UserData.ProjectBranch = versions.ToDictionary(v => v["Name"].ToString(), v => v["VersionId"].ToObject<int>());
            // Picks the highest Number. For Numbers 1, 3 and 2 it picks 3; with ties, the last one
            // in service order wins.
            var latest = versions.OrderBy(v => v["Number"].ToObject<int>()).Last();
            UserData.SelectedBranch = latest["Name"].ToString();
            UserData.VersionId = latest["VersionId"].ToObject<int>();
            UserData.LatestVersion = latest["Number"].ToObject<int>();
            UserData.FolderPath = Path.Combine(UserData.Rootfolder, UserData.Current_project_name, UserData.SelectedBranch);
            return UserData.ProjectBranch.Keys.ToList();
        }

        /// <summary>Uploads the given files, one request each, to the project's current version.</summary>
        public static async Task<bool> UploadFiles(IEnumerable<string> filePaths)
        {
            try
            {
                foreach (string path in filePaths)
                {
                    // Only the file name is sent, escaped. For example, "C:\out\Walls
                    // Schedule.json" becomes "Walls%20Schedule.json".
                    string route = $"/projects/{UserData.ProjectId}/versions/{UserData.VersionId}/files/{Uri.EscapeDataString(Path.GetFileName(path))}";
                    // The whole file is read into memory and sent as raw bytes with no content
                    // type.
                    using var response = await SendAsync(HttpMethod.Post, route, new ByteArrayContent(File.ReadAllBytes(path)));
                    if (!response.IsSuccessStatusCode)
                    {
                        // Stops at the first refused file, and the files before it stay uploaded.
                        LastError = response.StatusCode.ToString();
                        return false;
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                // A file that can't be read ends up here too.
                LastError = ex.Message;
                return false;
            }
        }

        /// <summary>Sends the merged model and returns the estimate file with its content type.</summary>
        public static async Task<(byte[] Content, string ContentType)> GetEstimate(string modelPath)
        {
            // The merged model file is sent as its text, labelled UTF-8 JSON.
            var body = new StringContent(File.ReadAllText(modelPath), Encoding.UTF8, "application/json");
            using var response = await SendAsync(HttpMethod.Post, $"/projects/{UserData.ProjectId}/versions/{UserData.VersionId}/estimate", body);
            // Unlike the CallAsync methods, this one throws, so its caller shows the message.
            if (!response.IsSuccessStatusCode)
                throw new InvalidOperationException("The estimate was refused: " + await response.Content.ReadAsStringAsync());
            // MediaType is null when the answer has no content type.
            return (await response.Content.ReadAsByteArrayAsync(), response.Content.Headers.ContentType?.MediaType);
        }
    }
}
