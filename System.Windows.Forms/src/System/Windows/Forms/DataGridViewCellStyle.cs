/*
 * Plain bag of style settings with no behaviour of its own; of these, the grid reads only
 * BackColor, and only from the alternating rows style.
 */
using System.Drawing;

namespace System.Windows.Forms
{
  public class DataGridViewCellStyle
  {
    public DataGridViewContentAlignment Alignment { get; set; }

    public Color BackColor { get; set; }

    public Font Font { get; set; }

    public Color ForeColor { get; set; }

    public string Format { get; set; }

    public object NullValue { get; set; }

    public Padding Padding { get; set; }

    public Color SelectionBackColor { get; set; }

    public Color SelectionForeColor { get; set; }

    public DataGridViewTriState WrapMode { get; set; }
  }
}
