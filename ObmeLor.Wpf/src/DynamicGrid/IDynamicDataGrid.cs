/*
 * Joins the dynamic-grid contracts with an optional columns tag, a loader for editor columns, and
 * the grid's data Type.
 */
using System;
using System.Windows;
using Syncfusion.XlsIO;
using Syncfusion.UI.Xaml.Grid;
using ObmeLor.WPF;
using System.Windows.Controls;
using Syncfusion.Data;
using Syncfusion.UI.Xaml.TreeGrid;

using ObmeLor.Core;
using Syncfusion.UI.Xaml.ScrollAxis;

namespace ObmeLor.DynamicGrid
{
    public interface IDynamicDataGrid : IDynamicGrid, IBaseDynamicGrid
    {
        string? ColumnsTag { get; set; }
        IColumns LoadEditorColumns();
        Type DataType { get; }
    }
}
