/*
 * Lists the days of the week for a scheduled event, with Enabled toggled by a tick action column
 * rather than shown as a normal column. Items are edited directly in the grid, not through a row
 * editor. The columns depend on Period, which must be set before columns load: a Day period shows
 * only the day and a start time captioned Time, while any other period also shows EndTime.
 */
using System;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Media;

using ObmeLor.Core;

using Selnoto.Classes;
using PRS.Shared.Events;
using ObmeLor.DynamicGrid;

namespace PRS.Shared.Grids.EventEditor
{
    internal class ScheduledEventDayOfWeekGrid : DynamicItemsListGrid<ScheduledEventDayOfWeek>
    {
        private static readonly ImageSource _tick = Lucide.check_circle;

        public SchedulePeriod Period { get; set; }

        protected override void Init()
        {
            base.Init();
            
            HiddenColumns.Add(x => x.Enabled);

            ActionColumns.Add(new DynamicTickColumn<ScheduledEventDayOfWeek, bool>(x => x.Enabled, _tick, _tick, null, Enabled_Click));
        }

        protected override void DoReconfigure(DynamicGridOptions options)
        {

            base.DoReconfigure(options);

            options.DirectEdit = true;
            options.HideDirectEditButton = true;
            options.EditRows = false;
        }

        private bool Enabled_Click(CoreRow row)
        {
            if (row is null)
            {
                // A null row changes nothing and returns false; otherwise Enabled is flipped and
                // saved, and the method returns true.
                return false;
            }
            var item = LoadItem(row);
            item.Enabled = !item.Enabled;
            SaveItem(item);
            return true;
        }

        protected override DynamicGridColumns LoadColumns()
        {

            var result = new DynamicGridColumns<ScheduledEventDayOfWeek>();

            result.Add(x => x.DayOfWeek);
            result.Add(x => x.StartTime, caption: Period == SchedulePeriod.Day ? "Time" : "StartTime");

            if (Period != SchedulePeriod.Day)
            {
                result.Add(x => x.EndTime);
            }

            return result;

        }
    }
}
