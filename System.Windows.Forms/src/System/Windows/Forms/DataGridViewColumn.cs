/*
 * Base wrapper that gives a WPF DataGridColumn, supplied by a subclass through SetColumn, a
 * WinForms-style surface. The grid calls SetOwner and then SetBinding when the column is added;
 * until then Owner is null. HeaderText, Visible, Width and ReadOnly forward to the WPF column,
 * while the remaining plain properties are only stored.
 */
using System.Windows.Controls;

namespace System.Windows.Forms
{
  public class DataGridViewColumn
  {
    string dataPropertyName;

    internal DataGridView Owner { get; private set; }

    internal DataGridColumn column { get; private set; }

    public string Name { get; set; }

    public string HeaderText
    {
      get { return column.Header?.ToString(); }
      set { column.Header = value; }
    }

    public bool Visible
    {
      get { return column.Visibility == Windows.Visibility.Visible; }
      set { column.Visibility = value ? Windows.Visibility.Visible : Windows.Visibility.Collapsed; }
    }

    public DataGridViewAutoSizeColumnMode AutoSizeMode { get; set; }

    public DataGridViewCellStyle DefaultCellStyle { get; set; } = new DataGridViewCellStyle();

    public bool DisplayStyleForCurrentCellOnly { get; set; }

    public string DataPropertyName
    {
      get { return dataPropertyName; }
      set
      {
        if (dataPropertyName != value)
        {
          dataPropertyName = value;
          // Rebuilt only on a real change; adding the column to a grid rebinds it again with its
          // position.
          SetBinding(-1);
        }
      }
    }

    public bool Frozen { get; set; }

    public float FillWeight { get; set; }

    public int Width
    {
      // Stored width is divided by Owner.DpiScale; e.g. at 1.5, setting 100 stores (int)66.67 =
      // 66, and reading returns Round(99.0) = 99.
      get { return Owner == null ? (int)column.Width.Value : (int)Math.Round(column.Width.Value * Owner.DpiScale); }
      set
      {
        var width = Owner == null ? value : (int)(value / Owner.DpiScale);
        column.Width = new DataGridLength(width);
      }
    }

    public int MinimumWidth { get; set; }

    public bool ReadOnly
    {
      get { return column.IsReadOnly; }
      set { column.IsReadOnly = value; }
    }

    public DataGridViewTriState Resizable { get; set; }

    internal void SetOwner(DataGridView owner)
    {
      Owner = owner;
    }

    protected internal void SetColumn(DataGridColumn column)
    {
      this.column = column;
    }

    internal virtual void SetBinding(int columnIndex) { }
  }
}
