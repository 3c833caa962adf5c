// The one short example that plays Revit's part (Revit itself is not rebuilt): it builds a small
// model in the Revit stand-in, starts the add-in as Revit would, lists its ribbon and clicks each
// button. The window is WPF, which does not run on Linux: there the host says so and goes on.
// Given a user name and password (and the estimating service running), it then goes through the
// window's jobs with the view models the window binds to.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BelveTia;
using BelveTia.ViewModels;
using RevitHost;

UserData.Rootfolder = Path.Combine(Path.GetTempPath(), "NorvazaHost");
UserData.FolderPath = UserData.Rootfolder;
Document doc = SampleModel.Build();
var uiApp = new UIApplication(doc);
ExternalEvent.Host = uiApp;
Console.WriteLine($"Model '{doc.Title}' opened; service: {RequestHandler.BaseUrl}");

// Revit's UIControlledApplication has no public constructor; Revit passes one to OnStartup.
var ribbon = new UIControlledApplication();
var addin = new BelveTia.Application();
Console.WriteLine($"OnStartup: {addin.OnStartup(ribbon)}");
void Click(string text)
{
    var button = ribbon.Panels.SelectMany(p => p.Items).OfType<PushButton>().Single(b => b.ItemText == text);
    if (!button.Enabled)
    {
        Console.WriteLine($"Click '{text}': disabled until signed in, nothing runs");
        return;
    }
    var command = (IExternalCommand)Assembly.LoadFrom(button.AssemblyName).CreateInstance(button.ClassName);
    string message = string.Empty;
    Result result = command.Execute(new ExternalCommandData(uiApp), ref message, new ElementSet());
    Console.WriteLine($"Click '{text}': {result}{(message.Length > 0 ? " - " + message.Trim() : "")}");
    if (result == Result.Failed && !OperatingSystem.IsWindows())
        Console.WriteLine("  (WPF does not run on Linux, so the window cannot open here; going on.)");
}
void ListRibbon()
{
    foreach (var panel in ribbon.Panels)
    {
        Console.WriteLine($"Ribbon tab '{panel.TabName}', panel '{panel.Name}':");
        foreach (var item in panel.Items) Console.WriteLine($"  [{(item.Enabled ? "enabled" : "disabled")}] {item.ItemText}");
    }
}

ListRibbon();
foreach (string text in new[] { "Norvaza", "Quick Estimate", "Log out" }) Click(text);
Console.WriteLine($"Current project: {UserData.Current_project_name}");

if (args.Length >= 2)
{
    var signIn = new SignInViewModel(1) { Username = args[0], Password = args[1] };
    signIn.OnNavigateToCreateProject += () => Console.WriteLine("Signed in: the window would now ask to create the project.");
    signIn.OnNavigateToSync += () => Console.WriteLine("Signed in: the project exists, the window would show its tabs.");
    await signIn.SignInAsync();
    if (!UserData.IsLoggedIn)
    {
        Console.WriteLine(signIn.ErrorMessage);
        return;
    }
    Application.UpdateLogoutButtonState();
    ListRibbon();
    if (UserData.ProjectId == -1)
    {
        var create = new CreateProjectViewModel { Zipcode = args.Length > 2 ? args[2] : "10010" };
        await create.CreateAsync();
        Console.WriteLine(create.ErrorMessage.Length > 0 ? create.ErrorMessage : $"Created project {UserData.ProjectId} '{UserData.Current_project_name}'");
    }
    Console.WriteLine($"Versions: {string.Join(", ", await RequestHandler.GetProjectVersionAsList())}; files go to {UserData.FolderPath}");

    var categories = new SharedParamViewModel();
    foreach (var category in new[] { BuiltInCategory.OST_Doors, BuiltInCategory.OST_Walls, BuiltInCategory.OST_Floors })
    {
        categories.LoadCategory(category);
        await categories.MatchAsync();
        bool saved = await categories.SaveAsync();
        foreach (var item in categories.Items)
            Console.WriteLine($"Categories: {item.FamilyName} / {item.TypeName} ({item.Material}) -> {item.LineItem} {item.DisplayLineItemName}{(saved ? ", saved" : ", not saved")}");
    }

    var modeling = new SaveAndSyncViewModel();
    for (int step = 1; step <= 3; step++)
    {
        Console.WriteLine($"Modeling step {modeling.CurrentStep}, {modeling.StepTitle}: {string.Join(", ", modeling.StepItems.Select(i => i.Name + (i.IsSelected ? " [x]" : " [ ]")))}");
        await modeling.NextAsync();
    }
    Console.WriteLine($"Modeling step {modeling.CurrentStep}, {modeling.StepTitle} {modeling.ErrorMessage}");

    var quick = new QuickEstimateViewModel();
    await quick.RunAsync();
    string estimate = Path.Combine(UserData.FolderPath, "Estimate.csv");
    File.WriteAllBytes(estimate, quick.EstimateContent);
    Console.WriteLine($"Quick estimate saved to {estimate}:");
    Console.WriteLine(File.ReadAllText(estimate).TrimEnd());
    Click("Log out");
    ListRibbon();
}
addin.OnShutdown(ribbon);
