// The one short example that plays Revit's part (Revit itself is not rebuilt): it builds a small
// model in the Revit stand-in, starts the add-in as Revit would, lists its ribbon and clicks each
// button. The window is WPF, which does not run on Linux: there the host says so and goes on.
using System;
using System.IO;
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitHost;

BelveTia.UserData.Rootfolder = Path.Combine(Path.GetTempPath(), "NorvazaHost");
BelveTia.UserData.FolderPath = BelveTia.UserData.Rootfolder;
Document doc = SampleModel.Build();
var uiApp = new UIApplication(doc);
ExternalEvent.Host = uiApp;
Console.WriteLine($"Model '{doc.Title}' opened; service: {BelveTia.RequestHandler.BaseUrl}");

var ribbon = new UIControlledApplication();
var addin = new BelveTia.Application();
Console.WriteLine($"OnStartup: {addin.OnStartup(ribbon)}");
foreach (var panel in ribbon.Panels)
{
    Console.WriteLine($"Ribbon tab '{panel.TabName}', panel '{panel.Name}':");
    foreach (var item in panel.Items)
        Console.WriteLine($"  [{(item.Enabled ? "enabled" : "disabled")}] {item.ItemText}");
}

foreach (var panel in ribbon.Panels)
{
    foreach (PushButton button in panel.Items)
    {
        if (!button.Enabled)
        {
            Console.WriteLine($"Click '{button.ItemText}': disabled until signed in, nothing runs");
            continue;
        }
        var command = (IExternalCommand)Assembly.LoadFrom(button.AssemblyName).CreateInstance(button.ClassName);
        string message = string.Empty;
        Result result = command.Execute(new ExternalCommandData(uiApp), ref message, new ElementSet());
        Console.WriteLine($"Click '{button.ItemText}': {result}{(message.Length > 0 ? " - " + message.Trim() : "")}");
        if (result == Result.Failed && !OperatingSystem.IsWindows())
            Console.WriteLine("  (WPF does not run on Linux, so the window cannot open here; going on.)");
    }
}
Console.WriteLine($"Current project: {BelveTia.UserData.Current_project_name}");
addin.OnShutdown(ribbon);
