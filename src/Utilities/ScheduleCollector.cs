/*
 * Builds one schedule view per category listed in UserData.Categories. CreateSchedule names each
 * schedule after its category enum without the "OST_" prefix and returns an existing schedule of
 * that exact name unchanged. Otherwise it creates a schedule in its own transaction and adds each
 * field from a fixed parameter list that the category can schedule; rooms get extra fields and a
 * filter. AddFilterToSchedule depends on AddFieldToSchedule having run first. GetSPID resolves
 * shared parameters by name, and GetViewScheduleByName looks schedules up case-insensitively.
 */
using Autodesk.Revit.DB;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.UI;
using System;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB.Architecture;
using System.Windows.Interop;
using Autodesk.Revit.Attributes;
using System.Linq.Expressions;
using System.Windows;

namespace BelveTia.Utilities
{
    class ScheduleCollector
    {
        /// <summary>
        /// Returns one schedule per category, in the order of UserData.Categories. Schedules that
        /// already exist are reused rather than created again.
        /// </summary>
        public static List<ViewSchedule> ExtractAllSchedules(Document doc)
        {
            

            List<ViewSchedule> schedules = new();
            foreach (BuiltInCategory category in UserData.Categories)
            {
                schedules.Add(ScheduleCollector.CreateSchedule(doc, category));
            }


            return schedules;
        }


        public static ViewSchedule CreateSchedule(Document doc, BuiltInCategory builtInCategory)
        {
            // For example, OST_Doors gives "Doors".
            string scheduleName = builtInCategory.ToString().Replace("OST_", "");

            var viewSchedules = new FilteredElementCollector(doc)
            .OfClass(typeof(ViewSchedule))
            .OfType<ViewSchedule>();

            // This match is case-sensitive, unlike GetViewScheduleByName.
            var existingSchedule = viewSchedules.FirstOrDefault(vs => vs.Name == scheduleName);

                if (existingSchedule != null)
                {
                    return existingSchedule;
                }

                using (Transaction t = new Transaction(doc, "Create automated schedule"))
                {
                    t.Start();

                    ViewSchedule schedule = ViewSchedule.CreateSchedule(doc, new ElementId(builtInCategory));

                    schedule.Name = scheduleName;

                    doc.Regenerate();

                    ScheduleDefinition scheduleDef = schedule.Definition;

                    // Candidate fields in column order. Any parameter the category cannot schedule
                    // is dropped without error by AddFieldToSchedule.
                    List<ElementId> parameterIds = new List<ElementId>
                    {
                    new ElementId(BuiltInParameter.ELEM_CATEGORY_PARAM_MT),
                    new ElementId(BuiltInParameter.ALL_MODEL_TYPE_NAME),
                    new ElementId(BuiltInParameter.ALL_MODEL_FAMILY_NAME),
                    new ElementId(BuiltInParameter.ALL_MODEL_MARK),
                    new ElementId(BuiltInParameter.DOOR_WIDTH),
                    new ElementId(BuiltInParameter.ALL_ASSEMBLY), // All I/P assembly
                    new ElementId(BuiltInParameter.ALL_ASSEMBLY_CODE), // All I/P assembly code
                    new ElementId(BuiltInParameter.ALL_MODEL_MODEL), // Remark
                    new ElementId(BuiltInParameter.DOOR_HEIGHT),
                    new ElementId(BuiltInParameter.HOST_VOLUME_COMPUTED), // Volume
                    new ElementId(BuiltInParameter.DOOR_HOST_WALL_WIDTH), // Wall thickness
                    new ElementId(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS), // Comments
                    new ElementId(BuiltInParameter.ALL_MODEL_URL), // URL
                    
                        
                    GetSPID("MasterFormat", doc),
                    GetSPID("LineItem", doc),
                    new ElementId(BuiltInParameter.DOOR_FINISH), // Frame finish
                    new ElementId(BuiltInParameter.DOOR_FRAME_MATERIAL), // Frame material
                    new ElementId(BuiltInParameter.DOOR_NUMBER), // Mark
                    new ElementId(BuiltInParameter.ROOM_NAME), // Host
                    new ElementId(BuiltInParameter.ROOM_NUMBER), // Host Number
                    new ElementId(BuiltInParameter.LEVEL_PARAM), // Level
                    new ElementId(BuiltInParameter.WALL_BASE_CONSTRAINT), // Base Constraint, read as Level
                    new ElementId(BuiltInParameter.IFC_GUID), // IfcGUID
                    new ElementId(BuiltInParameter.IFC_TYPE_GUID), // Type IfcGUID
                    new ElementId(BuiltInParameter.HOST_AREA_COMPUTED), // Area
                    new ElementId(BuiltInParameter.CURVE_ELEM_LENGTH) // Length

                    }; // List<ElementId>
                    // Room schedules get extra fields, including DOOR_THRESHOLD_HEIGHT, which the
                    // filter below looks for.
                    if (builtInCategory == BuiltInCategory.OST_Rooms)
                    {
                        parameterIds.Add(new ElementId(BuiltInParameter.KEYNOTE_PARAM));
                        parameterIds.Add(new ElementId(BuiltInParameter.DOOR_OPERATION_TYPE));
                        parameterIds.Add(new ElementId(BuiltInParameter.DOOR_THRESHOLD_HEIGHT));
                        parameterIds.Add(new ElementId(BuiltInParameter.ROOM_LEVEL_ID)); // Level
                        parameterIds.Add(new ElementId(BuiltInParameter.ROOM_AREA)); // Area
                    }
                    
                    foreach (ElementId parameterId in parameterIds)
                    {
                        AddFieldToSchedule(scheduleDef, parameterId);
                    }

                    if (builtInCategory == BuiltInCategory.OST_Rooms)
                    {
                        // If that field could not be added, AddFilterToSchedule shows an error
                        // dialog and returns, and the schedule is still committed without the
                        // filter.
                        AddFilterToSchedule(scheduleDef, BuiltInParameter.DOOR_THRESHOLD_HEIGHT);
                    }

                    t.Commit();

                    return schedule;

                }


        }
        /// <summary>
        /// Adds the first schedulable field whose ParameterId matches; with no match it does
        /// nothing.
        /// </summary>
        public static void AddFieldToSchedule(ScheduleDefinition definition, ElementId paramId)
        {
            var field = definition.GetSchedulableFields().FirstOrDefault(sf => sf.ParameterId == paramId);
            if (field != null)
            {
                definition.AddField(field);
            }
        }

