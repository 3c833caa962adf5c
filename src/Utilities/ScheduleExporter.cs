/*
 * Writes a schedule view to disk in one of two ways: as tab-separated text in
 * UserData.SchedulePath.Txt through the schedule's own export, or as comma-joined text in
 * UserData.FolderPath, built by reading the schedule's cell text.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.IO;

namespace BelveTia.Utilities
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public static class ScheduleExporter
    {
        /// <summary>
        /// The export runs inside a committed transaction. Any failure is shown in a dialog and not
        /// thrown again, so callers carry on without the file.
        /// </summary>
        public static void ExportSelectedSchedule(Document doc, ViewSchedule vs)
        {
            try
            {
                using (Transaction tx = new Transaction(doc))
                {
                    tx.Start("Export txt");
                    ViewScheduleExportOptions exportOptions = new ViewScheduleExportOptions();
                    vs.Export(UserData.SchedulePath.Txt,
         vs.Name + ".txt", exportOptions);
                    tx.Commit();
                }
            }
            catch (Exception ex)
            {
                TaskDialog.Show("Error", "Error exporting view: " + vs.Name + " - " + ex.Message);
            }
        }


    
/// <summary>
/// The first line takes header row 0 for as many columns as the body has. Then each body row is
/// written with its cells joined by commas and no quoting, overwriting any earlier file of the same
/// name.
/// </summary>
public static void ExportScheduleToCSV(Document doc, ViewSchedule schedule)
{
    string scheduleName = schedule.Name;
    string filePath = Path.Combine(UserData.FolderPath, scheduleName + ".csv");

    using (StreamWriter writer = new StreamWriter(filePath))
    {
        TableData tableData = schedule.GetTableData();
        TableSectionData sectionData = tableData.GetSectionData(SectionType.Body);
        List<string> headers = new List<string>();
        // Extract header names
        for (int i = 0; i < sectionData.NumberOfColumns; i++)
        {
            headers.Add(schedule.GetCellText(SectionType.Header, 0, i));
        }
        writer.WriteLine(string.Join(",", headers));

        for (int row = 0; row < sectionData.NumberOfRows; row++)
        {
            List<string> rowData = new List<string>();
            for (int col = 0; col < sectionData.NumberOfColumns; col++)
            {
                rowData.Add(schedule.GetCellText(SectionType.Body, row, col));
            }
            writer.WriteLine(string.Join(",", rowData));
        }
    }
}

    }
}
