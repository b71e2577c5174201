/*
 * Implements a WinForms-style control API on top of a WPF element, which is by default an
 * OwnerDrawControl whose OnRender calls back into DoPaint. Positions are kept as the element's
 * Margin and sizes as its Width/Height in device-independent units: setters divide pixel values by
 * DpiScale and getters multiply back. WireEvents turns WPF routed input, focus, size and drag
 * events into WinForms-style events raised through the virtual On* methods, which subclasses
 * override. Painting draws through a System.Drawing Bitmap that shares memory with a
 * WriteableBitmap back buffer, then draws that buffer into the WPF DrawingContext.
 * ControlCollection keeps parent links and the owner's AddChild/RemoveChild/SetChildIndex hooks in
 * sync, and layout changes are queued on LayoutEngine through UpdateLayout.
 */
using FastReport.Utils;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using WFPoint = System.Drawing.Point;
using WFSize = System.Drawing.Size;

namespace System.Windows.Forms
{
  public class Control: IComponent, IDisposable
  {
    /// <summary>
    /// System.Drawing view over writeableBitmap's back buffer, so GDI+ drawing writes straight into
    /// the WPF bitmap's pixels; DoPaint recreates both whenever the pixel size changes.
    /// </summary>
    Bitmap bitmapBuffer;
    WriteableBitmap writeableBitmap;
    bool isDisposed;
    Cursor cursor = Cursors.Default;
    /// <summary>
    /// True only inside DoPaint; Refresh returns early while it is set, so paint handlers that
    /// change properties such as BackColor don't request another render.
    /// </summary>
    bool isPainting;
    /// <summary>
    /// Set by Size_Changed so the Width/Height setters store a size reported by WPF without writing
    /// it back to the element.
    /// </summary>
    bool updatingControlSize;
    /// <summary>
    /// Set by a MouseDown with ClickCount 2 and consumed by the following MouseUp, which raises the
    /// double-click events.
    /// </summary>
    bool isMouseDblClicked;
    Control parent;
    DockStyle dock;
    int height;
    int width;
    WFSize minimumSize;
    WFSize maximumSize;
    string text;
    /// <summary>
    /// Cached measured size in device pixels; empty means "not measured yet", and
    /// ResetAutoSizeValue clears it to force a new measure.
    /// </summary>
    WFSize autoSizeValue;
    /// <summary>
    /// Style flags; SetStyle recomputes the element's Focusable from the Selectable bit after every
    /// change.
    /// </summary>
    protected ControlStyles controlStyle;

    internal LayoutEngine LayoutEngine { get; }

    /// <summary>
    /// Wrapped WPF element assigned by SetControl; its Tag points back to this wrapper.
    /// </summary>
    [Browsable(false)]
    public System.Windows.Controls.Control control { get; private set; }

    public string Name { get; set; }

    [Browsable(false)]
    public ControlCollection Controls { get; private set; }

    [Browsable(false)]
    public Control Parent
    {
      get { return parent; }
      // Removing from the old collection already clears the parent field, so the new collection's
      // Add doesn't try to detach the control a second time.
      set
      {
        if (parent != value)
        {
          if (parent != null)
            parent.Controls.Remove(this);
          if (value != null)
            value.Controls.Add(this);
          SetParent(value);
        }
      }
    }

    public bool Enabled
    {
      get { return control.IsEnabled; }
      set { control.IsEnabled = value; }
    }

    public virtual bool Visible
    {
      get { return control.Visibility == System.Windows.Visibility.Visible; }
      // Hidden keeps the element's layout slot in WPF; a docked control also queues a layout pass
      // on its parent.
      set
      {
        control.Visibility = value ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;
        if (Dock != DockStyle.None)
          Parent?.UpdateLayout();
      }
    }

    [Browsable(false)]
    public bool Focused
    {
      get { return control.IsFocused; }
    }

    public virtual bool AutoSize { get; set; }

    [Browsable(false)]
    public Padding Margin { get; set; }

    public virtual Padding Padding
    {
      get { return Helper.ThicknessToPadding(control.Padding); }
      set { control.Padding = Helper.PaddingToThickness(value); }
    }

    internal Padding DefaultPadding { get; set; }

    public AnchorStyles Anchor { get; set; }

    public virtual DockStyle Dock
    {
      get { return dock; }
      set
      {
        if (dock != value)
        {
          dock = value;
          Parent?.UpdateLayout();
        }
      }
    }

    /// <summary>
    /// Margin.Left holds the position in device-independent units; with DpiScale 1.5 a Margin.Left
    /// of 10 reads as 15, and setting 15 stores 15 / 1.5 = 10. LocationChanged fires only when the
    /// rounded value actually differs.
    /// </summary>
    public virtual int Left
    {
      get { return (int)Math.Round(control.Margin.Left * DpiScale); }
      set
      {
        if (value != Left)
        {
          SetControlLeft(value);
          OnLocationChanged(EventArgs.Empty);
        }
      }
    }

    public virtual int Top
    {
      get { return (int)Math.Round(control.Margin.Top * DpiScale); }
      set
      {
        if (value != Top)
        {
          SetControlTop(value);
          OnLocationChanged(EventArgs.Empty);
        }
      }
    }

    /// <summary>
    /// With AutoSize the getter returns the measured AutoSizeValue and the setter only records the
    /// field (else branch), so an explicit height is remembered but not applied.
    /// </summary>
    public virtual int Height
    {
      get { return AutoSize ? AutoSizeValue.Height : height; }
      set
      {
        if (!AutoSize && value != height)
        {
          // Queued before the field changes so LayoutEngine gets the delta: going from 100 to 120
          // queues (0, 20).
          UpdateLayout(0, value - height);
          height = value;
          // Negative values are kept in the field but never pushed to WPF, which rejects negative
          // sizes; values that came from Size_Changed aren't written back either.
          if (value >= 0 && !updatingControlSize)
            SetControlHeight(value);
          if (Dock != DockStyle.None)
            Parent?.UpdateLayout();
          OnResize(EventArgs.Empty);
        }
        else
          height = value;
      }
    }

