/*
 * A templated item for Accordion that holds header text, content, a selected flag and a command.
 * Whenever Selected changes, the :selected pseudo-class is updated to match so that styles can
 * react.
 */
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Metadata;
using Avalonia.Controls.Primitives;
using Avalonia.Metadata;

namespace ObmeLor.Avalonia.Components;

[PseudoClasses(":selected")]
public class AccordionItem: TemplatedControl
{
    public static readonly StyledProperty<string> TextProperty =
        AvaloniaProperty.Register<AccordionItem, string>(nameof(Text));

    public static readonly StyledProperty<object?> ContentProperty =
        AvaloniaProperty.Register<AccordionItem, object?>(nameof(Content));

    public static readonly StyledProperty<bool> SelectedProperty =
        AvaloniaProperty.Register<AccordionItem, bool>(nameof(Selected), false);

    public static readonly StyledProperty<int> IndexProperty =
        AvaloniaProperty.Register<AccordionItem, int>(nameof(Index), 0);

    /// <summary>
    /// Accordion assigns its selection command here for every item it holds.
    /// </summary>
    public static readonly StyledProperty<ICommand?> CommandProperty =
        AvaloniaProperty.Register<AccordionItem, ICommand?>(nameof(Command));

    public string Text
    {
        get => GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    [Content]
    public object? Content
    {
        get => GetValue(ContentProperty);
        set => SetValue(ContentProperty, value);
    }

    public bool Selected
    {
        get => GetValue(SelectedProperty);
        set => SetValue(SelectedProperty, value);
    }

    public int Index
    {
        get => GetValue(IndexProperty);
        set => SetValue(IndexProperty, value);
    }

    public ICommand? Command
    {
        get => GetValue(CommandProperty);
        set => SetValue(CommandProperty, value);
    }

    static AccordionItem()
    {
        // Registered once per type, so every instance reports Selected changes through
        // Selected_Changed, including the changes made by Accordion's SelectedButton setter.
        SelectedProperty.Changed.AddClassHandler<AccordionItem>(Selected_Changed);
    }
    private static void Selected_Changed(AccordionItem item, AvaloniaPropertyChangedEventArgs args)
    {
        // Reads the current property value rather than the event args, so the pseudo-class mirrors
        // Selected after the change.
        item.PseudoClasses.Set(":selected", item.Selected);
    }
}
