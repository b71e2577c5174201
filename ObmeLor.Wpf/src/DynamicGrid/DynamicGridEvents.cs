/*
 * Argument types for grid events. Selection and before-refresh handlers can cancel through
 * CancelEventArgs, and a cell-click handler can mark the click handled.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

using ObmeLor.Core;

namespace ObmeLor.DynamicGrid
{
    public class AfterEditorValueChangedArgs
    {
        public string ColumnName { get; set; }
        public Dictionary<string, object> ChangedValues { get; set; }
        public AfterEditorValueChangedArgs(string columnName, Dictionary<string, object> changedValues)
        {
            this.ColumnName = columnName;
            this.ChangedValues = changedValues;
        }
    }

    public class DynamicGridSelectionEventArgs : CancelEventArgs
    {
        public DynamicGridSelectionEventArgs(CoreRow[] rows)
        {
            this.Rows = rows;
        }

        /// <summary>
        /// The rows are fixed at construction, though the array elements themselves can still be
        /// replaced.
        /// </summary>
        public CoreRow[] Rows { get; }
    }

    public class DynamicGridCellClickEventArgs : HandledEventArgs
    {
        public CoreRow Row { get; set; }
        public DynamicColumnBase Column { get; set; }

        public DynamicGridCellClickEventArgs(CoreRow row, DynamicColumnBase column)
        {
            Row = row;
            Column = column;
        }
    }

    public class BeforeRefreshEventArgs : CancelEventArgs
    {
        public BeforeRefreshEventArgs()
        {
        }
    }

    public class AfterRefreshEventArgs : EventArgs
    {
        public AfterRefreshEventArgs()
        {
        }
    }

    public class GenerateColumnsEventArgs
    {
        /// <summary>
        /// Columns cannot be reassigned, but handlers can still change the contents of the
        /// collection.
        /// </summary>
        public DynamicGridColumns Columns { get; private set; }

        public GenerateColumnsEventArgs(DynamicGridColumns columns)
        {
            Columns = columns;
        }
    }

    public class SaveColumnsEventArgs
    {
        public DynamicGridColumns Columns { get; private set; }

        public SaveColumnsEventArgs(DynamicGridColumns columns)
        {
            Columns = columns;
        }
    }

    public class GetAvailableColumnsEventArgs
    {
        public GetAvailableColumnsEventArgs(List<DynamicGridColumn> columns)
        {
            this.Columns = columns;
        }

        /// <summary>
        /// Unlike the generate and save arguments, handlers here may replace the whole list.
        /// </summary>
        public List<DynamicGridColumn> Columns { get; set; }
    }
}
