// Stand-in for FastReport.Table (FastReport .NET, paid and not served): the table object, its rows, columns and cells the program builds.
using System.Drawing;

namespace FastReport.Table
{
    public class TableColumn : ComponentBase { }

    public class TableRow : ComponentBase
    {
        public TableCell this[int column] => (TableCell)ChildObjects[column];
    }

    public class TableRowCollection : List<TableRow> { }
    public class TableColumnCollection : List<TableColumn> { }

    public class TableCell : TextObject
    {
        public int ColSpan { get; set; } = 1;
        public int RowSpan { get; set; } = 1;
        public Color FillColor { get => (Fill as SolidFill)?.Color ?? Color.Transparent; set => Fill = new SolidFill(value); }
    }

    /// <summary>A grid of cells; setting RowCount and ColumnCount adds or removes rows, columns and cells.</summary>
    public class TableObject : ReportComponentBase
    {
        public TableRowCollection Rows { get; } = new();
        public TableColumnCollection Columns { get; } = new();

        public int ColumnCount
        {
            get => Columns.Count;
            set
            {
                while (Columns.Count < value) Columns.Add(new TableColumn { Parent = this });
                while (Columns.Count > value) Columns.RemoveAt(Columns.Count - 1);
                foreach (var row in Rows) FillRow(row);
            }
        }

        public int RowCount
        {
            get => Rows.Count;
            set
            {
                while (Rows.Count < value) { var row = new TableRow { Parent = this }; FillRow(row); Rows.Add(row); }
                while (Rows.Count > value) Rows.RemoveAt(Rows.Count - 1);
            }
        }

        private void FillRow(TableRow row)
        {
            while (row.ChildObjects.Count < Columns.Count) row.AddChild(new TableCell());
            while (row.ChildObjects.Count > Columns.Count) row.ChildObjects.RemoveAt(row.ChildObjects.Count - 1);
        }
    }
}
