using System;
using System.Reflection;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;

namespace BelveTia
{
    /// <summary>
    /// Revit loads this through BelveTia.addin. It builds the Norvaza ribbon: open the window,
    /// Quick Estimate and Log out; the last two are enabled only while UserData.IsLoggedIn.
    /// </summary>
    public class Application : IExternalApplication
    {
        private static PushButton _logoutButton;
        private static PushButton _quickEstimateButton;

        /// <summary>The one modeless window, while it is open. Only OpenWindow, CloseWindow and ShowSignInInOpenWindow touch it, so the rest runs where WPF cannot load.</summary>
        private static MainWindow _window;
        /// <summary>The model whose project the open window holds.</summary>
        private static Autodesk.Revit.DB.Document _windowDoc;

        public Result OnStartup(UIControlledApplication application)
        {
            const string tab = "Norvaza";
            application.CreateRibbonTab(tab);
            RibbonPanel panel = application.CreateRibbonPanel(tab, "Estimating");
            string assembly = Assembly.GetExecutingAssembly().Location;

            panel.AddItem(new PushButtonData("OpenNorvaza", "Norvaza", assembly, typeof(OpenWindowCommand).FullName) { ToolTip = "Open the Norvaza window" });
            _quickEstimateButton = panel.AddItem(new PushButtonData("QuickEstimate", "Quick Estimate", assembly, typeof(QuickEstimateCommand).FullName) { ToolTip = "Generate a quick estimate of this model" }) as PushButton;
            _logoutButton = panel.AddItem(new PushButtonData("LogOut", "Log out", assembly, typeof(LogoutCommand).FullName) { ToolTip = "Sign out of Norvaza" }) as PushButton;
            UpdateLogoutButtonState();
            return Result.Succeeded;
        }

        public Result OnShutdown(UIControlledApplication application) => Result.Succeeded;

        public static void UpdateLogoutButtonState()
        {
            if (_logoutButton != null) _logoutButton.Enabled = UserData.IsLoggedIn;
            if (_quickEstimateButton != null) _quickEstimateButton.Enabled = UserData.IsLoggedIn;
        }

        /// <summary>
        /// Takes the active document as the current one and shows the window, reusing one open for
        /// the same model. A window open for another model is closed first; when its guards keep it
        /// open, its model stays the current one.
        /// </summary>
        internal static Result ShowWindow(ExternalCommandData commandData, ref string message, bool startEstimate = false)
        {
            var doc = commandData.Application.ActiveUIDocument.Document;
            try
            {
                if (_windowDoc != null && !_windowDoc.Equals(doc) && !CloseWindow()) return Result.Cancelled;
                UserData.Current_doc = doc;
                DataSaver.SetProjectName(doc);
                OpenWindow(startEstimate);
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                message = "The Norvaza window could not open: " + ex.Message;
                return Result.Failed;
            }
        }

        private static void OpenWindow(bool startEstimate)
        {
            if (_window == null)
            {
                _window = new MainWindow();
                _window.Closed += (s, e) => { _window = null; _windowDoc = null; };
                _windowDoc = UserData.Current_doc;
                _window.Show();
            }
            _window.Activate();
            if (startEstimate) _window.StartEstimateGeneration();
        }

        private static bool CloseWindow()
        {
            _window.Close();
            return _window == null;
        }

        internal static void ShowSignInInOpenWindow() => _window?.LogoutButton_Click(null, null);
    }

    [Transaction(TransactionMode.Manual)]
    public class OpenWindowCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, Autodesk.Revit.DB.ElementSet elements) =>
            Application.ShowWindow(commandData, ref message);
    }

    [Transaction(TransactionMode.Manual)]
    public class QuickEstimateCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, Autodesk.Revit.DB.ElementSet elements) =>
            Application.ShowWindow(commandData, ref message, startEstimate: true);
    }

    /// <summary>The same as the window's Log out: the saved session is cleared and the window, if open, shows sign-in.</summary>
    [Transaction(TransactionMode.Manual)]
    public class LogoutCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, Autodesk.Revit.DB.ElementSet elements)
        {
            try { DataSaver.ClearAuth(); } catch { }
            UserData.IsLoggedIn = false;
            RequestHandler.SignedIn = false;
            RequestHandler.AuthToken = string.Empty;
            Application.UpdateLogoutButtonState();
            // An open window shows sign-in; where WPF cannot load there is no window to update.
            try { Application.ShowSignInInOpenWindow(); } catch { }
            return Result.Succeeded;
        }
    }
}
