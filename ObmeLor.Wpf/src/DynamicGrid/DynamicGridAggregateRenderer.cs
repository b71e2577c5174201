/*
 * Renders table summary cells with custom aggregate text. For each summary column whose mapping
 * name matches the cell's column, it strips the braces from the summary's format and splits it at
 * the first colon into a command and a format. If the view's aggregate for that column implements
 * IDynamicGridSummaryAggregate, the cell content is set to that aggregate's own formatted text.
 * Otherwise the stock renderer handles the cell.
 */
using System;
using System.Linq;
using ObmeLor.Core;
using Syncfusion.Data;
using Syncfusion.Data.Extensions;
using Syncfusion.UI.Xaml.Grid;
using Syncfusion.UI.Xaml.Grid.Cells;
using System.Windows;

using GridBase=Syncfusion.UI.Xaml.Grid.DataColumnBase;
using System.Windows.Controls;

namespace ObmeLor.DynamicGrid
{
    public class DynamicGridAggregateRenderer : GridTableSummaryCellRenderer
    {
        public override void OnUpdateEditBinding(GridBase dataColumn, GridTableSummaryCell element, object dataContext)
        {
            if (DataGrid == null)
                return;
            
            if (!(dataContext is SummaryRecordEntry summaryRecordEntry) || summaryRecordEntry.SummaryRow == null)
                return;
            
            foreach (var summaryColumn in summaryRecordEntry.SummaryRow.SummaryColumns)
            {
                if (summaryColumn.MappingName.Equals(dataColumn.GridColumn.MappingName))
                {
                    // Example: "{Sum:hh':'mm}" becomes "Sum:hh':'mm", which splits into "Sum",
                    // "hh'" and "'mm"; rejoining everything after the first part with ":" restores
                    // "hh':'mm" as the format.
                    var formatString = summaryColumn.Format.Replace("{", "").Replace("}", "").Split(':');
                    string first = formatString.FirstOrDefault();
                    string rest = formatString.Length > 1 ? string.Join(":",formatString.Skip(1)) : "";

                    // The aggregate is computed from the grid's current view; the "as" cast gives
                    // null for any other aggregate type, which sends the cell to the base
                    // renderer.
                    var aggregate = Syncfusion.Data.SummaryCreator.GetSummaryAggregate(summaryColumn, DataGrid.View) as IDynamicGridSummaryAggregate;

                    if (aggregate != null)
                    {
                        ((ContentControl)element).Content = aggregate.Format(first,rest);
                    } else
                    {
                        base.OnUpdateEditBinding(dataColumn, element, dataContext );
                    }
                }
            }
            
        }
    }

}
