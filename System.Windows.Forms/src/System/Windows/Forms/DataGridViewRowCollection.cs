/*
 * Reads rows from what the grid currently shows, including items of an outside DataSource, while
 * Add and Clear change only the internal row list. The indexer casts with as, so non-row items
 * come back null; Add() inserts a row with one empty slot per column.
 */
using System.Collections;

namespace System.Windows.Forms
{
  public class DataGridViewRowCollection : WrappedCollection
  {
    DataGridView owner;

    public DataGridViewRow this[int index]
    {
      get { return InnerList[index] as DataGridViewRow; }
    }

    protected override IList InnerList
    {
      get { return owner.grid.Items; }
    }

    public void Add(params object[] data)
    {
      owner.itemsSource.Add(new DataGridViewRow(data, owner));
    }

    public void Add()
    {
      Add(new object[owner.Columns.Count]);
    }

    public void Clear()
    {
      owner.itemsSource.Clear();
    }

    public int IndexOf(object item)
    {
      return owner.itemsSource.IndexOf(item);
    }

    internal DataGridViewRowCollection(DataGridView owner)
    {
      this.owner = owner;
    }
  }
}