        /// <summary>
        /// Searches only fields already added to the definition, so the field must have been added
        /// first. The HasValue filter keeps only rows where that parameter has a value.
        /// </summary>
        public static void AddFilterToSchedule(ScheduleDefinition definition, BuiltInParameter parameter)
        {
            ScheduleField? field = null;
            foreach (ScheduleFieldId fieldID in definition.GetFieldOrder())
            {
                var fieldBuffer = definition.GetField(fieldID);

                if (fieldBuffer.ParameterId == new ElementId(parameter))
                {
                    field = fieldBuffer;
                    break;
                }
            }

            if (field == null)
            {
                TaskDialog.Show("Error", $"{parameter} field not found in the schedule.");
                return;
            }
       
            ScheduleFilter filter = new ScheduleFilter(field.FieldId, ScheduleFilterType.HasValue);
            definition.AddFilter(filter);
        }

        /// <summary>
        /// A new SharedParam is made for each call and asked for the parameter's id by name.
        /// </summary>
        public static ElementId GetSPID(string paramName, Document doc)
        {
            var paramManager = new SharedParam();
            // Save the Element ID of the shared parameter
            return paramManager.GetSharedParameterIdByName(doc, paramName);
        }
        /// <summary>
        /// Matches the name ignoring case and returns the first match, or null if none matches.
        /// </summary>
        public static ViewSchedule GetViewScheduleByName(List<ViewSchedule> allSchedules, string scheduleName)
        {
            return allSchedules.FirstOrDefault(vs => vs.Name.Equals(scheduleName, StringComparison.OrdinalIgnoreCase));
        }


    }
}
