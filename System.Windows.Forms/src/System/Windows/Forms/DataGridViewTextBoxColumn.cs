/*
 * Binds a WPF text column to the row's DataPropertyName, or to position "[n]" when none is given;
 * unlike the other column types it keeps no owner.
 */
using System.Windows.Controls;
using System.Windows.Data;

namespace System.Windows.Forms
{
  public class DataGridViewTextBoxColumn : DataGridViewColumn
  {
    Controls.DataGridTextColumn column;

    internal override void SetBinding(int columnIndex)
    {
      var path = string.IsNullOrEmpty(DataPropertyName) ? $"[{columnIndex}]" : DataPropertyName;
      column.Binding = new Binding(path);
    }

    public DataGridViewTextBoxColumn()
    {
      column = new DataGridTextColumn();
      SetColumn(column);
    }
  }
}
