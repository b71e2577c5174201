// Stand-in for Syncfusion.UI.Xaml.Kanban (Syncfusion.SfKanban.WPF, paid and not served): the board's cards and columns as the program sets them; it lays out no cards.
using System.Collections;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.syncfusion.com/wpf", "Syncfusion.UI.Xaml.Kanban")]

namespace Syncfusion.UI.Xaml.Kanban
{
    public class SfKanban : Control
    {
        public IEnumerable? ItemsSource { get; set; }
        public ObservableCollection<KanbanColumn> Columns { get; } = new();
        public bool AutoGenerateColumns { get; set; } = true;
        public string ColumnMappingPath { get; set; } = "Category";
        public double MinColumnWidth { get; set; }
        public double ColumnWidth { get; set; }
        public DataTemplate? CardTemplate { get; set; }
    }

    public class KanbanColumn : Control
    {
        public string Title { get; set; } = "";
        /// <summary>The card categories shown in this column, comma separated.</summary>
        public string Categories { get; set; } = "";
        public bool AllowDrag { get; set; } = true;
        public bool AllowDrop { get; set; } = true;
        public bool IsExpanded { get; set; } = true;
    }

    public class KanbanModel
    {
        public string ID { get; set; } = "";
        public string Title { get; set; } = "";
        public string Description { get; set; } = "";
        public object? Category { get; set; }
        public object? ColorKey { get; set; }
        public string[] Tags { get; set; } = [];
        public string? ImageURL { get; set; }
    }
}
