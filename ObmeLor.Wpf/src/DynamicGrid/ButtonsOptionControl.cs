/*
 * Shows a row of equal-width clickable tiles, one per option string, that act as a single-choice
 * selector. Clicking a tile marks it selected, clears the others and then calls the change
 * callback. The current value is the raw option string of the selected tile, or null when nothing
 * is selected. SetValue selects the matching tile or clears every tile when none matches.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;


namespace ObmeLor.DynamicGrid;

public class ButtonsOptionControl : Grid, IOptionControl
{
    /// <summary>
    /// Runs only after a user click; SetValue changes the selection without calling it.
    /// </summary>
    private Action OnChanged;

    public ButtonsOptionControl(string[] options, Action onChanged, string defValue)
    {
        OnChanged = onChanged;
        foreach (string option in options)
        {
            ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });
            // A tile starts selected only when its option equals defValue exactly, so a null or
            // unmatched default leaves every tile unselected.
            OptionButton button = new OptionButton(option, option == defValue);
            // Line breaks are stripped only from the displayed text; Option keeps the raw string,
            // so GetValue returns it unchanged.
            button.Child = new Label() { Content = option.Replace("\r", "").Replace("\n", ""), HorizontalContentAlignment = HorizontalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center };
            // Children.Count is this tile's index because the tile is added after this line, so
            // inner edges get 2.5 on each side. With three options the margins are (0, 2.5), (2.5,
            // 2.5) and (2.5, 0), which puts 5 between neighbours and none at the outer edges.
            button.Margin = new Thickness(Children.Count == 0 ? 0 : 2.5, 0, Children.Count == ( options.Length-1 ) ? 0 : 2.5, 0);
            button.Padding = new Thickness(5, 0, 5, 0);
            button.MouseUp += Button_MouseUp;
            button.SetValue(Grid.ColumnProperty, Children.Count);
            Children.Add(button);
        }
    }

    private void Button_MouseUp(object sender, MouseButtonEventArgs e)
    {
        // The selection is updated before the callback runs, so the callback can read the new
        // value through GetValue.
        SelectButton((OptionButton)sender);
        OnChanged();
    }

    private void DeselectButtons()
    {
        foreach (object o in Children)
        {
            if (o is OptionButton ob)
            {
                ob.Selected = false;
            }
        }
    }

    private void SelectButton(OptionButton button)
    {
        foreach (object o in Children)
        {
            if (o is OptionButton ob && ob != button)
            {
                ob.Selected = false;
            }
        }

        button.Selected = true;
    }

    /// <summary>
    /// Returns the first selected tile in child order, or null when none is selected.
    /// </summary>
    public string? GetValue()
    {
        foreach (object o in Children)
        {
            if (o is OptionButton ob && ob.Selected)
            {
                return ob.Option;
            }
        }

        return null;
    }

    public void SetValue(string value)
    {
        bool found = false;
        foreach (object o in Children)
        {
            // When several tiles share the matching option, each one is selected in turn, so only
            // the last of them stays selected.
            if (o is OptionButton ob && ob.Option == value)
            {
                SelectButton(ob);
                found = true;
            }
        }

        if (!found)
            DeselectButtons();
    }

    public bool IsEmpty()
    {
        return GetValue() == null;
    }

    /// <summary>
    /// A Border that remembers its option and shows its state through its background: light gray
    /// when selected, dark gray when not.
    /// </summary>
    private class OptionButton : Border
    {
        public string Option { get; set; }

        private bool _selected { get; set; }

        public bool Selected
        {
            get => _selected;
            set
            {
                _selected = value;
                if (value)
                    Background = new SolidColorBrush(Colors.LightGray);
                else if (!value)
                    Background = new SolidColorBrush(Colors.DarkGray);
            }
        }

        public OptionButton(string option, bool selected)
        {
            Option = option;
            Selected = selected;
        }
    }
}
