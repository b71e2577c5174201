/*
 * Shows hint text in an empty TextBox by swapping its Background for a VisualBrush that draws a
 * Label holding the text. The box's own background is kept in _originalBackground and put back
 * when text appears or on detach. A change listener on Background keeps that copy current, and
 * SetBackground mutes the listener during the behaviour's own swaps.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Xaml.Behaviors;

namespace ObmeLor.WPF;
    
public class TextBoxPlaceholderBehaviour : Behavior<TextBox>
{
    /// <summary>
    /// Descriptor used to observe Background changes made by anything other than this behaviour.
    /// </summary>
    private readonly PropertyDescriptor _propertyDescriptor =
        DependencyPropertyDescriptor.FromProperty(Control.BackgroundProperty, typeof(TextBox));
        
    private Brush? _originalBackground = null;
    /// <summary>
    /// Non-null only while the placeholder brush is the one shown, and UpdateAssociatedObject uses
    /// it as that flag.
    /// </summary>
    private Brush? _placeholderBackground = null;

    public static readonly DependencyProperty TextProperty =
        DependencyProperty.Register("Text", typeof(string), typeof(TextBoxPlaceholderBehaviour),
            new PropertyMetadata(""));
    public string Text
    {
        get => (string) GetValue(TextProperty);
        set
        {
            SetValue(TextProperty, value);
            // Forces a rebuild so the shown placeholder picks up the new text.
            UpdateAssociatedObject(true);
        }
    }

    public static readonly DependencyProperty TextColorProperty =
        DependencyProperty.Register("TextColor", typeof(Color), typeof(TextBoxPlaceholderBehaviour),
            new PropertyMetadata(Colors.Gray));

    public Color TextColor
    {
        get => (Color) GetValue(TextColorProperty);
        set
        {
            SetValue(TextColorProperty, value);
            UpdateAssociatedObject(true);
        }
    }
        
    protected override void OnAttached()
    {
        base.OnAttached();
        // Captured before the first swap so that detaching can put the original brush back.
        _originalBackground = AssociatedObject.Background;
        _propertyDescriptor.AddValueChanged(AssociatedObject, OnBackgroundChanged);
        AssociatedObject.TextChanged += OnTextChanged;
        AssociatedObject.SizeChanged += OnSizeChanged;
        UpdateAssociatedObject();
    }

    protected override void OnDetaching()
    {
        AssociatedObject.SizeChanged -= OnSizeChanged;
        AssociatedObject.TextChanged -= OnTextChanged;
        _propertyDescriptor?.RemoveValueChanged(AssociatedObject, OnBackgroundChanged);
            
        AssociatedObject.Background = _originalBackground;
        base.OnDetaching();
    }

    private void OnBackgroundChanged(object? sender, EventArgs e)
    {
        // An outside change becomes the new real background, and the forced update rebuilds the
        // placeholder so its Label also picks up the new brush.
        _originalBackground = AssociatedObject.Background;
        UpdateAssociatedObject(true);
    }
        
    private void OnTextChanged(object? sender, TextChangedEventArgs e)
    {
        UpdateAssociatedObject();
    }

    private void SetBackground(Brush? brush)
    {
        // Unhooking the listener around the assignment stops OnBackgroundChanged from recording
        // the placeholder brush as the original background.
        _propertyDescriptor.RemoveValueChanged(AssociatedObject, OnBackgroundChanged);
        AssociatedObject.Background = brush;
        _propertyDescriptor.AddValueChanged(AssociatedObject, OnBackgroundChanged);
    }
        
    private void OnSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        // The Label is sized from ActualWidth and ActualHeight, so a resize needs a fresh brush.
        UpdateAssociatedObject(true);
    }
        
    private Brush? CreatePlaceholder()
    {
        var brush = new VisualBrush();

        // The Label copies the box's font and content alignment, and it pads a little beyond the
        // box's Padding so the hint roughly lines up with typed text.
        var visual = new Label()
        {
            Content = Text,
            Margin = new Thickness(0.0),
            Padding =
                new Thickness(AssociatedObject.Padding.Left + 4.0, AssociatedObject.Padding.Top + 0.0,
                    AssociatedObject.Padding.Right + 2.0,
                    AssociatedObject.Padding.Bottom + 0.0), // Not exactly the same as TextBox's. It's hard to replicate
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            HorizontalContentAlignment = AssociatedObject.HorizontalContentAlignment,
            VerticalContentAlignment = AssociatedObject.VerticalContentAlignment,
            FontFamily = AssociatedObject.FontFamily,
            FontStretch = AssociatedObject.FontStretch,
            FontSize = AssociatedObject.FontSize,
            FontWeight = AssociatedObject.FontWeight,
            FontStyle = FontStyles.Italic,
            Background = _originalBackground?.Clone(),
            Foreground = new SolidColorBrush(TextColor), // The color of the text
            Width = AssociatedObject.ActualWidth,
            Height = AssociatedObject.ActualHeight
        };

        brush.Visual = visual;
        brush.Stretch = Stretch.None;
        brush.TileMode = TileMode.None;
        brush.AlignmentX = AlignmentX.Left;
        brush.AlignmentY = AlignmentY.Top;
            
        return brush;
    }

    private void UpdateAssociatedObject(bool force = false)
    {
        if(AssociatedObject == null)
            return;

        if (force)
        {
            // Clearing the cached brush makes the empty-text branch below build a new one.
            _placeholderBackground = null;
        }
            
        // Only two transitions act here: empty with no placeholder builds and shows one, and
        // non-empty with a placeholder restores the original; everything else leaves the
        // background alone.
        if (string.IsNullOrWhiteSpace(AssociatedObject.Text) && _placeholderBackground == null)
        {
            _placeholderBackground = CreatePlaceholder();
            SetBackground(_placeholderBackground);
        }
        else if (!string.IsNullOrWhiteSpace(AssociatedObject.Text) && _placeholderBackground != null)
        {
            _placeholderBackground = null;
            SetBackground(_originalBackground);
        }
    }
}
