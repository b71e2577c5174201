using ObmeLor.Clients;
using ObmeLor.Core;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Syncfusion.Data.Extensions;
using Syncfusion.UI.Xaml.Grid;
using Syncfusion.UI.Xaml.TreeGrid;

namespace ObmeLor.DynamicGrid
{
    /// <summary>
    /// Adds editing, saving and column events to IBaseDynamicGrid.
    /// </summary>
    public interface IDynamicGrid : IBaseDynamicGrid
    {

        /// <summary>
        /// Raised whenever a new row is to be added to the grid.
        /// </summary>
        event OnCreateItem OnCreateItem;

        /// <summary>
        /// Raised after rows are saved in the grid.
        /// </summary>
        event EntitySaveEvent OnAfterSave;

        /// <summary>
        /// Same delegate as OnAfterSave: receives the editor form and the items.
        /// </summary>
        event EntitySaveEvent OnBeforeSave;

        /// <summary>
        /// Raised after a DynamicGrid has generated columns (from layout or automatically)
        /// </summary>
        /// <param name="sender">The grid sending this event</param>
        /// <param name="args">Parameters for the event</param>
        event GenerateColumnsEvent OnGenerateColumns;

        /// <summary>
        /// Raised whenever columns are changed and saved.
        /// </summary>
        event SaveColumnsEvent OnSaveColumns;

        /// <summary>
        /// Unlike the other events here, the delegate takes no sender, only the args.
        /// </summary>
        event GetAvailableColumnsEvent GetAvailableColumns;

        /// <summary>
        /// Define the lookup filters for columns
        /// </summary>
        event OnDefineFilter OnDefineFilter;

        /// <summary>
        /// Raised for each editor made (each Editor). Use this to customise the editors 
        /// generated for the columns.
        /// </summary>
        event OnCustomiseEditor OnCustomiseEditor;

        /// <summary>
        /// The columns list, allowing full control over which columns are visible and in which positions.
        /// </summary>
        DynamicGridColumns MasterColumns { get; }

        /// <summary>
        /// A list of columns to be hidden from this grid
        /// </summary>
        void AddHiddenColumn(string column);

        /// <summary>
        /// Setup an DynamicEditorForm / type window to operate as an editor for the provided items.
        /// </summary>
        void InitialiseEditorForm(IDynamicEditorForm editor, object[] items, Func<Type, CoreTable>? pageDataHandler = null, bool preloadPages = false);
        
        /// <summary>
        /// Raised after an editor value has changed.
        /// </summary>
        event OnAfterEditorValueChanged OnAfterEditorValueChangedEvent;

        /// <summary>
        /// Parameter defaults match InitialiseEditorForm: no page data handler and no preloading.
        /// </summary>
        bool EditItems(object[] items, Func<Type, CoreTable>? PageDataHandler = null, bool PreloadPages = false);

        /// <summary>
        /// Builds DynamicGridColumns from an IColumns set.
        /// </summary>
        DynamicGridColumns ExtractColumns(IColumns columns);
    }

    /// <summary>
    /// Each member below is keyed by a column name, as listed by ColumnNames.
    /// </summary>
    public interface IDynamicGridColumnSchema
    {
        IEnumerable<string> ColumnNames { get; }

        DynamicGridColumn GetColumn(string column);

        string GetComment(string column);

        bool IsVisible(string column);

    }


}
