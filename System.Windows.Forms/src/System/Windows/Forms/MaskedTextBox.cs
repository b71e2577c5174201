/*
 * Extends TextBox with Mask and SkipLiterals properties that only store their values.
 */
namespace System.Windows.Forms
{
  public class MaskedTextBox : TextBox
  {
    public string Mask { get; set; }

    public bool SkipLiterals { get; set; }
  }
}
