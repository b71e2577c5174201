/*
 * Wraps a WPF template column with no cell template set and keeps the base SetBinding, which does
 * nothing.
 */
namespace System.Windows.Forms
{
  public class DataGridViewImageColumn : DataGridViewColumn
  {
    Controls.DataGridTemplateColumn column { get; }

    public DataGridViewImageColumn()
    {
      column = new Controls.DataGridTemplateColumn();
      SetColumn(column);
    }
  }
}
