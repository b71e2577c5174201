/*
 * A data grid that adds a tick-image action column for marking rows as selected, keeping the
 * chosen row IDs in SelectedIDs. Clicking a row's tick toggles the IDs that GetSelectedGuids
 * returns for that row, and clicking the column header opens a Select All / Deselect All menu.
 * After each change, and whenever the filter changes, the selected IDs are intersected with the
 * IDs of rows that pass the current filter. SelectionChanged fires only when that visible set
 * differs from the one last reported.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.WPF;
using Microsoft.Win32;
using BrushConverter = System.Windows.Media.BrushConverter;

namespace ObmeLor.DynamicGrid
{
    public class DynamicSelectorGrid<T> : DynamicDataGrid<T> where T : Entity, IRemotable, IPersistent, new()
    {
        public delegate void SelectionChangedEvent(HashSet<Guid> selected);

        public event SelectionChangedEvent SelectionChanged;

        public HashSet<Guid> SelectedIDs { get; set; } = new HashSet<Guid>();

        /// <summary>
        /// The visible selected set last passed to SelectionChanged, kept as the baseline that
        /// DoSelectionChanged compares against.
        /// </summary>
        private HashSet<Guid> LastVisible = new HashSet<Guid>();

        private static ImageSource tick = Lucide.check_circle;
        
        public DynamicSelectorGrid(DynamicActionColumnPosition tickPosition)
        {
            ActionColumns.Add(new DynamicImageColumn(Selected_Image, Selected_Click) { Position = tickPosition });
        }

        private ImageSource Selected_Image(CoreRow row)
        {
            // A null row stands for the column header, which always shows the tick; a data row
            // shows it only when its ID is selected.
            return row == null
                       ? tick
                       : SelectedIDs.Contains(row.Get<T, Guid>(x => x.ID, true))
                           ? tick
                           : null;
        }

        /// <summary>
        /// Override to make one click toggle a group of IDs; by default only the clicked row's ID
        /// is returned.
        /// </summary>
        protected virtual Guid[] GetSelectedGuids(Guid id)
        {
            return new[] { id };
        }

        protected IEnumerable<Guid> FilteredGuids
        {
            get
            {
                var predicates = GetFilterPredicates();
                // A row is kept only if every filter predicate accepts it, so with no predicates
                // every row passes.
                return Data.Rows.Where(r => predicates.All(x => x.Item2.Invoke(r))).Select(x => x.Get<T, Guid>(x => x.ID, true));
            }
        }

        protected override void DoFilterChanged()
        {
            base.DoFilterChanged();

            DoSelectionChanged();
        }

        private void DoSelectionChanged()
        {
            // Example: selected {A,B,C}, filter shows A and C, LastVisible {A}; selIDs becomes
            // {A,C}, the counts differ, and the event fires with {A,C}.
            var selIDs = (new List<Guid>(SelectedIDs)).Intersect(FilteredGuids);
            
            if (selIDs.Count() != LastVisible.Count || selIDs.Any(x => !LastVisible.Contains(x)))
            {
                LastVisible = selIDs.ToHashSet();
                if (SelectionChanged != null)
                    SelectionChanged(LastVisible);
            }
        }

        private bool Selected_Click(CoreRow row)
        {
            if(row == null)
            {
                ContextMenu m = new ContextMenu();
                m.AddItem("Select All", null, SelectAll_Click);
                m.AddItem("Deselect All", null, DeselectAll_Click);
                m.IsOpen = true;
                return false;
            }

            Guid id = row.Get<T, Guid>(x => x.ID, true);

            var ids = GetSelectedGuids(id);

            // The clicked row's own state sets the direction: if it is selected, the selected IDs
            // in the group are removed, otherwise the unselected ones are added, so the whole
            // group ends up in one state.
            if (SelectedIDs.Contains(id))
            {
                foreach (Guid guid in ids.Where(x => SelectedIDs.Contains(x)))
                {
                    SelectedIDs.Remove(guid);
                    var r = Data.Rows.FirstOrDefault(r => r.Get<T, Guid>(x => x.ID, true) == guid);
                    if (r is not null) InvalidateRow(r);
                }
            }
            else
            {
                foreach (Guid guid in ids.Where(x => !SelectedIDs.Contains(x)))
                {
                    SelectedIDs.Add(guid);
                    var r = Data.Rows.FirstOrDefault(r => r.Get<T, Guid>(x => x.ID, true) == guid);
                    if (r is not null) InvalidateRow(r);
                }
            }
            DoSelectionChanged();
            // The clicked row is redrawn even when GetSelectedGuids does not include its own ID.
            InvalidateRow(row);
            
            return false;
        }

        private void DeselectAll_Click()
        {
            SelectedIDs.Clear();
            DoSelectionChanged();
            InvalidateGrid();
        }

        private void SelectAll_Click()
        {
            // Takes every loaded row, not only the filtered ones; the set that is reported is
            // still cut down to the visible rows.
            SelectedIDs = Data.Rows.Select(x => x.Get<T, Guid>(x => x.ID, true)).ToHashSet();
            DoSelectionChanged();
            InvalidateGrid();
        }

        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);

            // Whatever options the base configuration set are cleared afterwards, so this grid
            // ends up with none.
            options.Clear();
        }
    }
}
