/*
 * Gathers sheets and views from a document into sorted lists, and finds one of them by name in a
 * list already gathered.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BelveTia.Utilities
{
    /// <summary>
    /// Collects sheets and views from the document.
    /// </summary>
    public static class ViewCollector
    {
        public static List<ViewSheet> ExtractAllSheets(Document doc)
        {
            FilteredElementCollector collector
                      = new FilteredElementCollector(doc)
                        .OfClass(typeof(ViewSheet))
                        .WhereElementIsNotElementType();


            // Only element IDs are walked, and each ID is turned into a sheet with GetElement.
            FilteredElementIdIterator itor = collector.GetElementIdIterator();
            itor.Reset();
            List<ViewSheet> allViewSheets = new();

            while (itor.MoveNext())
            {
                ElementId vsId = itor.Current;
                ViewSheet vSheet = doc.GetElement(vsId) as ViewSheet;
                allViewSheets.Add(vSheet);
            }

            // Sorted by string comparison, so "A10" comes before "A2".
            IOrderedEnumerable<ViewSheet> sortedSheets = allViewSheets
                .OrderBy(vs => vs.SheetNumber);


            return sortedSheets.ToList();
        }

        public static List<View> ExtractAllViews(Document doc)
        {
            FilteredElementCollector collector
                      = new FilteredElementCollector(doc)
                        .OfClass(typeof(View))
                        .WhereElementIsNotElementType();


            FilteredElementIdIterator itor = collector.GetElementIdIterator();
            itor.Reset();

            List<View> allViews = new();

            while (itor.MoveNext())
            {
                ElementId viewId = itor.Current;
                View v = doc.GetElement(viewId) as View;
                // Only 3D, plan and section views are kept. A failed cast gives null, which
                // matches none of these types and is skipped too.
                if (v is not View3D && v is not ViewPlan && v is not ViewSection) continue;
                allViews.Add(v);
            }

            // sort views by their type name
            IOrderedEnumerable<View> sortedViews = allViews
                .OrderBy(vs => vs.GetType().Name);

            return sortedViews.ToList();
        }

        public static ViewSheet? GetViewSheetByName(List<ViewSheet> allSheets, string sheetName)
        {
            // Returns the first sheet whose name matches, ignoring case, or null when none does.
            return allSheets.FirstOrDefault(vs => vs.Name.Equals(sheetName, StringComparison.OrdinalIgnoreCase));
        }

        public static View? GetViewByName(List<View> allViews, string viewName)
        {
            // Matches on the view's Title, not its Name, ignoring case, and returns null when
            // nothing matches.
            return allViews.FirstOrDefault(vs => vs.Title.Equals(viewName, StringComparison.OrdinalIgnoreCase));
        }
    }
}
