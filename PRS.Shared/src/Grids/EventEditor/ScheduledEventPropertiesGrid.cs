/*
 * Edits a scheduled event's properties while keeping the day-of-week settings and the
 * next-schedule date mutually exclusive by Period. Minute, Hour and Day enable the day-of-week
 * list and disable the date, and Week, Month and Year do the reverse. The rule is applied when
 * each editor is customised and again whenever Period changes. The chosen Period is also passed to
 * the nested ScheduledEventDayOfWeekGrid so it can pick its columns.
 */
using System.Collections.Generic;

using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using Selnoto.Classes;
using PRS.Shared.Events;

namespace PRS.Shared.Grids.EventEditor
{

    internal class ScheduledEventPropertiesGrid : DynamicItemsListGrid<ScheduledEventProperties>
    {

        /// <summary>
        /// These column wrappers are used both to match editor column names and to supply property
        /// names when finding editors.
        /// </summary>
        private readonly Column<ScheduledEventProperties> PeriodColumn = new(x => x.Period);
        private readonly Column<ScheduledEventProperties> DayOfWeekSettingsColumn = new(x => x.DayOfWeekSettings);
        private readonly Column<ScheduledEventProperties> NextScheduleColumn = new(x => x.NextSchedule);

        protected override void CustomiseEditor(IDynamicEditorForm form, ScheduledEventProperties[] items, DynamicGridColumn column, BaseEditor editor)
        {
            base.CustomiseEditor(form, items, column, editor);

            // Only the first item's Period decides, even when several items are edited together.
            var item = items[0];
            
            if (DayOfWeekSettingsColumn.IsEqualTo(column.ColumnName))
            {
                editor.Editable = (item.Period is SchedulePeriod.Minute or SchedulePeriod.Hour or SchedulePeriod.Day) ? Editable.Enabled : Editable.Disabled;
            }
            else if (NextScheduleColumn.IsEqualTo(column.ColumnName))
            {
                editor.Editable = (item.Period is SchedulePeriod.Minute or SchedulePeriod.Hour or SchedulePeriod.Day) ? Editable.Disabled : Editable.Enabled;
            }
        }

        protected override void DoReconfigureEditors(DynamicEditorGrid grid, ScheduledEventProperties[] items)
        {
            base.DoReconfigureEditors(grid, items);

            if (grid.Form.TryFindEditor<ListEmbeddedListEditorControl>(DayOfWeekSettingsColumn.Property, out var editor))
            {
                // Runs when the embedded grid is customised, handing it the first item's Period as
                // it stands at that moment.
                editor.CustomiseGrid = g =>
                {
                    if (g is ScheduledEventDayOfWeekGrid dayOfWeekGrid)
                    {
                        dayOfWeekGrid.Period = items[0].Period;
                    }
                };
            }
        }

        protected override void OnAfterEditorValueChanged(DynamicEditorGrid? grid, ScheduledEventProperties[] items, AfterEditorValueChangedArgs args, Dictionary<string, object> changes)
        {
            base.OnAfterEditorValueChanged(grid, items, args, changes);

            if (grid is null)
            {
                return;
            }

            // Reacts only when Period is among the changed values and holds a SchedulePeriod.
            if (args.ChangedValues.TryGetValue(PeriodColumn.Property, out var value) && value is SchedulePeriod newPeriod)
            {
                // Update the UI
                
                var daysOfWeekEditor = grid.Form.FindEditor<ListEmbeddedListEditorControl>(DayOfWeekSettingsColumn.Property);
                var nextEditor = grid.Form.FindEditor<DateTimeEditorControl>(NextScheduleColumn.Property);
                
                // If either editor cannot be found, neither is changed.
                if (daysOfWeekEditor is not null && nextEditor is not null) 
                {
                    // Any value outside the six listed cases leaves both editors as they were.
                    switch (newPeriod)
                    {
                        case SchedulePeriod.Minute or SchedulePeriod.Hour or SchedulePeriod.Day:
                            daysOfWeekEditor.IsEnabled = true;
                            nextEditor.IsEnabled = false;
                            break;
                        case SchedulePeriod.Week or SchedulePeriod.Month or SchedulePeriod.Year:
                            daysOfWeekEditor.IsEnabled = false;
                            nextEditor.IsEnabled = true;
                            break;
                    }
                }
            }
            
        }
    }
}