    public virtual int Width
    {
      get { return AutoSize ? AutoSizeValue.Width : width; }
      set
      {
        if (!AutoSize && value != width)
        {
          // Same as Height: changing width from 80 to 50 queues (-30, 0) before the field is
          // updated.
          UpdateLayout(value - width, 0);
          width = value;
          if (value >= 0 && !updatingControlSize)
            SetControlWidth(value);
          if (Dock != DockStyle.None)
            Parent?.UpdateLayout();
          OnResize(EventArgs.Empty);
        }
        else
          width = value;
      }
    }

    [Browsable(false)]
    public int Right
    {
      get { return Left + Width; }
    }

    [Browsable(false)]
    public int Bottom
    {
      get { return Top + Height; }
    }

    public WFPoint Location
    {
      get { return new WFPoint(Left, Top); }
      set
      {
        Left = value.X;
        Top = value.Y;
      }
    }

    public WFSize Size
    {
      get { return new WFSize(Width, Height); }
      set
      {
        Width = value.Width;
        Height = value.Height;
      }
    }

    [Browsable(false)]
    public Rectangle Bounds
    {
      get { return new Rectangle(Left, Top, Width, Height); }
      set
      {
        Location = value.Location;
        Size = value.Size;
      }
    }

    [Browsable(false)]
    public virtual Rectangle DisplayRectangle
    {
      get { return new Rectangle(0, 0, Width, Height); }
    }

    [Browsable(false)]
    public virtual Rectangle ClientRectangle
    {
      get { return DisplayRectangle; }
    }

    [Browsable(false)]
    public virtual WFSize ClientSize
    {
      get { return Size; }
      set { Size = value; }
    }

    public WFSize MinimumSize
    {
      get { return minimumSize; }
      set
      {
        minimumSize = value;
        // Pixel limits are converted to device-independent units: at DpiScale 1.25 a minimum
        // height of 50 becomes MinHeight 40.
        control.MinHeight = value.Height / DpiScale;
        control.MinWidth = value.Width / DpiScale;
      }
    }

    public WFSize MaximumSize
    {
      get { return maximumSize; }
      set
      {
        maximumSize = value;
        control.MaxHeight = value.Height / DpiScale;
        control.MaxWidth = value.Width / DpiScale;
      }
    }

    [Browsable(false)]
    public virtual WFSize PreferredSize
    {
      get { return new WFSize(Width, Height); }
    }

    [Browsable(false)]
    public int PreferredHeight
    {
      get { return PreferredSize.Height; }
    }

    [Browsable(false)]
    public int PreferredWidth
    {
      get { return PreferredSize.Width; }
    }

    public virtual Color BackColor
    {
      get { return Helper.GetColor(control.Background); }
      set
      {
        // The change event is raised before Refresh; the owner-drawn background is cleared with
        // BackColor, so the element has to be repainted.
        control.Background = Helper.GetBrush(value);
        OnBackColorChanged(EventArgs.Empty);
        Refresh();
      }
    }

    public virtual Color ForeColor
    {
      get { return Helper.GetColor(control.Foreground); }
      set { control.Foreground = Helper.GetBrush(value); }
    }

    public virtual System.Drawing.Image BackgroundImage { get; set; }

    public virtual ImageLayout BackgroundImageLayout { get; set; }

    public System.Drawing.Font Font
    {
      get { return Helper.GetFont(control); }
      set
      {
        // A new font changes the measured content size, so the cached auto size is dropped before
        // FontChanged is raised.
        Helper.SetFont(control, value);
        ResetAutoSizeValue();
        OnFontChanged(EventArgs.Empty);
      }
    }

    public virtual BorderStyle BorderStyle
    {
      // Any nonzero left border thickness reads as FixedSingle; the setter always applies a
      // uniform thickness of 0 or 1.
      get { return control.BorderThickness.Left == 0 ? BorderStyle.None : BorderStyle.FixedSingle; }
      set
      {
        control.BorderThickness = new Thickness(value == BorderStyle.None ? 0 : 1);
      }
    }

    public Cursor Cursor
    {
      get { return cursor; }
      set
      {
        cursor = value;
        Cursor.Current = null;
        // The WPF cursor carried by the wrapper Cursor is applied to the element.
        control.Cursor = value.cursor;
        OnCursorChanged(EventArgs.Empty);
      }
    }

    public virtual string Text
    {
      get { return text; }
      set
      {
        text = value;
        // Only the field and the size cache change here; the measured size is recomputed on the
        // next AutoSizeValue read.
        ResetAutoSizeValue(false);
      }
    }

    public bool AllowDrop
    {
      get { return control.AllowDrop; }
      set { control.AllowDrop = value; }
    }

    public int TabIndex
    {
      // WPF's default TabIndex is int.MaxValue, which this getter reports as 0.
      get { return control.TabIndex != int.MaxValue ? control.TabIndex : 0; }
      set { control.TabIndex = value; }
    }

    public bool TabStop
    {
      get { return control.IsTabStop; }
      set { control.IsTabStop = value; }
    }

    public RightToLeft RightToLeft
    {
      get
      {
        // Inherit means the element has no local FlowDirection, so WPF inheritance decides; a
        // local value maps to Yes or No.
        if (control.ReadLocalValue(FrameworkElement.FlowDirectionProperty) != DependencyProperty.UnsetValue)
          return control.FlowDirection != FlowDirection.LeftToRight ? RightToLeft.Yes : RightToLeft.No;
        return RightToLeft.Inherit;
      }
      set
      {
        if (value != RightToLeft)
        {
          // Setting Inherit clears the local value, so the element follows its WPF parent again.
          if (value == RightToLeft.No)
            control.FlowDirection = FlowDirection.LeftToRight;
          else if (value == RightToLeft.Yes)
            control.FlowDirection = FlowDirection.RightToLeft;
          else
            control.ClearValue(FrameworkElement.FlowDirectionProperty);

          // Runs only when the value actually changed, and also pushes the new value down to every
          // child.
          OnRightToLeftChanged();
        }
      }
    }

    public ContextMenuStrip ContextMenuStrip { get; set; }

    public string AccessibleName { get; set; }

    public AccessibleRole AccessibleRole { get; set; }

