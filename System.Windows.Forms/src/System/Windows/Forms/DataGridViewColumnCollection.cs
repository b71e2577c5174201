/*
 * Keeps the wrapper list and the owner grid's WPF columns in step: every add, remove and move
 * changes both. Insert adds at the end first, so the binding position comes from Add; e.g. with
 * three columns, Insert(0, c) shows c first but binds it to "[3]" when it has no DataPropertyName.
 */
using System.Collections;

namespace System.Windows.Forms
{
  public class DataGridViewColumnCollection : CollectionBase
  {
    DataGridView owner;

    public DataGridViewColumn this[int index] => (DataGridViewColumn)List[index];

    public int Add(DataGridViewColumn column)
    {
      var result = List.Add(column);
      owner.AddChild(column);
      return result;
    }

    public void Add(string name, string text)
    {
      Add(new DataGridViewTextBoxColumn() { Name = name, HeaderText = text });
    }

    public void AddRange(DataGridViewColumn[] columns)
    {
      foreach (var column in columns)
      {
        Add(column);
      }
    }

    public void Remove(DataGridViewColumn column)
    {
      List.Remove(column);
      owner.RemoveChild(column);
    }

    public void RemoveAt(int index)
    {
      Remove(this[index]);
    }

    public void Clear()
    {
      // Removes from the front one at a time so each column also leaves the grid.
      while (Count > 0)
        Remove(this[0]);
    }

    public int IndexOf(DataGridViewColumn column)
    {
      return List.IndexOf(column);
    }

    public bool Contains(DataGridViewColumn column)
    {
      return List.Contains(column);
    }

    public void SetChildIndex(DataGridViewColumn column, int index)
    {
      // Taken out of both lists before reinsertion at index, so neither list holds the column
      // twice.
      List.Remove(column);
      List.Insert(index, column);
      owner.RemoveChild(column);
      owner.SetChildIndex(column, index);
    }

    public void Insert(int index, DataGridViewColumn column)
    {
      Add(column);
      SetChildIndex(column, index);
    }

    internal DataGridViewColumnCollection(DataGridView owner)
    {
      this.owner = owner;
    }
  }
}
