/*
 * Represents one row as its backing data plus the owning grid, exposed as an IList whose count is
 * the owner's column count and whose indexer goes through Cells. Only reading and writing by index
 * are supported; the other IList members throw NotSupportedException.
 */
using System.Collections;

namespace System.Windows.Forms
{
  public class DataGridViewRow : IList
  {
    internal object data { get; }

    internal DataGridView owner { get; }

    public int Height { get; set; }

    public DataGridViewCellCollection Cells { get; }

    public object Tag { get; set; }

    int ICollection.Count => owner.Columns.Count;

    object IList.this[int index]
    {
      get { return Cells[index].Value; }
      set { Cells[index].Value = value; }
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
      // Enumerates only cells already created, which can be fewer than Count since Cells fills
      // lazily.
      return Cells.GetEnumerator();
    }

    bool IList.IsReadOnly => false;

    bool IList.IsFixedSize => false;

    object ICollection.SyncRoot => Cells;

    bool ICollection.IsSynchronized => false;

    int IList.Add(object value)
    {
      throw new NotSupportedException();
    }

    bool IList.Contains(object value)
    {
      throw new NotSupportedException();
    }

    void IList.Clear()
    {
      throw new NotSupportedException();
    }

    int IList.IndexOf(object value)
    {
      throw new NotSupportedException();
    }

    void IList.Insert(int index, object value)
    {
      throw new NotSupportedException();
    }

    void IList.Remove(object value)
    {
      throw new NotSupportedException();
    }

    void IList.RemoveAt(int index)
    {
      throw new NotSupportedException();
    }

    void ICollection.CopyTo(Array array, int index)
    {
      throw new NotSupportedException();
    }

    internal DataGridViewRow(object data, DataGridView owner)
    {
      this.data = data;
      this.owner = owner;
      Cells = new DataGridViewCellCollection(this);
      // Scales the grid row height from 96 DPI to the device; e.g. 20 at 144 DPI gives 30.
      Height = (int)(owner.grid.RowHeight * owner.DeviceDpi / 96);
    }
  }
}