    public object Tag { get; set; }

    [Browsable(false)]
    public IntPtr Handle
    {
      // No native window exists, so the handle is always zero.
      get { return IntPtr.Zero; }
    }

    [Browsable(false)]
    public ISite Site { get; set; }

    public ImeMode ImeMode { get; set; }

    [Browsable(false)]
    public int DeviceDpi
    {
      // Truncates: a DpiScale of 1.25 gives 120, 1.5 gives 144.
      get { return (int)(DpiScale * 96); }
    }

    [Browsable(false)]
    public double DpiScale
    {
      get { return Helper.GetDpiScale(control); }
    }

    /// <summary>
    /// Converts a 96-dpi logical value to device pixels; the int overload truncates, so 3 at scale
    /// 1.25 gives 3.
    /// </summary>
    internal float _dpi(float value)
    {
      return (float)(value * DpiScale);
    }

    internal int _dpi(int value)
    {
      return (int)(value * DpiScale);
    }

    [Browsable(false)]
    public bool IsDisposed
    {
      get { return isDisposed; }
    }

    public static Keys ModifierKeys
    {
      // Static, and reflects the keyboard state at the moment of the call.
      get { return Helper.GetKeyModifiers(Keyboard.Modifiers); }
    }

    public event EventHandler GotFocus;

    public event EventHandler Enter;

    public event EventHandler LostFocus;

    public event EventHandler Leave;

    public event MouseEventHandler MouseDown;

    public event MouseEventHandler MouseMove;

    public event MouseEventHandler MouseUp;

    public event MouseEventHandler MouseWheel;

    public event EventHandler MouseEnter;

    public event EventHandler MouseLeave;

    public event EventHandler MouseHover;

    public event EventHandler Click;

    public event MouseEventHandler MouseClick;

    public event MouseEventHandler MouseDoubleClick;

    public event EventHandler DoubleClick;

    public event DragEventHandler DragEnter;

    public event EventHandler DragLeave;

    public event DragEventHandler DragOver;

    public event DragEventHandler DragDrop;

    public event KeyEventHandler KeyDown;

    public event KeyEventHandler KeyUp;

    public event KeyPressEventHandler KeyPress;

    public event PreviewKeyDownEventHandler PreviewKeyDown;

    public event PaintEventHandler Paint;

    public event EventHandler LocationChanged;

    public event EventHandler SizeChanged;

    public event EventHandler Resize;

    public event EventHandler BackColorChanged;

    public event EventHandler CursorChanged;

    public event EventHandler FontChanged;

    public event InvalidateEventHandler Invalidated;

    public event EventHandler RightToLeftChanged;

    public event EventHandler TextChanged;

    public event EventHandler EnabledChanged;

    public event EventHandler VisibleChanged;

    public event ControlEventHandler ControlAdded;

    public event ControlEventHandler ControlRemoved;

    public event EventHandler Disposed;

    /// <summary>
    /// Called once from SetControl to subscribe to the wrapped element; most handlers set e.Handled
    /// so the routed events stop bubbling to enclosing WPF elements. Each WinForms-style event is
    /// raised through a virtual On* method so subclasses can intercept it.
    /// </summary>
    void WireEvents()
    {
      control.SizeChanged += Size_Changed;
      // Enabled and visible changes also repaint, since the owner draws its own appearance.
      control.IsEnabledChanged += (sender, e) =>
      {
        OnEnabledChanged(EventArgs.Empty);
        Refresh();
      };
      control.IsVisibleChanged += (sender, e) =>
      {
        OnVisibleChanged(EventArgs.Empty);
        Refresh();
      };
      control.GotKeyboardFocus += (sender, e) => { OnGotFocus(e); };
      control.LostFocus += (sender, e) => { OnLostFocus(e); };
      control.MouseDown += (sender, e) =>
      {
        // Capturing the mouse keeps MouseMove and MouseUp arriving here even when the pointer
        // leaves the element while a button is held; MouseUp releases it.
        control.CaptureMouse();
        e.Handled = true;
        var args = Helper.GetMouseEventArgs(control, e);
        OnMouseDown(args);
        // The control takes focus on press only when Focusable, which SetStyle ties to the
        // Selectable style.
        if (control.Focusable)
          control.Focus();
        // MouseClick is raised on the first press of a sequence, not on release; the second press
        // only sets the flag, and MouseUp raises the double-click events.
        if (e.ClickCount == 2) isMouseDblClicked = true;
        if (e.ClickCount == 1)
          OnMouseClick(args);
      };
      control.MouseMove += (sender, e) =>
      {
        e.Handled = true;
        OnMouseMove(Helper.GetMouseEventArgs(control, e));
      };
      control.MouseUp += (sender, e) =>
      {
        e.Handled = true;
        var args = Helper.GetMouseEventArgs(control, e);

        // Double-click events are raised before MouseUp for the same release, then the flag is
        // cleared.
        if (isMouseDblClicked)
        {
          OnMouseDoubleClick(args);
          OnDoubleClick(EventArgs.Empty);
          isMouseDblClicked = false;
        }

        OnMouseUp(args);
        // After releasing capture, a button-less MouseMove at the release point lets move handlers
        // see the buttons as up.
        control.ReleaseMouseCapture();
        OnMouseMove(new MouseEventArgs(MouseButtons.None, 0, args.X, args.Y, 0));

        // Only a right-button release opens the context menu, at the event's location.
        if (e.ChangedButton == MouseButton.Right)
          OnContextMenu(args);
      };
      // Click is raised only for the left button, from WPF's MouseLeftButtonUp.
      control.MouseLeftButtonUp += (sender, e) => { OnClick(e); };
      control.MouseWheel += (sender, e) =>
      {
        OnMouseWheel(Helper.GetMouseEventArgs(control, e));
      };
      control.MouseEnter += (sender, e) => { OnMouseEnter(e); };
      control.MouseLeave += (sender, e) => { OnMouseLeave(e); };
      control.DragEnter += (sender, e) => { OnDragEnter(Helper.GetDragEventArgs(control, e)); };
      control.DragLeave += (sender, e) => { OnDragLeave(Helper.GetDragEventArgs(control, e)); };
      control.DragOver += (sender, e) =>
      {
        var args = Helper.GetDragEventArgs(control, e);
        // Effect starts as None, so a drag is refused unless a DragOver handler sets an effect;
        // the handler's choice is copied back to WPF.
        args.Effect = DragDropEffects.None;
        OnDragOver(args);
        e.Effects = args.Effect;
        e.Handled= true;
        };
      control.Drop += (sender, e) => OnDragDrop(Helper.GetDragEventArgs(control, e));
      control.KeyDown += (sender, e) =>
      {
        // A key coming from a WPF TextBox whose Tag is some other object, such as a different
        // wrapper (SetControl tags each element with its owner), is left alone; untagged text
        // boxes and ones tagged with this control go through.
        if (e.OriginalSource is System.Windows.Controls.TextBox textBox
            && textBox.Tag != null && textBox.Tag != this)
          return;

        var args = Helper.GetKeyEventArgs(e);
        OnKeyDown(args);
        // Keys that IsInputKey claims are marked handled even when no KeyDown handler did so.
        if (IsInputKey(args.KeyData))
          args.Handled = true;
        e.Handled = args.Handled;
      };
      control.KeyUp += (sender, e) =>
      {
        var args = Helper.GetKeyEventArgs(e);
        OnKeyUp(args);
        e.Handled = args.Handled;
      };
      control.PreviewKeyDown += (sender, e) =>
      {
        var args = Helper.GetKeyEventArgs(e);
        // PreviewKeyDown tunnels before KeyDown, so a key taken by ProcessDialogKey never reaches
        // the KeyDown handlers.
        if (ProcessDialogKey(args.KeyData))
          e.Handled = true;
      };
      control.PreviewTextInput += (sender, e) =>
      {
        // Only the first character of the composed text is reported as a KeyPress; a handled
        // KeyPress suppresses the text input.
        if (!string.IsNullOrEmpty(e.Text))
        {
          var args = new KeyPressEventArgs(e.Text[0]);
          OnKeyPress(args);
          e.Handled = args.Handled;
        }
      };
    }

