/*
 * Provides the editable combo box. It builds on the owner-draw base and, when constructed, swaps
 * in the editable template from its own resources and sets a fixed padding.
 */
using EventHandler = System.EventHandler;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using KeyboardFocusChangedEventArgs = System.Windows.Input.KeyboardFocusChangedEventArgs;
using System;
using System.ComponentModel;
using System.Windows.Forms;
using System.Windows.Controls;
using RoutedEventArgs = System.Windows.RoutedEventArgs;
using Thickness = System.Windows.Thickness;

namespace CustomControls
{
  /// <summary>
  /// Represents the extended ComboBox control.
  /// </summary>
  [DesignTimeVisible(false)]
  public partial class ComboBox : OwnerDrawComboBox
  {
    public ComboBox()
    {
      InitializeComponent();
      // This lookup must come after InitializeComponent, which loads the Resources dictionary that
      // holds this key.
      Template = (System.Windows.Controls.ControlTemplate)Resources["ComboBoxEditableTemplate"];
      Padding = new Thickness(2, 3, 2, 3);
    }
  }
}
