/*
 * Describes one data grid column: its name, caption, width and alignment, a factory that builds
 * the Avalonia DataGridColumn, an optional tap callback, and a per-item text filter test.
 */
using System;
using Avalonia.Controls;
using Avalonia.Media;

namespace ObmeLor.Avalonia.Components;

public interface IAvaloniaDataGridColumn
{
    string ColumnName { get; set; }
    string Caption { get; set; }
    GridLength Width { get; set; }
    TextAlignment Alignment { get; set; }
    bool Searchable { get; }

    Action<IAvaloniaDataGridColumn, object>? Tapped { get; set; }

    DataGridColumn CreateColumn();

    bool Filter(object item, string filter);
}
