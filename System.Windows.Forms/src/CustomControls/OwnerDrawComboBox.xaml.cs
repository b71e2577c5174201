using System;
using System.Windows;
using System.Windows.Controls;
using static System.Collections.Specialized.BitVector32;
using System.Windows.Media;
using SysES = System.Windows.Size;
using Image = System.Windows.Controls.Image;
using System.ComponentModel;
using System.Drawing;
using Graphics = System.Drawing.Graphics;
using DrawingPoint = System.Drawing.Point;
using System.Windows.Input;

namespace CustomControls
{
  /// <summary>
  /// Represents the base class for the ComboBox control.
  /// </summary>
  [DesignTimeVisible(false)]
  public class OwnerDrawComboBox : System.Windows.Controls.ComboBox
  {
    /// <summary>
    /// Identifies the <see cref="ComboText" /> dependency property.
    /// </summary>
    public static readonly DependencyProperty ComboTextProperty =
        DependencyProperty.Register("ComboText", typeof(string), typeof(OwnerDrawComboBox),
        new PropertyMetadata(""));

    /// <summary>
    /// Identifies the <see cref="DropDownWidth" /> dependency property.
    /// </summary>
    public static readonly DependencyProperty DropDownWidthProperty =
        DependencyProperty.Register("DropDownWidth", typeof(double), typeof(OwnerDrawComboBox),
        new PropertyMetadata(0d));

    /// <summary>
    /// Identifies the <see cref="ItemHeight" /> dependency property.
    /// </summary>
    public static readonly DependencyProperty ItemHeightProperty =
        DependencyProperty.Register("ItemHeight", typeof(double), typeof(OwnerDrawComboBox),
        new UIPropertyMetadata(15d));

    /// <summary>
    /// Both modes are remembered, so SetOwnerDraw and SetDropDownList can be called in either order
    /// and still end on the same template.
    /// </summary>
    private bool isOwnerDraw = false;
    private bool isDropDownList = false;

    #region Properties

    /// <summary>
    /// Gets or sets the text of the control.
    /// </summary>
    public string ComboText
    {
      get { return (string)GetValue(ComboTextProperty); }
      set { SetValue(ComboTextProperty, value); }
    }

    /// <summary>
    /// Gets or sets the width of the dropdown list.
    /// </summary>
    public double DropDownWidth
    {
      get { return (double)GetValue(DropDownWidthProperty); }
      set { SetValue(DropDownWidthProperty, value); }
    }

    /// <summary>
    /// Gets or sets the height of items in dropdown list.
    /// </summary>
    public double ItemHeight
    {
      get { return (double)GetValue(ItemHeightProperty); }
      set { SetValue(ItemHeightProperty, value); }
    }
    #endregion

    #region Events
    /// <summary>
    /// Occurs when text was changed.
    /// </summary>
    public event EventHandler TextChanged;

    /// <summary>
    /// Occurs when item is drawing.
    /// </summary>
    public event System.Windows.Forms.DrawItemEventHandler DrawItem;

    /// <summary>
    /// Occurs when item is measuring.
    /// </summary>
    public event System.Windows.Forms.MeasureItemEventHandler MeasureItem;
    #endregion

    #region Internal Methods

    internal void TextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
      OnTextChanged(e);
    }

    /// <summary>
    /// The first click into an unfocused text box only gives it focus. Handling the click stops the
    /// caret from being placed, which would undo the SelectAll done on focus.
    /// </summary>
    internal void TextBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
      TextBox tb = sender as TextBox;
      if (!tb.IsKeyboardFocusWithin)
      {
        e.Handled = true;
        tb.Focus();
      }
    }

    internal void TextBox_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
      (sender as TextBox).SelectAll();
    }

    internal void OnTextChanged(EventArgs e)
    {
      TextChanged?.Invoke(this, e);
    }

    /// <summary>
    /// Handlers receive the combo box as sender, not the item element that raised the draw.
    /// </summary>
    internal void OnDrawItem(object sender, System.Windows.Forms.DrawItemEventArgs args)
    {
      DrawItem?.Invoke(this, args);
    }

    /// <summary>
    /// Handlers work in device pixels, so the default height is scaled up and the result scaled
    /// back down. At scale 1.5, an ItemHeight of 15 becomes 22 px, and a handler answer of 30
    /// becomes 20.
    /// </summary>
    internal SysES OnMeasureItem(int index, SysES size)
    {
      double scale = System.Windows.Forms.Helper.GetDpiScale(this);
      System.Windows.Forms.MeasureItemEventArgs args = new System.Windows.Forms.MeasureItemEventArgs(MeasureGraphics, index, (int)(ItemHeight * scale));
      MeasureItem?.Invoke(this, args);
      // Index -1 is the selection box. Its height always stays ItemHeight, whatever the handler
      // set.
      size.Height = index >= 0 ? args.ItemHeight / scale : ItemHeight;
      return size;
    }
    #endregion

    #region Public Methods
    /// <summary>
    /// Sets the custom rendering for the control.
    /// </summary>
    public void SetOwnerDraw()
    {
      // The template choice depends on isDropDownList, so the editable template is used only when
      // SetDropDownList has not been called.
      isOwnerDraw = true;
      if (isDropDownList)
        Template = (System.Windows.Controls.ControlTemplate)Resources["ComboBoxTemplate"];
      else
        Template = (System.Windows.Controls.ControlTemplate)Resources["ComboBoxEditableTemplate"];
      ItemContainerStyle = (Style)Resources["ItemContainerStyle1"];
      ItemTemplate = (DataTemplate)Resources["ItemTemplate1"];
    }

    /// <summary>
    /// Sets the Dropdown list mode.
    /// </summary>
    public void SetDropDownList()
    {
      isDropDownList = true;
      Template = (System.Windows.Controls.ControlTemplate)Resources["ComboBoxTemplate"];
      // In owner-draw mode the owner-draw item template is kept. Otherwise the plain one is used.
      if (isOwnerDraw)
        ItemTemplate = (DataTemplate)Resources["ItemTemplate1"];
      else
        ItemTemplate = (DataTemplate)Resources["ItemTemplate"];
    }

    private Graphics measureGraphics = null;
    private Graphics MeasureGraphics
    {
      get
      {
        // Created once from the desktop window handle and reused for every measure call.
        return measureGraphics != null ? measureGraphics : measureGraphics = Graphics.FromHwnd(nint.Zero);
      }
    }
    #endregion

    /// <summary>
    /// Initializes a new instance of the <see cref="OwnerDrawComboBox"/> class.
    /// </summary>
    public OwnerDrawComboBox()
    {
    }
  }
}
