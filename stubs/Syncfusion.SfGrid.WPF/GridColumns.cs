// Stand-in for Syncfusion.UI.Xaml.Grid's columns, stacked headers and summaries (Syncfusion.SfGrid.WPF, paid and not served): the members the program uses.
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Syncfusion.Data;

namespace Syncfusion.UI.Xaml.Grid
{
    public enum FilteredFrom { None, FilterRow, CheckboxFilter, AdvancedFilter, Programmatic }

    /// <summary>What the grid and tree grid columns share.</summary>
    public abstract class GridColumnBase : DependencyObject
    {
        public string MappingName { get; set; } = "";
        public string HeaderText { get; set; } = "";
        public double Width { get; set; } = double.NaN;
        public double MinimumWidth { get; set; }
        /// <summary>
        /// ActualWidth is Width, or 0 while Width is unset (NaN), unlike the real column, whose
        /// ActualWidth is the width it was laid out at.
        /// </summary>
        public double ActualWidth => double.IsNaN(Width) ? 0 : Width;
        public bool AllowSorting { get; set; } = true;
        public bool AllowEditing { get; set; }
        public bool AllowFocus { get; set; } = true;
        public bool IsHidden { get; set; }
        public bool ShowToolTip { get; set; }
        public bool ShowHeaderToolTip { get; set; }
        public bool ImmediateUpdateColumnFilter { get; set; }
        public bool AllowBlankFilters { get; set; } = true;
        public TextAlignment TextAlignment { get; set; }
        public VerticalAlignment VerticalAlignment { get; set; }
        public TextWrapping TextWrapping { get; set; }
        public HorizontalAlignment HorizontalHeaderContentAlignment { get; set; }
        public Thickness Padding { get; set; }
        public GridLengthUnitType ColumnSizer { get; set; }
        public Style? CellStyle { get; set; }
        public Style? HeaderStyle { get; set; }
        public Style? FilterRowCellStyle { get; set; }
        public DataTemplate? HeaderTemplate { get; set; }
        public DataTemplate? CellTemplate { get; set; }
        public DataTemplate? EditTemplate { get; set; }
        public DataTemplateSelector? CellTemplateSelector { get; set; }
        public BindingBase? ValueBinding { get; set; }
        public BindingBase? DisplayBinding { get; set; }
        public bool SetCellBoundValue { get; set; }
        public UpdateSourceTrigger UpdateTrigger { get; set; }
        public ColumnFilter ColumnFilter { get; set; }
        public Visibility FilterRowOptionsVisibility { get; set; }
        public string FilterRowEditorType { get; set; } = "TextBox";
        public FilterRowCondition FilterRowCondition { get; set; }
        public FilteredFrom FilteredFrom { get; set; }
        public ObservableCollection<FilterPredicate> FilterPredicates { get; } = new();
    }

    public class GridColumn : GridColumnBase { }
    public class GridTextColumn : GridColumn { }
    public class GridTimeSpanColumn : GridColumn
    {
        public string Format { get; set; } = "";
    }
    public class GridCheckBoxColumn : GridColumn { }
    public class GridTemplateColumn : GridColumn { }
    public class GridHyperlinkColumn : GridColumn { }

    public class GridNumericColumn : GridColumn
    {
        public int NumberDecimalDigits { get; set; }
        public string NumberGroupSeparator { get; set; } = ",";
        public System.Windows.Media.Int32Collection NumberGroupSizes { get; set; } = new();
    }

    public class GridCurrencyColumn : GridColumn
    {
        public string CurrencySymbol { get; set; } = "$";
        public int CurrencyDecimalDigits { get; set; } = 2;
        public string CurrencyGroupSeparator { get; set; } = ",";
        public System.Windows.Media.Int32Collection CurrencyGroupSizes { get; set; } = new();
    }

    public class GridDateTimeColumn : GridColumn
    {
        public string CustomPattern { get; set; } = "";
    }

    public class GridComboBoxColumn : GridColumn
    {
        public System.Collections.IEnumerable? ItemsSource { get; set; }
        public string DisplayMemberPath { get; set; } = "";
        public string SelectedValuePath { get; set; } = "";
    }

    public class GridImageColumn : GridColumn
    {
        public double ImageHeight { get; set; }
        public double ImageWidth { get; set; }
        public System.Windows.Media.Stretch Stretch { get; set; }
    }


    public class StackedColumn
    {
        public string ChildColumns { get; set; } = "";
        public string HeaderText { get; set; } = "";
        public string MappingName { get; set; } = "";
    }

    public class StackedHeaderRow
    {
        public string Name { get; set; } = "";
        public ObservableCollection<StackedColumn> StackedColumns { get; } = new();
    }

    public class GridSummaryColumn : ISummaryColumn
    {
        public string Name { get; set; } = "";
        public string MappingName { get; set; } = "";
        public ISummaryAggregate? CustomAggregate { get; set; }
        public SummaryType SummaryType { get; set; }
        public string Format { get; set; } = "";
        public DataTemplateSelector? TemplateSelector { get; set; }
    }

    public class GridSummaryRow : ISummaryRow
    {
        public string Name { get; set; } = "";
        public bool ShowSummaryInRow { get; set; }
        public string Title { get; set; } = "";
        public ObservableCollection<ISummaryColumn> SummaryColumns { get; set; } = new();
    }

    public class GridTableSummaryRow : GridSummaryRow
    {
        public TableSummaryRowPosition Position { get; set; }
    }

    public enum TableSummaryRowPosition { Top, Bottom }
}
