/*
 * Wraps a search text box and runs a bound command as the user types. Text binds two-way by
 * default, so a view model sees each edit. The text-changed handler calls Command with a null
 * parameter when SearchOnChanged is on, which is its default, and the command reports that it can
 * run.
 */
using System.Windows.Input;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace ObmeLor.Avalonia.Components;

public partial class SearchBar : UserControl
{
    public static readonly StyledProperty<string> PlaceholderTextProperty =
        AvaloniaProperty.Register<SearchBar, string>(nameof(PlaceholderText), "Search...");
    
    public static readonly StyledProperty<ICommand?> CommandProperty =
        AvaloniaProperty.Register<SearchBar, ICommand?>("Command");
    
    /// <summary>
    /// Two-way by default, so binding Text to a view model property pushes typed text back without
    /// naming a binding mode.
    /// </summary>
    public static readonly StyledProperty<string> TextProperty = 
        AvaloniaProperty.Register<SearchBar, string>(nameof(Text), "", defaultBindingMode: global::Avalonia.Data.BindingMode.TwoWay);
    
    public static readonly StyledProperty<bool> SearchOnChangedProperty =
        AvaloniaProperty.Register<SearchBar, bool>(nameof(SearchOnChanged), true);
    
    public string PlaceholderText 
    {
        get => GetValue(PlaceholderTextProperty);
        set => SetValue(PlaceholderTextProperty, value);
    }
    
    public ICommand? Command 
    {
        get => GetValue(CommandProperty);
        set => SetValue(CommandProperty, value);
    }

    public string Text
    {
        get => GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    public bool SearchOnChanged
    {
        get => GetValue(SearchOnChangedProperty);
        set => SetValue(SearchOnChangedProperty, value);
    } 
    
    public SearchBar()
    {
        AvaloniaXamlLoader.Load(this);
    }

    /// <summary>
    /// Does nothing when SearchOnChanged is false, no command is set, or CanExecute(null) returns
    /// false; the same null parameter goes to both calls.
    /// </summary>
    private void TextBox_TextChanged(object? sender, TextChangedEventArgs e)
    {
        if (SearchOnChanged && Command is not null && Command.CanExecute(null))
        {
            Command.Execute(null);
        }
    }
}
