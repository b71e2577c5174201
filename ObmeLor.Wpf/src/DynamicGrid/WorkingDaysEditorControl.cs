/*
 * Edits a week of working hours that is stored as a serialized string. The editor is a three-row
 * grid with a label column, then one column for each day from Sunday to Saturday, holding the Box,
 * From and To elements of a WorkingDayHoursEditor. A change in any day editor runs the base change
 * check. Reading serializes the day values in list order. Writing deserializes a list, pads any
 * missing days with defaults and assigns the values to the editors by index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ObmeLor.Core;
using ObmeLor.WPF;
using System.Windows.Media;

namespace ObmeLor.DynamicGrid
{
    public class WorkingDaysEditorControl : DynamicEditorControl<string, WorkingDaysEditor>
    {
        /// <summary>
        /// Day editors in creation order, so index i matches DayOfWeek value i, which UpdateValue
        /// relies on; only CreateEditor fills this list.
        /// </summary>
        private List<WorkingDayHoursEditor> _editors = new();
        public override void Configure()
        {
        }

        protected override FrameworkElement CreateEditor()
        {
            var grid = new Grid();
            grid.AddColumn();
            grid.AddRow();
            grid.AddRow();
            grid.AddRow();

            Label box = new Label()
                { Content = "Day:", VerticalAlignment = VerticalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 0, 0) };

            Label from = new Label()
                { Content = "Start:", VerticalAlignment = VerticalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 5, 0, 0) };

            Label to = new Label()
                { Content = "End:", VerticalAlignment = VerticalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 5, 0, 0) };

            grid.AddChild(box, 0, 0);
            grid.AddChild(from, 1, 0);
            grid.AddChild(to, 2, 0);

            // Creating Sunday first keeps each list index equal to the day's DayOfWeek number,
            // matching the padding in UpdateValue.
            CreateDayEditor(grid, DayOfWeek.Sunday);
            CreateDayEditor(grid, DayOfWeek.Monday);
            CreateDayEditor(grid, DayOfWeek.Tuesday);
            CreateDayEditor(grid, DayOfWeek.Wednesday);
            CreateDayEditor(grid, DayOfWeek.Thursday);
            CreateDayEditor(grid, DayOfWeek.Friday);
            CreateDayEditor(grid, DayOfWeek.Saturday);

            return grid;
        }

        private void CreateDayEditor(Grid grid, DayOfWeek day)
        {
            // The new column index is read before the column is added, so after the label column
            // Sunday gets column 1, Monday column 2, and so on.
            var col = grid.ColumnDefinitions.Count;
            grid.AddColumn(System.Windows.GridUnitType.Star, 1.0);
            var editor = new WorkingDayHoursEditor(day);
            grid.AddChild(editor.Box, 0, col);
            grid.AddChild(editor.From, 1, col);
            grid.AddChild(editor.To, 2, col);
            editor.OnChanged += Editor_OnChanged;
            _editors.Add(editor);
        }

        private void Editor_OnChanged()
        {
            CheckChanged();
        }

        public override int DesiredHeight()
        {
            return int.MaxValue;
        }

        public override int DesiredWidth()
        {
            return int.MaxValue;
        }

        public override void SetColor(Color color)
        {
            foreach (var editor in _editors)
            {
                editor.From.SetColor(color);
                editor.To.SetColor(color);
            }
        }

        public override void SetFocus()
        {
            
        }

        protected override string RetrieveValue()
        {
            return _editors
                .ToList(x => x.GetValue())
                .Serialize(false);
        }

        protected override void UpdateValue(string value)
        {
            var values = value.Deserialize<List<WorkingDayHours>>(false) ?? new List<WorkingDayHours>();

            // A null result starts from an empty list. The list count serves as the day: with 5
            // entries, Friday (5) is added as a working day from 9:00 to 17:00 and Saturday (6) as
            // a non-working day.
            while (values.Count < 7)
            {
                var day = (DayOfWeek)values.Count;
                if (day == DayOfWeek.Sunday || day == DayOfWeek.Saturday)
                {
                    values.Add(new WorkingDayHours()
                    {
                        IsWorkingDay = false
                    });
                }
                else
                {
                    values.Add(new WorkingDayHours()
                    {
                        IsWorkingDay = true,
                        StartTime = TimeSpan.FromHours(9),
                        EndTime = TimeSpan.FromHours(17),
                    });
                }
            }

            // This needs CreateEditor to have run so that seven editors exist; entries after the
            // seventh are ignored.
            for (int i = 0; i < 7; i++)
            {
                _editors[i].SetValue(values[i]);
            }
        }
    }
}