    private void OnContextMenu(MouseEventArgs e)
    {
      if (ContextMenuStrip != null)
        ContextMenuStrip.Show(this, e.Location);
    }

    protected virtual void SetControlLeft(int value)
    {
      // Rebuilds the margin and keeps the other three sides, since position lives in Margin.Left;
      // at DpiScale 2 a left of 30 stores 15.
      control.Margin = new Thickness(value / DpiScale, control.Margin.Top, control.Margin.Right, control.Margin.Bottom);
    }

    protected virtual void SetControlTop(int value)
    {
      control.Margin = new Thickness(control.Margin.Left, value / DpiScale, control.Margin.Right, control.Margin.Bottom);
    }

    protected virtual void SetControlWidth(int value)
    {
      control.Width = value / DpiScale;
    }

    protected virtual void SetControlHeight(int value)
    {
      control.Height = value / DpiScale;
    }

    protected virtual void SetParent(Control parent)
    {
      // Only stores the link; ControlCollection handles list membership and calls this from Add,
      // Remove and SetChildIndex.
      this.parent = parent;
    }

    protected internal virtual SizeF GetControlDesiredSize()
    {
      // A zero dimension yields Empty, which leaves the auto-size cache empty, so the next
      // AutoSizeValue read measures again.
      if (control.DesiredSize.Width == 0 || control.DesiredSize.Height == 0)
        return SizeF.Empty;
      // DesiredSize includes the margin that holds the position, so the left and top margins are
      // subtracted: Margin (20,10,0,0) with DesiredSize 120×40 gives 100×30.
      return new SizeF((float)(control.DesiredSize.Width - control.Margin.Left), (float)(control.DesiredSize.Height - control.Margin.Top));
    }

    protected internal void Size_Changed(object sender, SizeChangedEventArgs e)
    {
      // Converts WPF's new size back to pixels; 80 units at DpiScale 1.25 gives Width 100. The
      // flag stops the setters from writing that size back to the element.
      updatingControlSize = true;
      if (e.WidthChanged)
        Width = (int)(e.NewSize.Width * DpiScale);
      if (e.HeightChanged)
        Height = (int)(e.NewSize.Height * DpiScale);
      updatingControlSize = false;
    }

    void OnRightToLeftChanged()
    {
      OnRightToLeftChanged(EventArgs.Empty);
      // When AutoSize is on, the reset also runs a measure pass before the cache is cleared.
      ResetAutoSizeValue(AutoSize);

      foreach (Control c in Controls)
      {
        // Every child gets this control's value; when it is Inherit, the child's setter clears its
        // own local FlowDirection.
        c.RightToLeft = RightToLeft;
        c.OnParentRightToLeftChanged(EventArgs.Empty);
      }
    }

    protected bool DesignMode
    {
      get { return false; }
    }

    internal WFSize AutoSizeValue
    {
      get
      {
        // Measuring clears any explicit WPF Width/Height (NaN) so the element sizes to its content
        // in unbounded space; the result is rounded to pixels, so 66.7×20 at scale 1.5 becomes
        // 100×30, and is cached until reset.
        if (autoSizeValue.IsEmpty)
        {
          control.Width = double.NaN;
          control.Height = double.NaN;
          control.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
          SizeF size = GetControlDesiredSize();
          autoSizeValue.Width = (int)Math.Round(size.Width * DpiScale);
          autoSizeValue.Height = (int)Math.Round(size.Height * DpiScale);
        }
        return autoSizeValue;
      }
    }

    internal void ResetAutoSizeValue(bool hardReset = false)
    {
      // hardReset also runs a WPF measure pass with a large finite size before the cache is
      // cleared.
      if (hardReset)
        control.Measure(new System.Windows.Size(10000, 10000));
      autoSizeValue = WFSize.Empty;
    }

    /// <summary>
    /// Empty in this class; ControlCollection calls these hooks so subclasses can attach, detach or
    /// reorder the child's WPF element.
    /// </summary>
    internal virtual void AddChild(Control child)
    {
    }

    internal virtual void RemoveChild(Control child)
    {
    }

