using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BelveTia;
using EstimatingService;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BelveTia.Tests
{
    /// <summary>
    /// The add-in keeps its state in statics, so every test starts from Reset: a fresh root
    /// folder for DataSaver's file, signed out, and (where asked) the sample model open. One
    /// estimating-service stand-in runs in-process for the whole run.
    /// </summary>
    public static class TestEnvironment
    {
        public const string User = "pro@norvaza.example", Password = "pro-password";
        private static readonly string Root = Path.Combine(Path.GetTempPath(), "NorvazaTests-" + Guid.NewGuid().ToString("N"));
        private static EstimatingServer _server;

        static TestEnvironment()
        {
            // DataSaver reads Rootfolder once, on first use, so it is set before anything else.
            UserData.Rootfolder = Root;
            Directory.CreateDirectory(Root);
        }

        public static EstimatingServer Server
        {
            get
            {
                if (_server == null)
                {
                    var probe = new TcpListener(IPAddress.Loopback, 0);
                    probe.Start();
                    int port = ((IPEndPoint)probe.LocalEndpoint).Port;
                    probe.Stop();
                    _server = new EstimatingServer(port);
                }
                return _server;
            }
        }

        /// <summary>Signed out, no project, an empty project folder, the service stand-in as the service; returns the sample model when asked.</summary>
        public static Document Reset(bool withModel = true, string projectName = null)
        {
            Environment.SetEnvironmentVariable("NORVAZA_SERVICE_URL", Server.Url);
            File.Delete(Path.Combine(Root, "project_data.json"));
            RequestHandler.SignedIn = false;
            RequestHandler.AuthToken = string.Empty;
            UserData.IsLoggedIn = false;
            UserData.Username = null;
            UserData.PlanTier = 0;
            UserData.ProjectId = -1;
            UserData.VersionId = -1;
            UserData.FolderPath = Path.Combine(Root, Guid.NewGuid().ToString("N"));
            UserData.Current_project_name = projectName ?? "Project " + Guid.NewGuid().ToString("N").Substring(0, 8);
            Document doc = withModel ? RevitHost.SampleModel.Build(UserData.Current_project_name) : null;
            UserData.Current_doc = doc;
            ExternalEvent.Host = doc == null ? null : new UIApplication(doc);
            return doc;
        }
    }
}
