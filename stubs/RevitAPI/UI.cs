// Stand-in for Revit's API (the host, not rebuilt): the ribbon, commands, external events and
// task dialogs. The ribbon only records its buttons, so the host example can list and click them;
// an external event runs its handler at once; a task dialog prints.
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    public enum Result { Cancelled = -1, Succeeded = 0, Failed = 1 }

    public enum TaskDialogResult { None, Ok, Cancel }

    public enum ExternalEventRequest { Accepted, Pending, Denied, TimedOut }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    public class UIDocument
    {
        public UIDocument(Document document) { Document = document; }
        public Document Document { get; }
    }

    public class UIApplication
    {
        public UIApplication(Document activeDocument) { ActiveUIDocument = new UIDocument(activeDocument); }
        public UIDocument ActiveUIDocument { get; }
        public ApplicationServices.Application Application => ActiveUIDocument.Document.Application;
    }

    public class ExternalCommandData
    {
        public ExternalCommandData(UIApplication application) { Application = application; }
        public UIApplication Application { get; }
    }

    public class ExternalEvent
    {
        private readonly IExternalEventHandler _handler;
        private ExternalEvent(IExternalEventHandler handler) { _handler = handler; }

        /// <summary>Stand-in only: the application that raised events hand to their handlers.</summary>
        public static UIApplication Host { get; set; }

        public static ExternalEvent Create(IExternalEventHandler handler) => new ExternalEvent(handler);

        public ExternalEventRequest Raise()
        {
            _handler.Execute(Host);
            return ExternalEventRequest.Accepted;
        }

        public void Dispose() { }
    }

    public static class TaskDialog
    {
        public static TaskDialogResult Show(string title, string mainInstruction)
        {
            Console.WriteLine($"[TaskDialog] {title}: {mainInstruction}");
            return TaskDialogResult.Ok;
        }
    }

    public abstract class RibbonItemData
    {
        protected RibbonItemData(string name) { Name = name; }
        public string Name { get; }
        public string ToolTip { get; set; }
    }

    public class PushButtonData : RibbonItemData
    {
        public PushButtonData(string name, string text, string assemblyName, string className) : base(name)
        {
            Text = text; AssemblyName = assemblyName; ClassName = className;
        }

        public string Text { get; }
        public string AssemblyName { get; }
        public string ClassName { get; }
    }

    public abstract class RibbonItem
    {
        public string Name { get; internal set; }
        public string ItemText { get; set; }
        public string ToolTip { get; set; }
        public bool Enabled { get; set; } = true;
    }

    public class PushButton : RibbonItem
    {
        public string AssemblyName { get; internal set; }
        public string ClassName { get; internal set; }
    }

    public class RibbonPanel
    {
        internal RibbonPanel(string tab, string name) { TabName = tab; Name = name; }
        public string TabName { get; }
        public string Name { get; }
        public List<RibbonItem> Items { get; } = new List<RibbonItem>();

        public RibbonItem AddItem(RibbonItemData itemData)
        {
            // Only push buttons can be made here; any other item data throws InvalidCastException.
            // Revit's AddItem also takes other kinds, such as pulldown and split button data.
            var data = (PushButtonData)itemData;
            var button = new PushButton { Name = data.Name, ItemText = data.Text, ToolTip = data.ToolTip, AssemblyName = data.AssemblyName, ClassName = data.ClassName };
            Items.Add(button);
            return button;
        }
    }

    public class UIControlledApplication
    {
        public List<string> Tabs { get; } = new List<string>();
        public List<RibbonPanel> Panels { get; } = new List<RibbonPanel>();

        public void CreateRibbonTab(string tabName)
        {
            if (Tabs.Contains(tabName)) throw new ArgumentException($"Tab '{tabName}' already exists.");
            Tabs.Add(tabName);
        }

        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            if (!Tabs.Contains(tabName)) throw new ArgumentException($"Tab '{tabName}' does not exist.");
            var panel = new RibbonPanel(tabName, panelName);
            Panels.Add(panel);
            return panel;
        }
    }
}