    internal virtual void SetChildIndex(Control child, int index)
    {
    }

    internal void DoControlAdded(Control c)
    {
      OnControlAdded(new ControlEventArgs(c));
    }

    internal void DoControlRemoved(Control c)
    {
      OnControlRemoved(new ControlEventArgs(c));
    }

    internal void UpdateLayout(int dx, int dy)
    {
      // Queues a layout transaction carrying the size delta; the parameterless overload queues one
      // without a delta.
      LayoutEngine.AddTransaction(dx, dy);
    }

    internal void UpdateLayout()
    {
      LayoutEngine.AddTransaction();
    }

    internal void OnLayout()
    {
      OnLayout(new LayoutEventArgs((IComponent)null, ""));
    }

    bool IsPaintingRequired()
    {
      // With no padding, a Fill-docked child is treated as covering the whole area, so the owner
      // drawing is skipped.
      if (Padding == Padding.Empty)
      {
        foreach (Control c in Controls)
        {
          if (c.Dock == DockStyle.Fill)
            return false;
        }
      }

      return true;
    }

    internal void DoPaint(System.Windows.Media.DrawingContext drawingContext)
    {
      // Called from OnRender; nothing is drawn at zero or negative size or while the element is
      // not visible.
      if (Width <= 0 || Height <= 0 || !control.IsVisible)
        return;

      if (!IsPaintingRequired())
        return;

      isPainting = true;

      try
      {
        if (bitmapBuffer == null || bitmapBuffer.Width != Width || bitmapBuffer.Height != Height)
        {
          // The new WriteableBitmap is created first, then the old Bitmap over the previous back
          // buffer is disposed, then a new Bitmap is built over the new buffer with the same
          // stride and 32-bit layout.
          writeableBitmap = new WriteableBitmap(Width, Height, Helper.ScreenDpi, Helper.ScreenDpi, PixelFormats.Bgra32, null);
          bitmapBuffer?.Dispose();
          bitmapBuffer = new Bitmap(Width, Height, writeableBitmap.BackBufferStride, System.Drawing.Imaging.PixelFormat.Format32bppArgb, writeableBitmap.BackBuffer);
        }

        // The back buffer is locked while GDI+ writes into it, and the whole area is marked dirty
        // so WPF picks up the new pixels.
        writeableBitmap.Lock();
        try
        {
          using (Graphics graphics = Graphics.FromImage(bitmapBuffer))
          {
            PaintEventArgs e = new PaintEventArgs(graphics, new Rectangle(0, 0, bitmapBuffer.Width, bitmapBuffer.Height));
            OnPaintBackground(e);
            OnPaint(e);
          }

          writeableBitmap.AddDirtyRect(new Int32Rect(0, 0, Width, Height));
        }
        finally
        {
          writeableBitmap.Unlock();
        }

        // Pushes a horizontal mirror about the element's width (x becomes Width/DpiScale − x) to
        // counter WPF's mirroring of right-to-left elements, so the bitmap isn't shown reversed.
        if (control.FlowDirection == System.Windows.FlowDirection.RightToLeft)
          drawingContext.PushTransform(new MatrixTransform(-1, 0, 0, 1, Width / DpiScale, 0));

        // The bitmap is sized in device pixels and drawn at Width/DpiScale units, so one bitmap
        // pixel lands on one device pixel: Width 150 at scale 1.5 is drawn 100 units wide.
        drawingContext.DrawImage(writeableBitmap, new Rect(0, 0, Width / DpiScale, Height / DpiScale));
      }
      catch
      {
        // Any failure while painting is swallowed and shown as a white box crossed with red lines.
        drawingContext.DrawRectangle(System.Windows.Media.Brushes.White, null, new Rect(0, 0, Width, Height));
        drawingContext.DrawLine(new System.Windows.Media.Pen(System.Windows.Media.Brushes.Red, 1), new System.Windows.Point(0, 0), new System.Windows.Point(Width, Height));
        drawingContext.DrawLine(new System.Windows.Media.Pen(System.Windows.Media.Brushes.Red, 1), new System.Windows.Point(Width, 0), new System.Windows.Point(0, Height));
      }
      
      // Reached after both success and the catch, so Refresh works again once painting ends.
      isPainting = false;
    }

    /// <inheritdoc/>
    protected virtual void OnPaintBackground(PaintEventArgs e)
    {
      // A transparent color, or the SupportsTransparentBackColor style, takes the first ancestor
      // BackColor that isn't Transparent: own Transparent, parent Transparent, grandparent White
      // gives White. With no such ancestor, the control's own color is used.
      Color color = BackColor;
      if (color == Color.Transparent || (controlStyle & ControlStyles.SupportsTransparentBackColor) != 0)
      {
        for (Control parent = Parent; parent != null; parent = parent.Parent)
        {
          if (parent.BackColor != Color.Transparent)
          {
            color = parent.BackColor;
            break;
          }
        }
      }

      e.Graphics.Clear(color);
    }

    /// <inheritdoc/>
    protected virtual void OnPaint(PaintEventArgs e)
    {
      Paint?.Invoke(this, e);
    }

    /// <inheritdoc/>
    protected virtual void OnGotFocus(EventArgs e)
    {
      // Both events get the same args, GotFocus first and then Enter; losing focus raises
      // LostFocus and then Leave.
      GotFocus?.Invoke(this, e);
      Enter?.Invoke(this, e);
    }

    /// <inheritdoc/>
    protected virtual void OnLostFocus(EventArgs e)
    {
      LostFocus?.Invoke(this, e);
      Leave?.Invoke(this, e);
    }

    /// <inheritdoc/>
    protected virtual void OnMouseDown(MouseEventArgs e)
    {
      MouseDown?.Invoke(this, e);
    }

    /// <inheritdoc/>
    protected virtual void OnMouseMove(MouseEventArgs e)
    {
      MouseMove?.Invoke(this, e);
    }

    /// <inheritdoc/>
    protected virtual void OnMouseUp(MouseEventArgs e)
    {
      MouseUp?.Invoke(this, e);
    }

    /// <inheritdoc/>
    protected virtual void OnMouseWheel(MouseEventArgs e)
    {
      MouseWheel?.Invoke(this, e);
    }

