/*
 * Grid of meetings. It clears the inherited options and turns on adding, deleting, editing, row
 * filtering and column selection.
 */
using System.Windows;
using Selnoto.Classes;
using ObmeLor.DynamicGrid;

namespace PrivaTor
{
    public class MeetingGrid : DynamicDataGrid<Meeting>
    {
        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);

            options.Clear();

            options.AddRows = true;
            options.DeleteRows = true;
            options.EditRows = true;
            options.FilterRows = true;
            options.SelectColumns = true;
        }
    }
}
