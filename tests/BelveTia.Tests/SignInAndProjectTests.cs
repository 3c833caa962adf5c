/*
 * These tests drive the add-in's sign-in, saved session, project creation, line-item matching and
 * chat clients against the estimating service that TestEnvironment runs in-process. Because login
 * and project state live in statics on RequestHandler, UserData and DataSaver, every test that
 * touches them calls TestEnvironment.Reset first. The tests then check navigation events, error
 * messages, saved files and the value of DataSaver.WindowToOpen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.UI;
using BelveTia;
using BelveTia.Models;
using BelveTia.Services;
using BelveTia.Utilities;
using BelveTia.ViewModels;
using Xunit;
using static BelveTia.Models.RequestMatchClient;

namespace BelveTia.Tests
{
    public class SignInAndProjectTests
    {
        [Fact]
        public async Task SignIn_WithTheRightPassword_SavesTheSessionAndLeadsToProjectCreation()
        {
            TestEnvironment.Reset();
            // Both navigation events record where the view model sends the user. Reset leaves no
            // project saved, so a good sign-in should choose project creation over sync.
            var vm = new SignInViewModel(1) { Username = TestEnvironment.User, Password = TestEnvironment.Password };
            string went = null;
            vm.OnNavigateToCreateProject += () => went = "create";
            vm.OnNavigateToSync += () => went = "sync";

            await vm.SignInAsync();

            Assert.Equal("create", went);
            Assert.Equal("", vm.ErrorMessage);
            // Login state is kept in two separate statics, and a sign-in has to set both of them.
            Assert.True(UserData.IsLoggedIn && RequestHandler.SignedIn);
            Assert.Equal(TestEnvironment.User, UserData.Username);
            // Reset sets PlanTier to 0, so the "Pro" label can only have come from the sign-in
            // reply.
            Assert.Equal("Pro", UserData.PlanLabel);
            // QuickSignIn later depends on this saved copy of the token.
            Assert.Equal(RequestHandler.AuthToken, DataSaver.GetAuthSession());
        }

        [Fact]
        public async Task SignIn_IsRefused_ForAWrongPassword_AndForAnEmptyFieldWithoutARequest()
        {
            TestEnvironment.Reset();
            var vm = new SignInViewModel(1) { Username = TestEnvironment.User, Password = "wrong" };
            bool navigated = false;
            vm.OnNavigateToSync += () => navigated = true;
            vm.OnNavigateToCreateProject += () => navigated = true;

            await vm.SignInAsync();
            Assert.Contains("Wrong user name or password", vm.ErrorMessage);
            Assert.False(vm.IsLoading);

            // With the service unreachable, a request would fail with another message.
            Environment.SetEnvironmentVariable("NORVAZA_SERVICE_URL", "http://127.0.0.1:9");
            // The URL stays on the unreachable port after this test, and the next test's Reset
            // points it back at the service.
            vm.Password = "";
            await vm.SignInAsync();
            Assert.Equal("Enter your user name and password.", vm.ErrorMessage);
            // No navigation handler fired on either attempt, and neither failed attempt set a
            // login flag.
            Assert.False(navigated || UserData.IsLoggedIn || RequestHandler.SignedIn);
        }

        [Fact]
        public async Task WindowToOpen_FollowsSignInAndProjectCreation()
        {
            TestEnvironment.Reset();
            // This test walks WindowToOpen through three values: 0 when signed out, 2 when signed
            // in with no project, and 1 once a project exists.
            Assert.Equal(0, await DataSaver.WindowToOpen());

            Assert.True(await RequestHandler.SignIn(TestEnvironment.User, TestEnvironment.Password));
            Assert.Equal(2, await DataSaver.WindowToOpen());
            // The sign-in reply also sets the org id.
            Assert.Equal(7, UserData.OrgId);

            // "1000" has only four digits. CreateAsync refuses it without raising the event, and
            // WindowToOpen stays at 2.
            var create = new CreateProjectViewModel { Zipcode = "1000" };
            bool created = false;
            create.OnNavigateToSync += () => created = true;
            await create.CreateAsync();
            Assert.False(created);
            Assert.Equal("Enter a five-digit zip code.", create.ErrorMessage);
            Assert.Equal(2, await DataSaver.WindowToOpen());

            create.Zipcode = "10010";
            await create.CreateAsync();
            Assert.True(created);
            // The zip code is stored under the project name in DataSaver's file, which Reset
            // deletes before each test.
            Assert.Equal("10010", DataSaver.GetZipCode(UserData.Current_project_name));
            Assert.Equal(1, await DataSaver.WindowToOpen());
            // A new project starts with one branch, "Version 1", selected as the latest version.
            // Its folder sits under the project name.
            Assert.Equal(new[] { "Version 1" }, UserData.ProjectBranch.Keys);
            Assert.Equal("Version 1", UserData.SelectedBranch);
            Assert.Equal(1, UserData.LatestVersion);
            Assert.EndsWith(System.IO.Path.Combine(UserData.Current_project_name, "Version 1"), UserData.FolderPath);
        }

        [Fact]
        public async Task QuickSignIn_UsesTheSavedSession_UntilLogOutClearsIt()
        {
            TestEnvironment.Reset();
            Assert.False(await RequestHandler.QuickSignIn());
            Assert.True(await RequestHandler.SignIn(TestEnvironment.User, TestEnvironment.Password));
            // Only the in-memory session is cleared here, and the saved session stays on disk, so
            // the QuickSignIn below has to succeed from that file.
            RequestHandler.SignedIn = false;
            RequestHandler.AuthToken = "";
            UserData.IsLoggedIn = false;
            // The ribbon is built before the quiet sign-in so the test can check that its buttons
            // are enabled afterwards.
            var ribbon = new UIControlledApplication();
            new Application().OnStartup(ribbon);

            Assert.True(await RequestHandler.QuickSignIn());
            Assert.True(UserData.IsLoggedIn);
            // The ribbon's Quick Estimate and Log out follow the quiet sign-in too.
            Assert.All(ribbon.Panels.Single().Items.Cast<PushButton>(), b => Assert.True(b.Enabled));
            Assert.Equal(TestEnvironment.User, UserData.Username);

            string message = "";
            // Logging out clears both flags and also the saved session, so another QuickSignIn
            // fails and WindowToOpen falls back to 0.
            new LogoutCommand().Execute(new ExternalCommandData(ExternalEvent.Host), ref message, new Autodesk.Revit.DB.ElementSet());
            Assert.False(RequestHandler.SignedIn || UserData.IsLoggedIn);
            Assert.False(await RequestHandler.QuickSignIn());
            Assert.Equal(0, await DataSaver.WindowToOpen());
        }

        [Fact]
        public void LoadCookies_OfAnEmptyFile_GivesAnEmptyContainer()
        {
            // GetTempFileName creates a zero-byte file, and loading it yields an empty container
            // rather than an exception.
            Assert.Equal(0, UserData.LoadCookies(System.IO.Path.GetTempFileName()).Count);
        }

        [Fact]
        public async Task CreateItemAsync_AddsAnItemThatTheServiceThenMatches()
        {
            TestEnvironment.Reset();
            await RequestHandler.SignIn(TestEnvironment.User, TestEnvironment.Password);
            // The item is created with unit "SF", but the match below reports "SQFT" for it, as
            // the service gives it.
            string lineItem = await new AddItemClient().CreateItemAsync("Terrazzo tile", "Polished terrazzo flooring", "Finishes", 10m, 50m, 12m, "Premium", "SF");

            var results = await new LineItemMatchService().MatchAsync("10001", new[]
            {
                new LineItemMatchService.MatchRequestItem { SharedParamIndex = 0, Payload = new ReceiveMatchItem { FamilyName = "Floor", TypeName = "Terrazzo", Material = "Polished terrazzo" } },
            }, null);

            var match = Assert.Single(results);
            Assert.Equal(lineItem, match.LineItem);
            Assert.Equal("SQFT", match.Unit);
            Assert.Equal(17.0, match.UnitCost);
            // An item with empty fields is refused with an InvalidOperationException.
            await Assert.ThrowsAsync<InvalidOperationException>(() => new AddItemClient().CreateItemAsync("", "", "", 0, 0, 0, "", "EA"));
        }

        [Fact]
        public async Task ChatGPT_GivesOneAnswerPerPrompt_AndErrorEntriesWhenRefused()
        {
            // These chat calls need no Revit document, so Reset opens no sample model.
            TestEnvironment.Reset(withModel: false);
            await RequestHandler.SignIn(TestEnvironment.User, TestEnvironment.Password);
            var client = new ChatGPTClient();
            var prompts = new List<string> { "interior wood door", "gypsum board wall finish", "zzz" };

            // The optimized call returns one answer per prompt, in prompt order, and "zzz" gets
            // the no-match text.
            var answers = await client.BatchSendChatGPTOptimized(prompts);
            Assert.Equal(new[] { "LI-081400 Interior wood door", "LI-092900 Gypsum board", "No matching line item" }, answers);
            // The plain batch call returns a single string that joins the same answers with
            // newlines.
            var joined = Assert.Single(await client.BatchSendChatGPT(prompts));
            Assert.Equal(string.Join("\n", answers), joined);

            // With a token the service does not accept, each prompt gets its own error entry. The
            // joined call returns exactly one entry.
            RequestHandler.AuthToken = "expired";
            Assert.Equal(new[] { "Error: Unauthorized", "Error: Unauthorized", "Error: Unauthorized" }, await client.BatchSendChatGPTOptimized(prompts));
            Assert.Equal(new[] { "Error: Unauthorized" }, await client.BatchSendChatGPT(prompts));
        }

        [Theory]
        [InlineData("10010", "10001")]   // a prefix with a valid entry
        [InlineData("07030", "10001")]   // a prefix with invalid entries only: the nearest valid one
        [InlineData("99950", "99950")]   // a prefix the data lacks: the input itself
        public void ZipcodeMapper_GivesTheBestShippedZipcode(string input, string expected)
        {
            // The mapper reads no add-in state, so these cases need no Reset.
            Assert.Equal(expected, ZipcodeMapper.GetBestZipcode(input));
        }
    }
}