    /// <inheritdoc/>
    protected virtual void OnMouseEnter(EventArgs e)
    {
      MouseEnter?.Invoke(this, e);
    }

    /// <inheritdoc/>
    protected virtual void OnMouseLeave(EventArgs e)
    {
      MouseLeave?.Invoke(this, e);
    }

    /// <inheritdoc/>
    protected virtual void OnClick(EventArgs e)
    {
      Click?.Invoke(this, e);
    }

    /// <inheritdoc/>
    protected virtual void OnDoubleClick(EventArgs e)
    {
      DoubleClick?.Invoke(this, e);
    }

    /// <inheritdoc/>
    protected virtual void OnMouseClick(MouseEventArgs e)
    {
      MouseClick?.Invoke(this, e);
    }

    /// <inheritdoc/>
    protected virtual void OnMouseDoubleClick(MouseEventArgs e)
    {
      MouseDoubleClick?.Invoke(this, e);
    }

    /// <inheritdoc/>
    protected virtual void OnDragEnter(DragEventArgs e)
    {
      DragEnter?.Invoke(this, e);
    }

    /// <inheritdoc/>
    protected virtual void OnDragLeave(EventArgs e)
    {
      DragLeave?.Invoke(this, e);
    }

    /// <inheritdoc/>
    protected virtual void OnDragOver(DragEventArgs e)
    {
      DragOver?.Invoke(this, e);
    }

    /// <inheritdoc/>
    protected virtual void OnDragDrop(DragEventArgs e)
    {
      DragDrop?.Invoke(this, e);
    }

    /// <inheritdoc/>
    protected virtual void OnKeyDown(KeyEventArgs e)
    {
      KeyDown?.Invoke(this, e);
    }

    /// <inheritdoc/>
    protected virtual void OnKeyUp(KeyEventArgs e)
    {
      KeyUp?.Invoke(this, e);
    }

    /// <inheritdoc/>
    protected virtual void OnKeyPress(KeyPressEventArgs e)
    {
      KeyPress?.Invoke(this, e);
    }

    /// <inheritdoc/>
    protected virtual void OnPreviewKeyDown(PreviewKeyDownEventArgs e)
    {
      PreviewKeyDown?.Invoke(this, e);
    }

    /// <inheritdoc/>
    protected virtual void OnLayout(LayoutEventArgs e)
    {
    }

    protected virtual void OnResize(EventArgs e)
    {
      // SizeChanged is raised before Resize, so overriding OnSizeChanged also affects every
      // resize.
      OnSizeChanged(e);
      Resize?.Invoke(this, e);
    }

    /// <inheritdoc/>
    protected virtual void OnLocationChanged(EventArgs e)
    {
      LocationChanged?.Invoke(this, e);
    }

    /// <inheritdoc/>
    protected virtual void OnSizeChanged(EventArgs e)
    {
      SizeChanged?.Invoke(this, e);
    }

    /// <inheritdoc/>
    protected virtual void OnInvalidated(InvalidateEventArgs e)
    {
      Invalidated?.Invoke(this, e);
    }

    /// <inheritdoc/>
    protected virtual void OnBackColorChanged(EventArgs e)
    {
      BackColorChanged?.Invoke(this, e);
    }

    /// <inheritdoc/>
    protected virtual void OnSystemColorsChanged(EventArgs e)
    {
    }

    /// <inheritdoc/>
    protected virtual void OnCursorChanged(EventArgs e)
    {
      CursorChanged?.Invoke(this, e);
    }

    /// <inheritdoc/>
    protected virtual void OnFontChanged(EventArgs e)
    {
      FontChanged?.Invoke(this, e);
    }

    /// <inheritdoc/>
    protected virtual void OnRightToLeftChanged(EventArgs e)
    {
      RightToLeftChanged?.Invoke(this, e);
    }

    /// <inheritdoc/>
    protected virtual void OnParentRightToLeftChanged(EventArgs e)
    {
    }

    /// <inheritdoc/>
    protected virtual void OnTextChanged(EventArgs e)
    {
      TextChanged?.Invoke(this, e);
    }

    /// <inheritdoc/>
    protected virtual void OnEnabledChanged(EventArgs e)
    {
      EnabledChanged?.Invoke(this, e);
    }

    /// <inheritdoc/>
    protected virtual void OnVisibleChanged(EventArgs e)
    {
      VisibleChanged?.Invoke(this, e);
    }

    /// <inheritdoc/>
    protected virtual void OnControlAdded(ControlEventArgs e)
    {
      ControlAdded?.Invoke(this, e);
    }

    /// <inheritdoc/>
    protected virtual void OnControlRemoved(ControlEventArgs e)
    {
      ControlRemoved?.Invoke(this, e);
    }

    protected virtual object GetService(object service)
    {
      return null;
    }

    protected virtual object GetService(Type serviceType)
    {
      return null;
    }

    protected void SetStyle(ControlStyles flag, bool value)
    {
      // Sets or clears the given bits. Focusability is recomputed on every call: clearing
      // Selectable sets Focusable to false, and MouseDown then stops focusing the control.
      controlStyle = value ? controlStyle | flag : controlStyle & ~flag;
      control.Focusable = (controlStyle & ControlStyles.Selectable) != 0;
    }

    protected virtual void ScaleCore(float dx, float dy)
    {
      // A top-level window keeps its location; an auto-sized control keeps its measured size.
      // Values truncate: X 15 scaled by 1.5 becomes 22.
      if (!(control is System.Windows.Window))
        Location = new System.Drawing.Point((int)(Location.X * dx), (int)(Location.Y * dy));
      if (!AutoSize)
        ClientSize = new System.Drawing.Size((int)(ClientSize.Width * dx), (int)(ClientSize.Height * dy));
    }

    protected virtual bool IsInputKey(Keys keyData)
    {
      // The KeyDown handler marks keys handled when this returns true; ProcessDialogKey plays the
      // same role for PreviewKeyDown.
      return false;
    }

    protected virtual bool ProcessDialogKey(Keys keyData)
    {
      return false;
    }

