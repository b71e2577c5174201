/*
 * Supplies a check box column whose cells are centred CheckBoxes bound two-way to a row value,
 * with the same control used for display and editing. SetBinding, run by the grid when the column
 * is added, copies the owner and builds the binding; each click then writes the value at once and
 * raises CellEndEdit through the owner.
 */
using System.Windows.Controls;
using System.Windows.Data;

namespace System.Windows.Forms
{
  public class DataGridViewCheckBoxColumn : DataGridViewColumn
  {
    DataGridCheckBoxColumn column { get; }

    class DataGridCheckBoxColumn : DataGridTemplateColumn
    {
      public DataGridView Owner { get; set; }

      public Binding Binding { get; set; }

      protected override FrameworkElement GenerateElement(Controls.DataGridCell cell, object dataItem)
      {
        var checkBox = new Controls.CheckBox
        {
          HorizontalAlignment = Windows.HorizontalAlignment.Center,
          VerticalAlignment = Windows.VerticalAlignment.Center
        };
        checkBox.SetBinding(Controls.CheckBox.IsCheckedProperty, Binding);
        checkBox.SourceUpdated += (s, e) =>
        {
          Owner.DoCellEndEdit();
        };
        // Read-only state is read when the element is generated, so later ReadOnly changes reach
        // only newly generated cells.
        checkBox.IsHitTestVisible = !IsReadOnly && !Owner.ReadOnly;
        return checkBox;
      }

      protected override FrameworkElement GenerateEditingElement(Controls.DataGridCell cell, object dataItem)
      {
        return GenerateElement(cell, dataItem);
      }
    }

    internal override void SetBinding(int columnIndex)
    {
      column.Owner = Owner;
      var path = string.IsNullOrEmpty(DataPropertyName) ? $"[{columnIndex}]" : DataPropertyName;
      column.Binding = new Binding(path)
      {
        UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged, // need for MVC model (to call commit)
        NotifyOnSourceUpdated = true // need for manual async update
      };
    }

    public DataGridViewCheckBoxColumn()
    {
      column = new DataGridCheckBoxColumn();
      SetColumn(column);
    }
  }
}
