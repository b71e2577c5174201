/*
 * Live view over the grid's selected items; the indexer casts with as, so items that are not
 * DataGridViewRow objects come back null.
 */
using System.Collections;

namespace System.Windows.Forms
{
  public class DataGridViewSelectedRowCollection : WrappedCollection
  {
    DataGridView owner;

    protected override IList InnerList
    {
      get { return owner.grid.SelectedItems; }
    }

    public DataGridViewRow this[int index]
    {
      get { return InnerList[index] as DataGridViewRow; }
    }

    internal DataGridViewSelectedRowCollection(DataGridView owner)
    {
      this.owner = owner;
    }
  }
}