    /// <summary>
    /// Links the target element to the WinForms control.
    /// </summary>
    /// <param name="control">The target element.</param>
    protected void SetControl(System.Windows.Controls.Control control)
    {
      // The Tag back-reference is read by FindForm and by the KeyDown filter. Left/Top alignment
      // makes the Margin act as an offset from the parent's top-left corner. A fresh
      // ControlCollection is created and the new element's events are wired here.
      this.control = control;
      control.Tag = this;
      control.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
      control.VerticalAlignment = VerticalAlignment.Top;
      Controls = new ControlCollection(this);
      WireEvents();
      AllowDrop = false;
    }

    protected virtual void Dispose(bool disposing)
    {
      // The finalizer passes false, so nothing is released on that path.
      if (disposing)
      {
        if (parent != null)
          parent.Controls.Remove(this);

        // Each child's parent link is cleared before it is disposed, so the child's Dispose
        // doesn't remove it from this collection while the loop walks it by index.
        for (int i = 0; i < Controls.Count; i++)
        {
          Control ctl = Controls[i];
          ctl.parent = null;
          ctl.Dispose();
        }

        isDisposed = true;

        bitmapBuffer?.Dispose();
        bitmapBuffer = null;
        // Disposed is raised last, after the children and the paint buffer are gone.
        Disposed?.Invoke(this, EventArgs.Empty);
      }
    }

    protected virtual WFSize DefaultSize
    {
      get { return new WFSize(Width, Height); }
    }

    /// <inheritdoc/>
    public void Dispose()
    {
      Dispose(true);
    }

    public void DoDragDrop(object data, DragDropEffects allowedEffects)
    {
      // WPF's DoDragDrop blocks until the drag operation ends.
      System.Windows.DragDrop.DoDragDrop(control, data, allowedEffects);
    }

    /// <inheritdoc/>
    public WFPoint PointToClient(WFPoint pos)
    {
      // Returns the point unchanged; no screen-to-client conversion happens.
      return pos;
    }

    public void Scale(float dx, float dy)
    {
      // A factor of 1 on both axes does nothing. Otherwise the control scales itself and then each
      // child recursively, drops its cached auto size, and queues one layout pass at the end; with
      // 1.5 a location of (10,20) becomes (15,30).
      if (dx == 1 && dy == 1)
        return;
      SuspendLayout();
      ScaleCore(dx, dy);
      ResetAutoSizeValue();
      for (int i = 0; i < Controls.Count; i++)
        Controls[i].Scale(dx, dy);
      ResumeLayout(false);
      OnLayout();
    }

    void EnumControls(Control control, Action<Control> action)
    {
      // Depth-first and pre-order: the action runs on a control before its descendants.
      action(control);
      foreach (Control cc in control.Controls)
      {
        EnumControls(cc, action);
      }
    }

    public void Scale(SizeF scale)
    {
      // When the device DPI differs from the screen DPI, the control first scales by screen DPI /
      // 96, then applies the rest of the requested factor to the size fields; with ScreenDpi 144
      // and scale.Width 3 the rest is 2, so a width of 150 becomes 300. scale.Width is used for
      // both axes.
      if (DeviceDpi != Helper.ScreenDpi)
      {
        var sc = Helper.ScreenDpi / 96f;
        Scale(sc, sc);

        sc = scale.Width / sc;

        width = (int)(width * sc);
        height = (int)(height * sc);

        int saveWidth = width;
        int saveHeight = height;

        bool layoutComplete = false;
        // The whole tree is suspended before the deferred work so no layout runs in between.
        EnumControls(this, c =>
        {
          c.SuspendLayout();
        });

        // Runs at SystemIdle priority, after pending dispatcher work: it applies the saved size,
        // scales container internals, then resumes layout and repaints every control in the tree.
        control.Dispatcher.InvokeAsync(() =>
        {
          Size = new System.Drawing.Size(saveWidth, saveHeight);

          EnumControls(this, c =>
          {
            if (c is ContainerControl)
            {
              ((ContainerControl)c).ScaleInternals(sc, sc);
            }
            c.ResumeLayout(false);
            c.Refresh();
          });

          layoutComplete = true;
        }, System.Windows.Threading.DispatcherPriority.SystemIdle);

        // Pumps messages until the deferred callback sets the flag, so the method doesn't return
        // before that work is done.
        while (!layoutComplete)
          Application.DoEvents();

        return;
      }

      Scale(scale.Width, scale.Height);
    }

    internal void BeforeDpiChange()
    {
      // Paired with AfterDpiChange, which resumes layout.
      SuspendLayout();
    }

    internal virtual void AfterDpiChange(float rescale)
    {
      // Reads the pixel size back at the new DpiScale, from the explicit WPF size when set and
      // from the actual rendered size when it is NaN (auto-sized).
      if (!double.IsNaN(control.Width))
        width = (int)(control.Width * DpiScale);
      else
        width = (int)(control.ActualWidth * DpiScale);

      if (!double.IsNaN(control.Height))
        height = (int)(control.Height * DpiScale);
      else
        height = (int)(control.ActualHeight * DpiScale);

      ResetAutoSizeValue();
      ResumeLayout(false);
      OnLayout();
    }

    public void SetBounds(int left, int top, int width, int height)
    {
      Bounds = new Rectangle(left, top, width, height);
    }

    public void Focus()
    {
      control.Focus();
    }

    public void Show()
    {
      Visible = true;
    }

    public void Hide()
    {
      Visible = false;
    }

    public void BringToFront()
    {
      // Moves the control to index 0 of the parent's collection; SendToBack moves it to the last
      // index.
      Parent?.Controls.SetChildIndex(this, 0);
    }

    public void SendToBack()
    {
      Parent?.Controls.SetChildIndex(this, Parent.Controls.Count - 1);
    }

    public virtual void Select()
    {
    }

    public virtual void Refresh()
    {
      // Skipped during DoPaint; otherwise InvalidateVisual makes WPF call OnRender, and so
      // DoPaint, later.
      if (isPainting)
        return;
      control.InvalidateVisual();
    }

