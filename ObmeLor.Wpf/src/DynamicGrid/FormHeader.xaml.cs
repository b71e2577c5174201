/*
 * A collapsible header control whose text and collapsed state are dependency properties. Clicking
 * its button flips Collapsed. The static change callback registered for CollapsedProperty then
 * raises the instance's CollapsedChanged event with the new state. Collapsed starts as true.
 */
using System.Windows;
using System.Windows.Controls;

namespace ObmeLor.DynamicGrid;

/// <summary>
/// Interaction logic for FormHeader.xaml
/// </summary>
public partial class FormHeader : UserControl
{

    public string HeaderText {
        // An unset or null value comes back as an empty string.
        get => GetValue(HeaderTextProperty)?.ToString() ?? "";
        set => SetValue(HeaderTextProperty, value);
    }
    
    public bool Collapsed{
        get => (bool)GetValue(CollapsedProperty);
        set => SetValue(CollapsedProperty, value);
    }

    public static readonly DependencyProperty HeaderTextProperty = DependencyProperty.Register("HeaderText", typeof(string), typeof(FormHeader));
    
    /// <summary>
    /// WPF calls OnCollapsedChanged only when the effective value actually changes, so setting the
    /// same value raises no event.
    /// </summary>
    public static readonly DependencyProperty CollapsedProperty = DependencyProperty.Register("Collapsed", typeof(bool), typeof(FormHeader), new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.None, OnCollapsedChanged));

    public delegate void CollapsedChangedEvent(FormHeader header, bool collapsed);

    public event CollapsedChangedEvent? CollapsedChanged;

    private static void OnCollapsedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        FormHeader header = (FormHeader)d;
        bool collapsed = (bool)e.NewValue;
        header.CollapsedChanged?.Invoke(header, collapsed); // Explicit event invoke
    }

    public FormHeader()
    {
        InitializeComponent();        
    }

    /// <summary>
    /// Goes through the Collapsed property, so the toggle also fires CollapsedChanged.
    /// </summary>
    private void Button_Click(object sender, RoutedEventArgs e)
    {
        Collapsed = !Collapsed;
    }

    /// <summary>
    /// Reads and writes the TextBlock's own TextDecorations directly; the value is not stored in
    /// TextDecorationsProperty.
    /// </summary>
    public TextDecorationCollection TextDecorations {
        get => TextBlock.TextDecorations;
        set => TextBlock.TextDecorations = value;
    }
    
    public static readonly DependencyProperty TextDecorationsProperty =  DependencyProperty.Register("TextDecorations", typeof(TextDecorationCollection), typeof(FormHeader));
}
