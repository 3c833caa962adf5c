/*
 * Tests of ribbon setup, the open and log-out commands, and per-project settings. Button state
 * follows UserData.IsLoggedIn through Application.UpdateLogoutButtonState. DataSaver keeps each
 * project's zip code, construction type, zoning and quality under its project name, alongside the
 * saved session token. ProjectSettingsViewModel reads those settings and writes changes straight
 * back.
 */
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BelveTia;
using Xunit;

namespace BelveTia.Tests
{
    public class RibbonAndSettingsTests
    {
        [Fact]
        public void OnStartup_BuildsTheRibbon_AndLogOutFollowsSignIn()
        {
            Document doc = TestEnvironment.Reset();
            var ribbon = new UIControlledApplication();
            Assert.Equal(Result.Succeeded, new Application().OnStartup(ribbon));
            var buttons = ribbon.Panels.Single().Items.Cast<PushButton>().ToList();
            // One panel with three push buttons, of which only the first is enabled while signed
            // out.
            Assert.Equal(new[] { "Norvaza", "Quick Estimate", "Log out" }, buttons.Select(b => b.ItemText));
            Assert.Equal(new[] { true, false, false }, buttons.Select(b => b.Enabled));

            UserData.IsLoggedIn = true;
            Application.UpdateLogoutButtonState();
            // Setting the flag alone is not enough; the buttons change only when
            // UpdateLogoutButtonState is called.
            Assert.True(buttons[1].Enabled && buttons[2].Enabled);

            // The open command takes the active document and its project name, even where the window cannot open.
            UserData.Current_doc = null;
            string message = "";
            new OpenWindowCommand().Execute(new ExternalCommandData(new UIApplication(doc)), ref message, new ElementSet());
            Assert.Same(doc, UserData.Current_doc);
            Assert.Equal(doc.Title, UserData.Current_project_name);

            // A saved token that logging out must clear, so GetAuthSession gives "" afterwards.
            DataSaver.SaveJson("saved-token", "someone");
            Assert.Equal(Result.Succeeded, new LogoutCommand().Execute(new ExternalCommandData(new UIApplication(doc)), ref message, new ElementSet()));
            Assert.False(UserData.IsLoggedIn);
            Assert.False(buttons[1].Enabled || buttons[2].Enabled);
            Assert.Equal("", DataSaver.GetAuthSession());
        }

        [Fact]
        public void DataSaver_KeepsEachProjectsSettingsAcrossAReload()
        {
            TestEnvironment.Reset(withModel: false);
            DataSaver.SetZipCode("House A", "10001");
            DataSaver.SetConstructionType("House A", "Type III (Ordinary)");
            DataSaver.SaveJson("token-1", "ann");
            DataSaver.SetZoning("House B", "Commercial");

            // Reading the file back returns the settings of both projects and the token.
            var reloaded = DataSaver.LoadJson();
            Assert.Equal("10001", reloaded.PrjInfo["House A"].ZipCode);
            Assert.Equal("token-1", reloaded.AuthSession);
            Assert.Equal("Type III (Ordinary)", DataSaver.GetConstructionType("House A"));
            Assert.Equal("Residential", DataSaver.GetZoning("House A"));
            Assert.Equal("Commercial", DataSaver.GetZoning("House B"));
            // A project with no stored settings gets the defaults: Residential zoning and a Type V
            // construction type.
            Assert.Equal("Type V (Wood-Framed)", DataSaver.GetConstructionType("Unknown"));
        }

        [Fact]
        public void ProjectSettingsViewModel_ShowsAndStoresTheProjectsSettings()
        {
            TestEnvironment.Reset(withModel: false);
            DataSaver.SetQualityType(UserData.Current_project_name, "Premium");
            var settings = new ViewModels.ProjectSettingsViewModel();
            // Values are read when the view model is created.
            Assert.Equal("Premium", settings.Quality);
            Assert.Equal("Residential", settings.Zoning);

            settings.ConstructionType = "Type I (Fire-Resistive)";
            settings.ZipCode = "60601";
            // Property setters store the value for the current project at once.
            Assert.Equal("Type I (Fire-Resistive)", DataSaver.GetConstructionType(UserData.Current_project_name));

            DataSaver.SetZoning(UserData.Current_project_name, "Commercial");
            // A change made through DataSaver shows only after RefreshSettings, which keeps the
            // zip code set earlier.
            settings.RefreshSettings();
            Assert.Equal("Commercial", settings.Zoning);
            Assert.Equal("60601", settings.ZipCode);
            Assert.Equal(new[] { "Project", "Database", "Plan" }, settings.SettingsPages);
        }
    }
}