    public void Invalidate()
    {
      Refresh();
      // Invalidated always reports the whole DisplayRectangle, and the overloads ignore their
      // arguments and invalidate everything.
      OnInvalidated(new InvalidateEventArgs(DisplayRectangle));
    }

    public void Invalidate(bool flag)
    {
      Invalidate();
    }

    public void Invalidate(Rectangle rect)
    {
      Invalidate();
    }

    public void Update()
    {
    }

    public Form FindForm()
    {
      // Relies on the Tag back-reference set by SetControl; returns null when the element isn't in
      // a window or the window's Tag isn't a Form.
      return Window.GetWindow(control)?.Tag as Form;
    }

    public void SuspendLayout()
    {
      LayoutEngine.SuspendLayout();
    }

    public virtual void ResumeLayout(bool resume)
    {
      // With false, a layout transaction is also queued after LayoutEngine resumes.
      LayoutEngine.ResumeLayout(resume);
      if (!resume)
        UpdateLayout();
    }

    public void ResumeLayout()
    {
      ResumeLayout(true);
    }

    public void PerformLayout()
    {
    }

    public void CreateControl()
    {
    }

    public void ResetText()
    {
      Text = "";
    }

    public Graphics CreateGraphics()
    {
      // Backed by a new 1×1 bitmap, so it is only useful for measuring, not for drawing on screen.
      return Graphics.FromImage(new Bitmap(1, 1));
    }

    public void Invoke(Action action)
    {
      // Runs the action synchronously on the element's dispatcher thread.
      control.Dispatcher.Invoke(action);
    }

    public virtual WFPoint PointToScreen(WFPoint point)
    {
      // WPF's PointToScreen needs the element connected to a presentation source, so an unloaded
      // control returns the point unchanged. Pixels are converted to units before the call, and
      // the result is truncated without rescaling.
      if (!control.IsLoaded)
        return point;

      var screen = control.PointToScreen(new System.Windows.Point(point.X / DpiScale, point.Y / DpiScale));
      return new WFPoint((int)screen.X, (int)screen.Y);
    }

    public virtual void DrawToBitmap(Bitmap bitmap, Rectangle rect)
    {
      Helper.DrawControl(control, bitmap, Width, Height, DeviceDpi);
    }

    public Control()
    {
      // LayoutEngine is created first because later setters may queue layout transactions.
      // Selectable is the default style, and the default element routes its rendering to DoPaint.
      LayoutEngine = new LayoutEngine(this);
      Anchor = AnchorStyles.Top | AnchorStyles.Left;
      controlStyle = ControlStyles.Selectable;
      SetControl(new OwnerDrawControl(this));
    }

    ~Control()
    {
      // Dispose(false) releases nothing.
      Dispose(false);
    }

    /// <summary>
    /// Ordered child list of one owner; every change also updates the child's parent link and calls
    /// the owner's child hooks.
    /// </summary>
    public class ControlCollection : CollectionBase
    {
      Control owner;

      public Control this[int index]
      {
        get { return (Control)List[index]; }
      }

      public int Add(Control control)
      {
        // A control already present keeps its place and raises no events; adding a control that
        // sits at index 2 just returns 2.
        int ind = IndexOf(control);
        if (ind != -1)
          return ind;

        // Detaching goes through the Parent setter, so the old collection raises its own
        // ControlRemoved.
        if (control.Parent != null)
          control.Parent = null;

        int result = List.Add(control);
        owner.AddChild(control);
        control.SetParent(owner);
        if (control.Dock != DockStyle.None)
          owner.UpdateLayout();
        owner.DoControlAdded(control);
        return result;
      }

      public void AddRange(Control[] controls)
      {
        foreach (Control ctl in controls)
        {
          Add(ctl);
        }
      }

      public void Remove(Control control)
      {
        // CollectionBase throws ArgumentException when the control isn't in the list, before any
        // hook or event runs.
        List.Remove(control);
        owner.RemoveChild(control);
        control.SetParent(null);
        if (control.Dock != DockStyle.None)
          owner.UpdateLayout();
        owner.DoControlRemoved(control);
      }

      public void RemoveAt(int index)
      {
        Remove(this[index]);
      }

      public void Clear()
      {
        // Removes from the front one at a time, so each child gets the hooks and a ControlRemoved
        // event.
        while (Count > 0)
          Remove(this[0]);
      }

      public int IndexOf(Control control)
      {
        return List.IndexOf(control);
      }

      public bool Contains(Control control)
      {
        return List.Contains(control);
      }

      public void SetChildIndex(Control control, int index)
      {
        // Moves the control within the list, so [A,B,C] with C moved to 0 becomes [C,A,B]. The
        // owner's element is then detached and reinserted at that index through the hooks.
        List.Remove(control);
        List.Insert(index, control);

        owner.RemoveChild(control);
        owner.SetChildIndex(control, index);
        control.SetParent(owner);
        if (control.Dock != DockStyle.None)
          owner.UpdateLayout();
      }

      public void Insert(int index, Control control)
      {
        // Add appends the control, or finds it if it is already present, and then moves it to the
        // requested index.
        Add(control);
        SetChildIndex(control, index);
      }

      void Find(string name, bool searchChildren, List<Control> result)
      {
        foreach (Control c in List)
        {
          // Exact, case-sensitive name match. With searchChildren, each control is checked before
          // its descendants, then its next sibling.
          if (c.Name == name)
            result.Add(c);
          if (searchChildren)
            c.Controls.Find(name, searchChildren, result);
        }
      }

      public Control[] Find(string name, bool searchChildren)
      {
        List<Control> result = new List<Control>();
        Find(name, searchChildren, result);
        return result.ToArray();
      }

      public ControlCollection(Control owner)
      {
        this.owner = owner;
      }
    }

    /// <summary>
    /// Plain WPF element that hands its rendering to the owner's DoPaint; Refresh triggers it
    /// through InvalidateVisual.
    /// </summary>
    class OwnerDrawControl : System.Windows.Controls.Control
    {
      Control owner;

      protected override void OnRender(DrawingContext drawingContext)
      {
        owner.DoPaint(drawingContext);
      }

      public OwnerDrawControl(Control owner)
      {
        this.owner = owner;
      }
    }
  }
}
