using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace CustomControls
{
  /// <summary>
  /// Represents a base for the DropDownButton.
  /// </summary>
  [DesignTimeVisible(false)]
  public class DropDownButtonBase : ButtonBase
  {
    /// <summary>
    /// Gets or sets a value that determiners whether the control is vertical.
    /// </summary>
    public bool IsVertical
    {
      // Both properties are plain dependency properties without change callbacks, so setting them
      // affects only bindings, triggers and templates.
      get { return (bool)GetValue(IsVerticalProperty); }
      set { SetValue(IsVerticalProperty, value); }
    }

    /// <summary>
    /// Identifies the <see cref="IsVertical"/> dependency property.
    /// </summary>
    public static readonly DependencyProperty IsVerticalProperty =
        DependencyProperty.Register(
            "IsVertical",
            typeof(bool),
            typeof(DropDownButtonBase),
            new PropertyMetadata(false));

    /// <summary>
    /// Gets or sets a value that determines whether the dropdown is opened.
    /// </summary>
    public bool IsDropDownOpen
    {
      get { return (bool)GetValue(IsDropDownOpenProperty); }
      set { SetValue(IsDropDownOpenProperty, value); }
    }

    /// <summary>
    /// Identifies the <see cref="IsDropDownOpen"/> dependency property.
    /// </summary>
    public static readonly DependencyProperty IsDropDownOpenProperty =
        DependencyProperty.Register(
            "IsDropDownOpen",
            typeof(bool),
            typeof(DropDownButtonBase),
            new PropertyMetadata(false));
  }
}
