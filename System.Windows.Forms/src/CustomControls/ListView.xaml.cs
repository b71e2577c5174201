using System;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using System.Windows.Input;
using System.Windows.Threading;

namespace CustomControls
{
  /// <summary>
  /// Represents the custom WPF ListView control.
  /// </summary>
  [DesignTimeVisible(false)]
  public partial class ListView : System.Windows.Controls.ListView
  {
    /// <summary>
    /// Occurs when edit should be cancelled.
    /// </summary>
    public event EventHandler CancelEdit;

    /// <summary>
    /// Occurs when edit should be accepted.
    /// </summary>
    public event EventHandler AcceptEdit;

    /// <summary>
    /// Occurs when new portion of items should be fetched.
    /// </summary>
    public event EventHandler FetchMoreItems;

    private void OnAcceptEdit()
    {
      AcceptEdit?.Invoke(this, EventArgs.Empty);
    }

    private void OnCancelEdit()
    {
      CancelEdit?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// When the inline editor appears, it takes focus and selects all its text, so typing replaces
    /// the old name.
    /// </summary>
    private void PART_TextBox_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
      TextBox textBox = sender as TextBox;
      if (textBox.IsVisible)
      {
        textBox.Focus();
        textBox.SelectAll();
      }
    }

    /// <summary>
    /// Losing focus cancels the edit, so clicking elsewhere discards it. Only Enter accepts.
    /// </summary>
    private void PART_TextBox_LostFocus(object sender, RoutedEventArgs e)
    {
      OnCancelEdit();
    }

    private void PART_TextBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
      if (e.Key == Key.Escape)
      {
        OnCancelEdit();
        // Marking the key handled keeps Escape and Enter from reaching the list itself.
        e.Handled = true;
      }
      else if (e.Key == Key.Enter)
      {
        OnAcceptEdit();
        e.Handled = true;
      }
    }

    private void ListView_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
      // The offset check stops this from firing when the content fits without scrolling. In that
      // case the extent is no larger than the viewport and the offset is 0.
      if (e.VerticalOffset > 0 &&
        (e.ExtentHeight - e.ViewportHeight <= e.VerticalOffset))
      {
        //scrolled to bottom
        FetchMoreItems?.Invoke(this, EventArgs.Empty);
      }
    }

    /// <summary>
    /// Initializes a new instance of <see cref="ListView" />.
    /// </summary>
    public ListView()
    {
      InitializeComponent();
    }
  }
}
