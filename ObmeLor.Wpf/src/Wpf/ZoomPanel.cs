/*
 * A content host that zooms and pans its content through a templated scroll viewer. It is driven
 * by six navigation buttons, by Ctrl or Shift with the mouse wheel, or by code that sets Scale,
 * ScrollX and ScrollY. Each of these setters raises AreaChanged, and Scale and
 * ShowNavigationButtons also raise PropertyChanged. Template parts are looked up by name, so the
 * template must be applied first.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ObmeLor.WPF;

public class ZoomPanel : ContentControl, INotifyPropertyChanged
{
    public double WheelSpeed { get; set; } = 0.002;
    public double PanAmount { get; set; } = 50;

    static ZoomPanel()
    {
        // The control's default style, and so its template, is looked up under the ZoomPanel type.
        DefaultStyleKeyProperty.OverrideMetadata(typeof(ZoomPanel), new FrameworkPropertyMetadata(typeof(ZoomPanel)));
    }

    public delegate void AreaChangedHandler(ZoomPanel panel);

    public event AreaChangedHandler AreaChanged;

    private bool _showNavigationButtons;

    public bool ShowNavigationButtons
    {

        get => _showNavigationButtons;
        set
        {
            _showNavigationButtons = value;
            OnPropertyChanged(nameof(ShowNavigationButtons));
        }


    }

    public double _minScale = 0.5;

    public double MinScale
    {
        get => _minScale;
        set
        {
            _minScale = value;
            // Raising the floor pulls a smaller current scale up to it.
            if (_scale < _minScale)
                Scale = _minScale;
        }
    }

    public double _scale = 1;

    public double Scale
    {
        get
        {
            return _scale;
        }
        set
        {
            _scale = value;
            OnPropertyChanged(nameof(Scale));
            AreaChanged?.Invoke(this);
        }
    }

    /// <summary>
    /// Looked up on every access, and null until the template is applied.
    /// </summary>
    private ScrollViewer Scroll => (ScrollViewer)GetTemplateChild("PART_Scroll");

    private Border ContentBorder => (Border)GetTemplateChild("PART_ContentBorder");

    public double ScrollX
    {
        get => Scroll.HorizontalOffset;
        set 
        { 
            Scroll.ScrollToHorizontalOffset(value);
            AreaChanged?.Invoke(this);
        }
    }

    public double ScrollY
    {
        get => Scroll.VerticalOffset;
        set
        {
            Scroll.ScrollToVerticalOffset(value);
            AreaChanged?.Invoke(this);
        }
    }

    public override void OnApplyTemplate()
    {
        // Each named part must exist in the template; otherwise the cast yields null and hooking
        // Click throws.
        base.OnApplyTemplate();
        ((Button)GetTemplateChild("PART_ZoomInButton")).Click += ZoomInButton_Click;
        ((Button)GetTemplateChild("PART_ZoomOutButton")).Click += ZoomOutButton_Click;
        ((Button)GetTemplateChild("PART_LeftButton")).Click += LeftButton_Click;
        ((Button)GetTemplateChild("PART_RightButton")).Click += RightButton_Click;
        ((Button)GetTemplateChild("PART_UpButton")).Click += UpButton_Click;
        ((Button)GetTemplateChild("PART_DownButton")).Click += DownButton_Click;

        ((Border)GetTemplateChild("PART_ContentBorder")).MouseWheel += ItemsControl_MouseWheel;
    }

    public event PropertyChangedEventHandler PropertyChanged;

    protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    private void ZoomInButton_Click(object sender, RoutedEventArgs e)
    {
        // Each click multiplies the scale by 1.1, so two clicks go from 1 to 1.21, and one
        // zoom-out undoes one zoom-in.
        Scale *= 1.1;
    }

    private void ZoomOutButton_Click(object sender, RoutedEventArgs e)
    {
        Scale /= 1.1;
    }

    /// <summary>
    /// Moves by offsets from the current position. Each axis raises AreaChanged separately, so one
    /// pan fires it twice.
    /// </summary>
    private void Pan(double x, double y)
    {
        ScrollX += x;
        ScrollY += y;
    }

    private void DownButton_Click(object sender, RoutedEventArgs e)
    {
        Pan(0, PanAmount);
    }

    private void UpButton_Click(object sender, RoutedEventArgs e)
    {
        Pan(0, -PanAmount);
    }

    private void RightButton_Click(object sender, RoutedEventArgs e)
    {
        Pan(PanAmount, 0);
    }

    private void LeftButton_Click(object sender, RoutedEventArgs e)
    {
        Pan(-PanAmount, 0);
    }

    private void ItemsControl_MouseWheel(object sender, MouseWheelEventArgs e)
    {
        if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
        {
            // Keeps the point under the cursor fixed: the cursor position is divided by the old
            // scale, multiplied by the new one, and the view pans by the difference. For example,
            // at scale 1 with the cursor at (100, 50) and Delta 120, the scale becomes 1.24, the
            // point moves to (124, 62) and the view pans by (24, 12).
            Point oldCenter = e.GetPosition(ContentBorder);
            Point newCenter = new Point(oldCenter.X / Scale, oldCenter.Y / Scale);
            if (e.Delta > 0)
            {
                Scale *= 1 + e.Delta * WheelSpeed;
            }
            else
            {
                Scale /= 1 + (-e.Delta * WheelSpeed);
            }
            // The clamp runs after the change, so Scale is set twice and listeners see the
            // unclamped value first.
            Scale = Math.Max(MinScale, Scale);
            Vector delta = new Point(newCenter.X * Scale, newCenter.Y * Scale) - oldCenter;
            Pan(delta.X, delta.Y);
            e.Handled = true;
        }
        else if ((Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift)
        {
            // Uses the raw wheel delta, so a positive (upward) delta pans left.
            Pan(-e.Delta, 0);
            e.Handled = true;
        }
    }
}
