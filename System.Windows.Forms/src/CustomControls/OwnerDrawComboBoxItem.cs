/*
 * Draws and sizes one entry of an owner-draw combo box by finding the owning OwnerDrawComboBox
 * through the visual tree and passing the work to its draw and measure hooks. An element inside a
 * ComboBoxItem container is a dropdown entry and uses that container's index. Otherwise it is
 * taken as the selection box itself, which draws the selected index in editable mode and measures
 * with index -1.
 */
using System.Windows;
using System.Windows.Controls;
using Graphics = System.Drawing.Graphics;
using Rectangle = System.Drawing.Rectangle;
using System.Windows.Threading;
using System.ComponentModel;
using Size = System.Windows.Size;
using System.Windows.Media;

namespace CustomControls
{
  /// <summary>
  /// Represents the item of OwnerDrawComboBox control.
  /// </summary>
  [DesignTimeVisible(false)]
  public class OwnerDrawComboBoxItem : OwnerDrawItem
  {
    /// <summary>
    /// Renders element.
    /// </summary>
    /// <param name="drawingContext"></param>
    protected override void OnRender(DrawingContext drawingContext)
    {
      OwnerDrawComboBox owner = null;
      int itemIndex = 0;
      bool selected = false;
      bool hover = false;
      bool isEditable = false;

      var item = System.Windows.Forms.WpfHelper.FindAncestor<ComboBoxItem>(this);
      if (item != null)
      {
        owner = ItemsControl.ItemsControlFromItemContainer(item) as OwnerDrawComboBox;
        // The index comes from the container generator, so it matches the item's position in the
        // owner's Items.
        itemIndex = owner.ItemContainerGenerator.IndexFromContainer(item);
        selected = item.IsSelected;
        hover = item.IsMouseOver;
      }
      else
      {
        owner = System.Windows.Forms.WpfHelper.FindAncestor<OwnerDrawComboBox>(this);
        itemIndex = owner.SelectedIndex;
        // Outside a container there is no per-item selection or hover, so those flags stay false.
        isEditable = true;
      }

      OnDrawItem(drawingContext, itemIndex, selected, owner.IsEnabled, hover, isEditable, owner.OnDrawItem);
    }

    /// <summary>
    /// Custom logic for element measuring.
    /// </summary>
    /// <param name="constraint"></param>
    /// <returns></returns>
    protected override Size MeasureOverride(Size constraint)
    {
      OwnerDrawComboBox owner = null;
      int itemIndex = 0;
      var item = System.Windows.Forms.WpfHelper.FindAncestor<ComboBoxItem>(this);
      if (item != null)
      {
        owner = ItemsControl.ItemsControlFromItemContainer(item) as OwnerDrawComboBox;
        itemIndex = owner.ItemContainerGenerator.IndexFromContainer(item);
      }
      else
      {
        owner = System.Windows.Forms.WpfHelper.FindAncestor<OwnerDrawComboBox>(this);
        // With -1, OnMeasureItem ignores the height that MeasureItem handlers set and uses the
        // owner's ItemHeight instead.
        itemIndex = -1;
      }

      // The base measure supplies the width, and the owner replaces only the height.
      return owner.OnMeasureItem(itemIndex, base.MeasureOverride(constraint));
    }
  }
}
