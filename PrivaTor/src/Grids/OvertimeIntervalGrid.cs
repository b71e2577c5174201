/*
 * Edits the intervals that belong to an overtime record in a one-to-many grid, and requires the
 * list to end with exactly one AllThereafter interval. Init hides the interval type column.
 * DoReconfigureEditors turns off the Interval editor while any edited row is AllThereafter.
 * BeforeSave calls the base check first and then throws when the ordering rules are broken.
 */
using System;
using System.Linq;
using System.Linq.Expressions;

using Selnoto.Classes;

using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.WPF;

using Syncfusion.UI.Xaml.Grid;

namespace PrivaTor.Grids
{
    public class OvertimeIntervalGrid : DynamicOneToManyGrid<Overtime, OvertimeInterval>
    {

        protected override void Init()
        {
            base.Init();
            HiddenColumns.Add(x => x.IntervalType);
        }

        protected override void DoReconfigureEditors(DynamicEditorGrid grid, OvertimeInterval[] items)
        {
            base.DoReconfigureEditors(grid, items);
            var interval = grid.FindEditor(nameof(OvertimeInterval.Interval));
            if (interval != null)
            {
                // The current IsEnabled is combined with the new check, so an editor the base
                // already disabled stays disabled. A selection with one AllThereafter row disables
                // the editor for the whole batch.
                interval.SetEnabled(interval.IsEnabled && !items.Any(x => x.IntervalType == OvertimeIntervalType.AllThereafter));
            }
		}

        public override void BeforeSave(object item)
        {
            base.BeforeSave(item);
            if (Items.Count == 0)
            {
                throw new Exception("There must be at least one overtime interval.");
            }
            // SkipLast(1) checks every row except the final one. Types [AllThereafter,
            // AllThereafter] fail here, and [another type, AllThereafter] pass on to the next
            // check.
            if (Items.SkipLast(1).Any(x => x.IntervalType == OvertimeIntervalType.AllThereafter))
            {
                throw new Exception($"Only the last interval may have [IntervalType] = '{OvertimeIntervalType.AllThereafter}'");
            }
            // Last() cannot throw here because the empty case has already been rejected above.
            if (Items.Last().IntervalType != OvertimeIntervalType.AllThereafter)
            {
                throw new Exception($"The last overtime interval must have [IntervalType] = '{OvertimeIntervalType.AllThereafter}'");
            }
        }
    }
}
