using System.Windows;
using System.Windows.Controls;
using ToggleButton = System.Windows.Controls.Primitives.ToggleButton;
using System.ComponentModel;
using System.Windows.Controls.Primitives;

namespace CustomControls
{
  /// <summary>
  /// Represents the extended ContextMenu control.
  /// </summary>
  [DesignTimeVisible(false)]
  public partial class ContextMenuStrip : ContextMenu
  {
    /// <summary>
    /// Initializes a new instance of the <see cref="ContextMenuStrip"/> class.
    /// </summary>
    public ContextMenuStrip()
    {
      InitializeComponent();
    }

    /// <summary>
    /// Gets or sets a value that determines whether the quick access toolbar should be shown.
    /// </summary>
    public bool EnableQuickAccessToolbar { get; set; }

    /// <summary>
    /// Sets the value that determines whether the menu should be open and shows the quick access toolbar, if enabled.
    /// </summary>
    /// <param name="value"></param>
    public void SetIsOpen(bool value)
    {
      // Toolbar items are rebuilt only when the menu opens. Closing the menu leaves Items and the
      // toolbar as they are.
      if (value == true && EnableQuickAccessToolbar)
        MakeToolbarItems();

      IsOpen = value;
    }

    /// <summary>
    /// After a removal, n is stepped back so the item that moved into slot n is checked again. A
    /// run of three separators therefore collapses to one.
    /// </summary>
    private void RemoveDuplicateSeparators(ItemCollection items)
    {
      for (int n = 1; n < items.Count; n++)
      {
        if (items[n] is Separator && items[n - 1] is Separator)
        {
          items.RemoveAt(n);
          n--;
        }
      }
    }

    /// <summary>
    /// This removes at most one separator at each end. It relies on RemoveDuplicateSeparators
    /// having run first, so no run of separators can remain at an edge.
    /// </summary>
    private void TrimSeparators(ItemCollection items)
    {
      if (items.Count > 0 && items[0] is Separator)
        items.RemoveAt(0);
      if (items.Count > 0 && items[items.Count - 1] is Separator)
        items.RemoveAt(items.Count - 1);
    }

    private ToolStripButton CreateToolbarButton(System.Windows.Forms.ToolStripMenuItem swfMenuItem)
    {
      var button = new ToolStripButton
      {
        Width = 22,
        Height = 22,
        Image = swfMenuItem.ImageSource,
        ToolTip = swfMenuItem.Text,
        IsEnabled = swfMenuItem.Enabled
      };
      button.Click += (s, e) =>
      {
        swfMenuItem.OnItemClicked();
        this.IsOpen = false;
      };
      return button;
    }

    /// <summary>
    /// Quick-access items are moved out of the menu into the ToolBar part. Hidden ones are removed
    /// from the menu too, but they get no button.
    /// </summary>
    private void MakeToolbarItems()
    {
      // The template must be applied before FindName, or the ToolBar part cannot be found before
      // the menu has been shown.
      ApplyTemplate();
      if (Template.FindName("ToolBar", this) is ToolStrip toolbar)
      {
        toolbar.Items.Clear();
        for (int n = 0; n < Items.Count; n++)
        {
          var item = Items[n];
          if (item is ToolStripMenuItem menuItem)
          {
            var swfMenuItem = menuItem.Tag as System.Windows.Forms.ToolStripMenuItem;
            if (swfMenuItem is not null && swfMenuItem.QatItem)
            {
              if (swfMenuItem.Visible)
                toolbar.Items.Add(CreateToolbarButton(swfMenuItem));
              // Stepping n back keeps the loop on the item that shifted into this slot.
              Items.RemoveAt(n);
              n--;
            }
          }
          else if (item is Separator)
            toolbar.Items.Add(new Separator()
            {
              Margin = new Thickness(4)
            });
        }

        // Duplicates must go before trimming, so that each end is left with at most one separator
        // to remove.
        RemoveDuplicateSeparators(Items);
        RemoveDuplicateSeparators(toolbar.Items);
        TrimSeparators(Items);
        TrimSeparators(toolbar.Items);
        // The menu is moved up by 30 to make room for the toolbar row, and only when the row has
        // buttons.
        if (toolbar.Items.Count > 0)
          VerticalOffset -= 30;
      }
    }

  }
}
