/*
 * Addresses one value by its row and column position; assigning Value writes into the row's data
 * at that position when the data is an IList, otherwise nothing is stored.
 */
using System.Collections;

namespace System.Windows.Forms
{
  public class DataGridViewCell
  {
    DataGridViewRow row { get; }

    int index { get; }

    public object Value
    {
      get
      {
        return null;
      }
      set
      {
        if (row.data is IList)
        {
          (row.data as IList)[index] = value;
        }
      }
    }

    internal DataGridViewCell(DataGridViewRow row, int index)
    {
      this.row = row;
      this.index = index;
    }
  }
}
