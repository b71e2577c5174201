/*
 * Supplies a drop-down column whose cells are CustomControls.ComboBox controls sharing one item
 * list and bound through SelectedValue to a row value. Items, the internal items list and the WPF
 * column's ItemsSource are one BindingList, so entries added through Items reach every generated
 * ComboBox. SetBinding, run when the column is added, copies the owner and builds the binding; a
 * selection then writes back at once and raises CellEndEdit through the owner. The same control
 * serves for display and editing.
 */
using CustomControls;
using System.Collections;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace System.Windows.Forms
{
  public class DataGridViewComboBoxColumn : DataGridViewColumn
  {
    DataGridComboBoxColumn column { get; }

    BindingList<object> items { get; }

    class DataGridComboBoxColumn : DataGridTemplateColumn
    {
      public DataGridView Owner { get; set; }

      public BindingList<object> ItemsSource { get; set; }

      public Binding SelectedValueBinding { get; set; }

      protected override FrameworkElement GenerateElement(Controls.DataGridCell cell, object dataItem)
      {
        var result = new CustomControls.ComboBox();
        result.SetDropDownList();
        // Border and padding are zeroed so the box fills the cell.
        result.BorderThickness = new Thickness(0);
        result.Padding = new Thickness(0);
        result.ItemsSource = ItemsSource;
        result.SetBinding(CustomControls.ComboBox.SelectedValueProperty, SelectedValueBinding);
        result.SourceUpdated += (s, e) =>
        {
          Owner.DoCellEndEdit();
        };
        // Read-only state is read when the element is generated, so later changes reach only newly
        // generated cells.
        result.IsHitTestVisible = !IsReadOnly && !Owner.ReadOnly;
        return result;
      }

      protected override FrameworkElement GenerateEditingElement(Controls.DataGridCell cell, object dataItem)
      {
        return GenerateElement(cell, dataItem);
      }
    }

    public class ObjectCollection : WrappedCollection
    {
      BindingList<object> wrappedList;

      /// <summary>
      /// Points the wrapped collection's storage at the shared list.
      /// </summary>
      protected override IList InnerList
      {
        get { return wrappedList; }
      }

      public void Clear()
      {
        wrappedList.Clear();
      }

      public void AddRange(object[] objects)
      {
        foreach (var obj in objects)
        {
          wrappedList.Add(obj);
        }
      }

      internal ObjectCollection(BindingList<object> wrappedList)
      {
        this.wrappedList = wrappedList;
      }
    }

    public ObjectCollection Items { get; }

    public DataGridViewComboBoxDisplayStyle DisplayStyle { get; set; }

    public FlatStyle FlatStyle { get; set; }

    internal override void SetBinding(int columnIndex)
    {
      column.Owner = Owner;
      var path = string.IsNullOrEmpty(DataPropertyName) ? $"[{columnIndex}]" : DataPropertyName;
      column.SelectedValueBinding = new Binding(path)
      {
        UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged, // need for MVC model (to call commit)
        NotifyOnSourceUpdated = true // need for manual async update
      };
    }

    public DataGridViewComboBoxColumn()
    {
      column = new DataGridComboBoxColumn();
      SetColumn(column);

      items = new BindingList<object>();
      column.ItemsSource = items;
      Items = new ObjectCollection(items);
    }
  }
}
