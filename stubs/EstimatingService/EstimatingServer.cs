// Stand-in for the estimating web service that the add-in calls (the real service is not
// available here). A small HTTP server on 127.0.0.1: accounts from Data/accounts.json, projects,
// versions, uploaded files and database items in memory, line-item matching by word overlap with
// the catalogue in Data/catalogue.json, the MessagePack GPT route answered from that catalogue,
// and estimates computed from the uploaded model.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using MessagePack;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EstimatingService
{
    public class EstimatingServer : IDisposable
    {
        private static readonly Dictionary<string, string> UnitAliases = new Dictionary<string, string>
        {
            ["EA"] = "EACH", ["SF"] = "SQFT", ["LB"] = "LBS",
        };

        private readonly HttpListener _listener = new HttpListener();
        private readonly List<JObject> _accounts;
        private readonly List<JObject> _catalogue;
        private readonly ConcurrentDictionary<string, JObject> _sessions = new ConcurrentDictionary<string, JObject>();
        private readonly List<JObject> _projects = new List<JObject>();
        private readonly ConcurrentDictionary<string, (JArray Results, int Polls)> _matches = new ConcurrentDictionary<string, (JArray, int)>();
        private readonly object _lock = new object();
        private int _nextId = 1;

        /// <summary>Files uploaded to each version, by "projectId/versionId".</summary>
        public ConcurrentDictionary<string, ConcurrentDictionary<string, byte[]>> Uploads { get; } = new ConcurrentDictionary<string, ConcurrentDictionary<string, byte[]>>();

        public EstimatingServer(int port)
        {
            string data = Path.Combine(AppContext.BaseDirectory, "Data");
            _accounts = JArray.Parse(File.ReadAllText(Path.Combine(data, "accounts.json"))).Cast<JObject>().ToList();
            _catalogue = JArray.Parse(File.ReadAllText(Path.Combine(data, "catalogue.json"))).Cast<JObject>().ToList();
            Url = $"http://127.0.0.1:{port}";
            _listener.Prefixes.Add(Url + "/");
            _listener.Start();
            Task.Run(Loop);
        }

        public string Url { get; }

        public void Dispose() => _listener.Close();

        private async Task Loop()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                _ = Task.Run(() => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            var response = context.Response;
            try
            {
                var (status, body, contentType) = Route(context.Request);
                response.StatusCode = status;
                response.ContentType = contentType;
                response.OutputStream.Write(body, 0, body.Length);
            }
            catch (Exception ex)
            {
                response.StatusCode = 500;
                byte[] body = Encoding.UTF8.GetBytes(new JObject { ["Error"] = ex.Message }.ToString());
                response.OutputStream.Write(body, 0, body.Length);
            }
            response.Close();
        }

        private static (int, byte[], string) Json(int status, JToken body) => (status, Encoding.UTF8.GetBytes(body.ToString()), "application/json");
        private static (int, byte[], string) Error(int status, string message) => Json(status, new JObject { ["Error"] = message });

        private (int, byte[], string) Route(HttpListenerRequest request)
        {
            string path = request.Url.AbsolutePath.TrimEnd('/');
            byte[] raw;
            using (var memory = new MemoryStream()) { request.InputStream.CopyTo(memory); raw = memory.ToArray(); }
            JObject Body() => JObject.Parse(Encoding.UTF8.GetString(raw));

            if (request.HttpMethod == "POST" && path == "/auth/signin")
            {
                var body = Body();
                var account = _accounts.FirstOrDefault(a => (string)a["Username"] == (string)body["Username"] && (string)a["Password"] == (string)body["Password"]);
                if (account == null) return Error(401, "Wrong user name or password.");
                string token = Guid.NewGuid().ToString("N");
                _sessions[token] = account;
                return Json(200, Session(token, account));
            }

            string auth = request.Headers["Authorization"] ?? "";
            string bearer = auth.StartsWith("Bearer ") ? auth.Substring(7) : "";
            if (!_sessions.TryGetValue(bearer, out var user))
            {
                if (path == "/revit-chatgpt")
                    return (401, MessagePackSerializer.Serialize(new Dictionary<string, object> { ["code"] = 401, ["message"] = "Not signed in.", ["data"] = "" }), "application/x-msgpack");
                return Error(401, "Not signed in.");
            }
            int orgId = (int)user["OrgId"];

            if (path == "/auth/session") return Json(200, Session(bearer, user));
            if (path == "/org") return Json(200, new JObject { ["OrgId"] = orgId });
            if (path == "/revit-chatgpt") return Chat(raw);
            if (path == "/items" && request.HttpMethod == "POST") return AddItem(Body());
            if (path == "/match/requests" && request.HttpMethod == "POST") return SubmitMatch(Body());

            var match = Regex.Match(path, @"^/match/requests/(\w+)/(status|results)$");
            if (match.Success)
            {
                if (!_matches.TryGetValue(match.Groups[1].Value, out var entry)) return Error(404, "No such request.");
                if (match.Groups[2].Value == "results") return Json(200, new JObject { ["Results"] = entry.Results });
                // The first poll reports the request still running, so that callers wait for it.
                _matches[match.Groups[1].Value] = (entry.Results, entry.Polls + 1);
                bool done = entry.Polls > 0;
                return Json(200, new JObject { ["StatusCode"] = done ? 2 : 1, ["DebugInfo"] = done ? entry.Results.Count : 0, ["Done"] = done });
            }

            lock (_lock)
            {
                var projects = _projects.Where(p => (int)p["OrgId"] == orgId).ToList();
                if (path == "/projects" && request.HttpMethod == "GET")
                    return Json(200, new JArray(projects.Select(p => new JObject { ["ProjectId"] = p["ProjectId"], ["Name"] = p["Name"], ["Zipcode"] = p["Zipcode"] })));
                if (path == "/projects" && request.HttpMethod == "POST")
                {
                    var body = Body();
                    if (string.IsNullOrWhiteSpace((string)body["Name"])) return Error(400, "A project needs a name.");
                    if (projects.Any(p => (string)p["Name"] == (string)body["Name"])) return Error(409, "A project of that name exists.");
                    var project = new JObject
                    {
                        ["ProjectId"] = _nextId++, ["Name"] = body["Name"], ["Zipcode"] = body["Zipcode"], ["OrgId"] = orgId,
                        ["Versions"] = new JArray(new JObject { ["VersionId"] = _nextId++, ["Name"] = "Version 1", ["Number"] = 1 }),
                    };
                    _projects.Add(project);
                    return Json(200, new JObject { ["ProjectId"] = project["ProjectId"], ["Name"] = project["Name"], ["Zipcode"] = project["Zipcode"] });
                }

                match = Regex.Match(path, @"^/projects/(-?\d+)/versions(?:/(-?\d+)/(files|estimate)(?:/(.+))?)?$");
                var found = match.Success ? projects.FirstOrDefault(p => (int)p["ProjectId"] == int.Parse(match.Groups[1].Value)) : null;
                if (found == null) return Error(404, "No such project.");
                if (!match.Groups[2].Success) return Json(200, found["Versions"]);
                if (!found["Versions"].Any(v => (string)v["VersionId"] == match.Groups[2].Value)) return Error(404, "No such version.");

                var files = Uploads.GetOrAdd(found["ProjectId"] + "/" + match.Groups[2].Value, _ => new ConcurrentDictionary<string, byte[]>());
                if (match.Groups[3].Value == "estimate") return Estimate(Encoding.UTF8.GetString(raw));
                if (request.HttpMethod == "POST" && match.Groups[4].Success)
                {
                    files[Uri.UnescapeDataString(match.Groups[4].Value)] = raw;
                    return Json(200, new JObject { ["Stored"] = match.Groups[4].Value, ["Bytes"] = raw.Length });
                }
                return Json(200, new JArray(files.Keys.OrderBy(k => k)));
            }
        }

        private static JObject Session(string token, JObject account) =>
            new JObject { ["Token"] = token, ["Username"] = account["Username"], ["PlanTier"] = account["PlanTier"], ["OrgId"] = account["OrgId"] };

        private static HashSet<string> Words(string text) =>
            new HashSet<string>(Regex.Split((text ?? "").ToLowerInvariant(), "[^a-z0-9]+").Where(w => w.Length > 1));

        /// <summary>
        /// The catalogue item whose words overlap the text's most (shared words over all words of
        /// both), with that overlap as a confidence of 0 to 10; null when none shares a word.
        /// </summary>
        private (JObject Item, double Confidence) BestMatch(string text)
        {
            var words = Words(text);
            lock (_lock)
            {
                var best = _catalogue
                    .Select(item => (Item: item, Words: Words(item["Name"] + " " + item["Keywords"])))
                    .Select(x => (x.Item, Overlap: (double)x.Words.Intersect(words).Count() / x.Words.Union(words).Count()))
                    .OrderByDescending(x => x.Overlap).FirstOrDefault();
                if (best.Item == null || best.Overlap == 0) return (null, 0);
                return (best.Item, Math.Round(10.0 * best.Overlap, 1));
            }
        }

        private (int, byte[], string) SubmitMatch(JObject body)
        {
            var results = new JArray();
            foreach (JObject item in body["Items"] as JArray ?? new JArray())
            {
                string text = string.Join(" ", item.Properties().Select(p => p.Value.ToString()));
                var (best, confidence) = BestMatch(text);
                results.Add(new JObject
                {
                    ["MatchedResult"] = best == null ? null : new JObject
                    {
                        ["LineItem"] = best["LineItem"], ["LineItemName"] = best["Name"], ["Unit"] = best["Unit"],
                        ["MasterFormat"] = best["MasterFormat"], ["UnitCost"] = best["UnitCost"], ["Confidence"] = confidence,
                    },
                });
            }
            string id = Guid.NewGuid().ToString("N");
            _matches[id] = (results, 0);
            return Json(200, new JObject { ["RequestId"] = id });
        }

        private (int, byte[], string) AddItem(JObject body)
        {
            string name = (string)body["Name"];
            if (string.IsNullOrWhiteSpace(name)) return Error(400, "An item needs a name.");
            string unit = ((string)body["Unit"] ?? "EACH").ToUpperInvariant();
            decimal rate = (decimal?)body["ProductionRateEachPerHour"] ?? 0, wage = (decimal?)body["LaborWagePerHour"] ?? 0;
            decimal cost = ((decimal?)body["MaterialRate"] ?? 0) + (rate > 0 ? wage / rate : 0);
            lock (_lock)
            {
                string lineItem = "DB-" + (_nextId++).ToString("D4", CultureInfo.InvariantCulture);
                _catalogue.Add(new JObject
                {
                    ["LineItem"] = lineItem, ["Name"] = name, ["MasterFormat"] = "", ["Unit"] = UnitAliases.GetValueOrDefault(unit, unit),
                    ["UnitCost"] = Math.Round(cost, 2), ["Keywords"] = $"{body["Description"]} {body["TradeType"]} {body["Quality"]}",
                });
                return Json(200, new JObject { ["LineItem"] = lineItem });
            }
        }

        /// <summary>Answers each prompt with its best catalogue line item, in MessagePack as the add-in reads it.</summary>
        private (int, byte[], string) Chat(byte[] raw)
        {
            var request = MessagePackSerializer.Deserialize<Dictionary<string, List<string>>>(raw);
            var prompts = request.GetValueOrDefault("prompt") ?? new List<string>();
            if (prompts.Count != (request.GetValueOrDefault("model")?.Count ?? 0))
                return (400, MessagePackSerializer.Serialize(new Dictionary<string, object> { ["code"] = 400, ["message"] = "Each prompt needs a model.", ["data"] = "" }), "application/x-msgpack");
            var answers = prompts.Select(p => BestMatch(p).Item is JObject item ? $"{item["LineItem"]} {item["Name"]}" : "No matching line item").ToList();
            var reply = new Dictionary<string, object> { ["code"] = 200, ["message"] = "OK", ["data"] = new Dictionary<string, object> { ["messages"] = answers } };
            return (200, MessagePackSerializer.Serialize(reply), "application/x-msgpack");
        }

        /// <summary>
        /// Per line item, the counts of the instances whose type (or assembly layer) carries it and
        /// whose Unit is the line item's catalogue unit, times the catalogue's unit cost, as CSV.
        /// Line items the catalogue lacks are left out.
        /// </summary>
        private (int, byte[], string) Estimate(string modelJson)
        {
            Dictionary<string, JObject> catalogue;
            lock (_lock) catalogue = _catalogue.GroupBy(c => (string)c["LineItem"]).ToDictionary(g => g.Key, g => g.First());
            var lineItemOfType = new Dictionary<string, string>();
            var quantities = new SortedDictionary<string, double>();
            var sections = JArray.Parse(modelJson).OfType<JObject>().SelectMany(o => o.Properties()).Select(p => p.Value).OfType<JObject>().ToList();
            foreach (var section in sections)
                foreach (JObject type in (section["ItemType"] ?? section["AssemblyType"]) as JArray ?? new JArray())
                    foreach (JObject entry in new[] { type }.Concat((type["Others"]?["Assemblies"] as JArray ?? new JArray()).OfType<JObject>()))
                        if (!string.IsNullOrEmpty((string)entry["TypeID"]) && !string.IsNullOrEmpty((string)entry["LineItem"]))
                            lineItemOfType[(string)entry["TypeID"]] = (string)entry["LineItem"];
            foreach (var section in sections)
                foreach (JObject instance in section["Instances"] as JArray ?? new JArray())
                    if (lineItemOfType.TryGetValue((string)instance["TypeID"] ?? "", out string lineItem)
                        && catalogue.TryGetValue(lineItem, out JObject item)
                        && UnitAliases.GetValueOrDefault((string)instance["Unit"] ?? "", (string)instance["Unit"]) == (string)item["Unit"])
                        quantities[lineItem] = quantities.GetValueOrDefault(lineItem) + ((double?)instance["Count"] ?? 0);

            var csv = new StringBuilder("LineItem,Name,Unit,Quantity,UnitCost,Cost\n");
            foreach (var (lineItem, quantity) in quantities)
            {
                JObject item = catalogue[lineItem];
                double unitCost = (double)item["UnitCost"];
                csv.AppendLine(string.Join(",", lineItem, $"\"{item["Name"]}\"", item["Unit"],
                    quantity.ToString("0.##", CultureInfo.InvariantCulture), unitCost.ToString("0.00", CultureInfo.InvariantCulture),
                    (quantity * unitCost).ToString("0.00", CultureInfo.InvariantCulture)));
            }
            return (200, Encoding.UTF8.GetBytes(csv.ToString()), "text/csv");
        }
    }
}
