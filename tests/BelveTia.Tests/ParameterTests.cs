/*
 * Tests of Norvaza2RevitHandler and SharedParam. They cover binding the four shared parameters,
 * writing an item's values on every instance of its type, reporting success through
 * CompletionSource, and reusing an existing schedule. The handler is given its document, category,
 * names and items before Execute is called.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BelveTia;
using BelveTia.Views;
using Xunit;

namespace BelveTia.Tests
{
    public class ParameterTests
    {
        /// <summary>
        /// The four shared parameter names the handler binds and fills.
        /// </summary>
        private static readonly List<string> Names = new List<string> { "MasterFormat", "LineItem", "LineItemName", "Description" };

        [Fact]
        public void Handler_BindsTheNorvazaParameters_AndWritesThemOnTheTypesInstances()
        {
            Document doc = TestEnvironment.Reset();
            Assert.Equal(0, SharedParam.DoesParameterExist(doc, BuiltInCategory.OST_Doors, "MasterFormat"));
            // This group is expected to be gone once the handler has run.
            doc.Add(new Group());

            var handler = new Norvaza2RevitHandler
            {
                Doc = doc,
                Category = BuiltInCategory.OST_Doors,
                SharedParamNames = Names,
                Items = new ObservableCollection<SharedParameterItem>
                {
                    new SharedParameterItem { FamilyName = "Single-Flush", TypeName = "36in x 84in", MasterFormat = "08 14 00", LineItem = "LI-081400", LineItemName = "Interior wood door" },
                },
                CompletionSource = new System.Threading.Tasks.TaskCompletionSource<bool>(),
            };
            // Execute runs synchronously here, so CompletionSource already holds the result and
            // Task.Result does not wait.
            handler.Execute(new UIApplication(doc));

            Assert.True(handler.CompletionSource.Task.Result);
            var doors = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Doors).WhereElementIsNotElementType().ToList();
            // All three doors, in a room or not, get the type's line item; Description, given no
            // value, reads as an empty string.
            Assert.Equal(3, doors.Count);
            Assert.All(doors, d => Assert.Equal("LI-081400", d.LookupParameter("LineItem").AsString()));
            Assert.All(doors, d => Assert.Equal("", d.LookupParameter("Description").AsString()));
            Assert.True(handler.HasBindings());
            Assert.Equal(1, SharedParam.DoesParameterExist(doc, BuiltInCategory.OST_Doors, "MasterFormat"));
            // Walls are bound too but not yet filled; windows have no instances.
            Assert.Equal(0, SharedParam.DoesParameterExist(doc, BuiltInCategory.OST_Walls, "MasterFormat"));
            Assert.Equal(2, SharedParam.DoesParameterExist(doc, BuiltInCategory.OST_Windows, "MasterFormat"));
            Assert.Empty(new FilteredElementCollector(doc).OfClass(typeof(Group)));

            // A second call finds the schedule that the first one made.
            var shared = new SharedParam();
            shared.CreateSharedParamSchedule(doc, "LineItem", BuiltInCategory.OST_Doors);
            shared.CreateSharedParamSchedule(doc, "LineItem", BuiltInCategory.OST_Doors);
            // The schedule's name is built from the category enum's name and the parameter name.
            Assert.Single(new FilteredElementCollector(doc).OfClass(typeof(ViewSchedule)), v => v.Name == "OST_Doors Schedule with LineItem");
        }

        [Fact]
        public void Handler_WithoutItems_ChangesNothingAndReportsFalse()
        {
            Document doc = TestEnvironment.Reset();
            // With no Items, the handler must report false and add no bindings.
            var handler = new Norvaza2RevitHandler { Doc = doc, Category = BuiltInCategory.OST_Doors, SharedParamNames = Names, CompletionSource = new System.Threading.Tasks.TaskCompletionSource<bool>() };
            handler.Execute(new UIApplication(doc));
            Assert.False(handler.CompletionSource.Task.Result);
            Assert.False(handler.HasBindings());
        }
    }
}
