using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

using Syncfusion.UI.Xaml.Grid;
using Syncfusion.UI.Xaml.TreeGrid;
using Syncfusion.Data;
using Syncfusion.Data.Extensions;

using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.WPF;
using System.Collections;
using Syncfusion.Windows.Shared;
using ObmeLor.Configuration;
using Syncfusion.UI.Xaml.ScrollAxis;
using System.Windows.Media.Animation;
using System.ComponentModel.Design;


namespace ObmeLor.DynamicGrid
{
    public interface IDynamicGridEditorColumn : IDynamicColumnBase
    {
        /// <summary>
        /// Definition is settable, so the column's DynamicGridColumn can be replaced after
        /// creation.
        /// </summary>
        DynamicGridColumn Definition { get; set; }

        /// <summary>
        /// MappingName pairs with the SfDataGrid column and TreeMappingName with the SfTreeGrid
        /// column, matching the two create methods below.
        /// </summary>
        string MappingName { get; }
        string TreeMappingName { get; }

        /// <summary>
        /// <para>Additional columns to fetch for this particular column.</para>
        /// <para>Useful when you're combining columns to create one value, or to include
        /// data from a joined table</para>
        /// </summary>
        List<String> ExtraColumns { get; }

        /// <summary>
        /// Get-only, so they are set by the implementing column, not by the grid.
        /// </summary>
        bool VariableWidth { get; }
        bool VariableHeight { get; }

        /// <summary>
        /// Whether this column can be filtered or not.
        /// </summary>
        bool Filtered { get; }

        /// <summary>
        /// True if this column is mapping directly to a column in the database. This indicates it can be edited.
        /// </summary>
        bool Editable { get; }

        IDynamicGridSummary Summary();

        /// <summary>
        /// One factory per Syncfusion grid type, so one column definition serves both SfDataGrid
        /// and SfTreeGrid.
        /// </summary>
        GridColumn CreateGridColumn();
        TreeGridColumn CreateTreeGridColumn();

        /// <summary>
        /// Update the column based on the given grid UI component.
        /// This will set the available columns.
        /// </summary>
        /// <param name="grid">The grid UI component - normally the grid implementation itself</param>
        void UpdateUIComponent(IDynamicGridGridUIComponent component);
    }

    public interface IDynamicGridGridUIComponent
    {
        IList<DynamicColumnBase> ColumnList { get; }
        /// <summary>
        /// An int here, while IBaseDynamicGrid.RowHeight is a double.
        /// </summary>
        int RowHeight { get; }
    }

    /// <summary>
    /// GetEntity returns a BaseObject, not a TEntity, so callers cast to TEntity.
    /// </summary>
    public interface IDynamicGridEditorColumn<TEntity> : IDynamicGridEditorColumn ,IDynamicColumnBase
    {
        /// <summary>
        /// Retrieve the value within the <typeparamref name="TEntity"/> associated with this editor
        /// </summary>
        Func<BaseObject> GetEntity { get; set; }

        /// <summary>
        /// Fired whenever the value of an editor column changes.
        /// </summary>
        event DynamicColumnEntityChangedEvent EntityChanged;
        /// <summary>
        /// Fires the <see cref="DynamicColumnEntityChangedEvent"/> / <see cref="EntityChanged"/> event, to inform the column
        /// that it's value (<paramref name="columnname"/>) has changed.
        /// </summary>
        /// <param name="columnname">The name of the column changed</param>
        /// <param name="changes">Any changes being made to the column</param>
        void DoEntityChanged(string columnname, Dictionary<string, object?> changes);
    }
}
