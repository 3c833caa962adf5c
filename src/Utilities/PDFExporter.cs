/*
 * Exports Revit views to PDF files in UserData.SheetPath and writes a JSON metadata file,
 * "<fileName>_metadata.json", next to them. ExportSelectedViewsToPDF works in two passes. The
 * first pass reads each printable view's name, scale, scale label and level into the metadata and
 * collects its id, and the JSON is written before any export. The second pass exports each
 * collected id to its own numbered PDF in its own transaction. GetSheetId later reads that JSON
 * back to find the number given to a named view. ExportAllViewsToPDF and extractAllSheets work
 * over the whole document held in _doc.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json;

using RevitApp = Autodesk.Revit.ApplicationServices.Application;


namespace BelveTia.Utilities
{
    
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class PDFExporter
    {
        /// <summary>
        /// The document that the export and sheet-listing methods read from and export from; the
        /// static GetSheetId does not use it.
        /// </summary>
        private readonly Document _doc;

        public PDFExporter(Document doc)
        {
            _doc = doc;
        }

        /// <summary>
        /// Reads the metadata JSON for fileName and returns the SheetId of the first entry whose
        /// Name equals targetName exactly, which is the number used as that view's PDF file name.
        /// If the file is missing or no entry matches, it returns a new random GUID, so such calls
        /// give a different id each time.
        /// </summary>
        public static string GetSheetId(string fileName, string targetName) {
            string path = System.IO.Path.Combine(UserData.SheetPath, fileName + "_metadata.json");
            if (System.IO.File.Exists(path))
            {
                var model = JsonConvert.DeserializeObject<List<dynamic>>(System.IO.File.ReadAllText(path));
                
                foreach (var item in model)
                {
                    if ((string)item.Name == targetName) return (string)item.SheetId;
                }
                
            }
            return Guid.NewGuid().ToString();
        }



        /// <summary>
        /// T is only known to be an Element, so CanBePrinted, Name and Scale are read by
        /// reflection. PDFNames receives the numbers of the PDFs that exported without error, in
        /// export order.
        /// </summary>
        public void ExportSelectedViewsToPDF<T>(List<T> views, string fileName, out List<string> PDFNames) where T : Element
        {
            // Export selected views to pdf, config instructions
            IList<ElementId> viewIds = new List<ElementId>();
            string path = System.IO.Path.Combine(UserData.SheetPath, fileName + "_metadata.json");
            if (System.IO.File.Exists(path)) System.IO.File.Delete(path);
            var metadata = new List<dynamic>();

            List<string> nonPrintable = new();

            PDFNames = new List<string>();
            // Counts printable views only, starting at 1; non-printable views are listed in
            // nonPrintable and take no number.
            int i = 1;
            foreach (var view in views)
            {
                // SheetId in the metadata is the view's position among the printable views, the
                // number that the export below gives its PDF file.
                string name = i.ToString();

                dynamic printable = view.GetType().GetProperty("CanBePrinted")?.GetValue(view, null);
                if (printable)
                {
                    try
                    {
                        // Export single pdf
                        viewIds.Add(view.Id);
                        var viewName = view.GetType().GetProperty("Name")?.GetValue(view, null);
                        int scale = (int)view.GetType().GetProperty("Scale")?.GetValue(view, null);

                        dynamic level = "N/A";

                        // For a sheet, the reported scale becomes that of the first view placed on
                        // it, and the level becomes the joined names of the levels of all plan
                        // views on it.
                        if (view is ViewSheet sheet)
                        {
                            // The collector is scoped to the sheet's id, so it yields only the
                            // viewports placed on this sheet.
                            List<Autodesk.Revit.DB.View> placedViews = ((from vp in new FilteredElementCollector(sheet.Document, sheet.Id).OfClass(typeof(Viewport)).Cast<Viewport>()
                                                                   select (sheet.Document.GetElement(vp.ViewId) as Autodesk.Revit.DB.View)).ToList());
                            if (placedViews.Any())
                            {
                                scale = placedViews.First().Scale;
                            }
                            // The set drops repeated names, so two plans on Level 1 and one on
                            // Level 2 give "Level 1, Level 2".
                            HashSet<string> levelNames = new HashSet<string>();
                            foreach (Autodesk.Revit.DB.View placedView in placedViews)
                            {
                                ViewPlan plan = placedView as ViewPlan;
                                if (plan != null)
                                {
                                    Level planLevel = sheet.Document.GetElement(plan.GenLevel.Id) as Level;
                                    if (planLevel != null) levelNames.Add(planLevel.Name);
                                }
                            }


                            level = levelNames.Any() ? string.Join(", ", levelNames) : "N/A";
                        } else if (view is ViewPlan viewPlan) {
                            Level lvl = view.Document.GetElement(viewPlan.GenLevel.Id) as Level;
                            if (lvl != null) level = lvl.Name;

                        }
                        // Scales with no entry in the label map fall back to the 1"=1'-0" label.
                        string scaleString = RevitUtility.GetImperialScaleLabel(scale);

                        // These property names are written to the JSON; GetSheetId reads Name and
                        // SheetId from them.
                        metadata.Add(new { Name = viewName, Scale = scale, ScaleString = scaleString, SheetId = name, Level = level });

                    }
                    catch (Exception ex)
                    {
                        // A failure here leaves the view out of the metadata. Its id may already
                        // be in viewIds, and i still advances below.
                        Console.WriteLine("Error exporting view: " + ex.Message);
                    }
                    i++;
                } else
                {
                    var viewName = (string)view.GetType().GetProperty("Name")?.GetValue(view, null);
                    nonPrintable.Add(viewName);
                }
            }



            // The metadata is written in full before any PDF is exported.
            System.IO.File.WriteAllText(path, JsonConvert.SerializeObject(metadata, Formatting.Indented));

            // Restarts numbering for file names. It advances for every view, exported or not, so
            // each file keeps the SheetId that the metadata gave its view.
            i = 1;
            foreach (ElementId id in viewIds)
            {
                View? view = _doc.GetElement(id) as View;
                if (view == null) continue;
                // Each view gets its own transaction. A failed export is logged and its number is
                // not added to PDFNames.
                using (Transaction transaction = new Transaction(_doc))
                {
                    try
                    {
                        transaction.Start("Export PDF");
                        var options = new PDFExportOptions
                        {
                            FileName = i.ToString(),
                        };

                        _doc.Export(UserData.SheetPath, new List<ElementId> { id }, options);

                        transaction.Commit();
                        PDFNames.Add(i.ToString());
                    }               
                    catch (Exception ex)
                    {
                        Console.WriteLine("Error exporting view: " + ex.Message);
                    }
                }
                i++;
            }
            if (nonPrintable.Count > 0)
            {
                // Names every skipped view in one dialog after all exports have run.
                TaskDialog.Show("Success with minor error", "Skipped " + string.Join(", ", nonPrintable) + " because it is not printable.");
            }
       }


        /// <summary>
        /// Collects every printable view in the document and passes all their ids to one export
        /// call into folderpath, with the file name set to "test.pdf".
        /// </summary>
        public void ExportAllViewsToPDF(string folderpath)
        {
            FilteredElementCollector collector = new FilteredElementCollector(_doc);
            collector.OfClass(typeof(View));

            IList<ElementId> viewIds = new List<ElementId>();
            foreach (View view in collector)
            {
                if (view.CanBePrinted)
                {
                    try
                    {
                        // Export single pdf
                        ViewSet viewSet = new ViewSet();
                        viewSet.Insert(view);
                        viewIds.Add(view.Id);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Error exporting view: " + view.Name + " - " + ex.Message);
                    }
                }
            }

            // Unlike the per-view export, this has no catch, so an export error reaches the
            // caller.
            using (Transaction transaction = new Transaction(_doc))
            {
#pragma warning disable CA1416
                transaction.Start("Export PDF");
                var options = new PDFExportOptions();
                options.FileName = "test.pdf";
                _doc.Export(folderpath, viewIds, options);
                transaction.Commit();
               
#pragma warning restore CA1416
            }

        }

        /// <summary>
        /// Returns every sheet instance in the document, in the collector's order; element types
        /// are excluded.
        /// </summary>
        public List<ViewSheet> extractAllSheets()
        {
            FilteredElementCollector collector = new FilteredElementCollector(_doc)
            .OfClass(typeof(ViewSheet))
            .WhereElementIsNotElementType();

            FilteredElementIdIterator it = collector.GetElementIdIterator();
            it.Reset();
            List<ViewSheet> sheets = new List<ViewSheet>();
            while (it.MoveNext())
            {
                ElementId eId = it.Current;
                var vs = _doc.GetElement(eId) as ViewSheet;
                sheets.Add(vs);
            }

            return sheets;
        }
    }
}
