/*
 * Holds a row's cells, created lazily: the indexer checks the index against the owner's column
 * count, then appends cells until it exists, e.g. asking for index 2 on an empty collection adds
 * cells 0, 1 and 2.
 */
using System.Collections;

namespace System.Windows.Forms
{
  public class DataGridViewCellCollection : CollectionBase
  {
    DataGridViewRow row { get; }

    public DataGridViewCell this[int columnIndex]
    {
      get
      {
        if (columnIndex < 0 || columnIndex >= row.owner.Columns.Count)
          throw new ArgumentOutOfRangeException(nameof(columnIndex));
        while (columnIndex >= Count)
          Add(new DataGridViewCell(row, Count));
        return InnerList[columnIndex] as DataGridViewCell;
      }
    }

    internal void Add(DataGridViewCell cell)
    {
      InnerList.Add(cell);
    }

    internal DataGridViewCellCollection(DataGridViewRow row)
    {
      this.row = row;
    }
  }
}
