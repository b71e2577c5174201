/*
 * Three single-choice pickers turn a string array into a button strip, a column of radio buttons,
 * or a drop-down, and expose it through IOptionControl. Each one keeps the caller's callback and
 * runs it when its inner control reports a selection change, so the owner can then read the value
 * with GetValue. SetValue and GetValue work with the raw option strings, and IsEmpty depends on
 * GetValue returning nothing.
 */
using System;
using ObmeLor.Avalonia;
using ObmeLor.Avalonia.Components;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using ObmeLor.Core;
using System.Linq;
using Avalonia.Interactivity;
using Avalonia.Media;

namespace PRS.Avalonia.DigitalForms
{
    public class ButtonsOptionControl : ContentControl, IOptionControl
    {

        private readonly Action OnChanged;

        public ButtonsOptionControl(string[] options, Action onChanged)
        {
            OnChanged = onChanged;

            _strip = new ButtonStrip()
                .WithClass("TabStrip");

            foreach (var option in options)
            {
                // Line breaks are removed only from the shown text; the Tag keeps the raw option
                // so SetValue can match the original string, e.g. "Yes\r\n" shows as "Yes" but is
                // found by "Yes\r\n".
                var item = new ButtonStripItem()
                {
                    Text = option.Replace("\r", "").Replace("\n", ""),
                    Tag = option
                };
                _strip.Items.Add(item);
            }
            
            // Clears the selection before the handler is attached, so this first reset does not
            // run the callback.
            _strip.SelectedIndex = -1;
            _strip.SelectionChanged += ButtonsOptionControl_SelectionChanged;

            Content = _strip;
        }

        private void ButtonsOptionControl_SelectionChanged(object? sender, EventArgs e)
        {
            OnChanged();
        }

        public string? GetValue()
        {
            return _strip.SelectedItem as string;
        }

        public void SetValue(string? value)
        {
            // Options are matched by Tag equality; a null value or one that matches no option
            // clears the selection through index -1.
            var item = _strip.Items.FirstOrDefault(x => Equals(x.Tag, value));
            _strip.SelectedIndex =
                item != null
                    ? _strip.Items.IndexOf(item)
                    : -1;
        }

        public bool IsEmpty()
        {
            return GetValue() == null;
        }

        /// <summary>
        /// The explicit implementation colours the inner strip rather than this wrapper.
        /// </summary>
        IBrush? IOptionControl.Background
        {
            get => _strip.Background;
            set => _strip.Background = value;
        }

        private ButtonStrip _strip;

    }

    public class RadioOptionControl : ContentControl, IOptionControl
    {
        public RadioOptionControl(string[] options, Action onChanged)
        {
            _grid = new Grid();
            OnChanged = onChanged;
            foreach (var option in options)
            {
                // Each option gets its own auto-height row, so the buttons stack one per line.
                _grid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Auto) });
                var button = new RadioButton()
                {
                    Margin = new Thickness(5, 0, 5, 0),
                    Content = option.Replace("\r", "").Replace("\n", ""),
                    VerticalContentAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Stretch
                };
                // The row is taken from the child count before the add, so the button index equals
                // its row, e.g. the third option goes to row 2.
                button.SetValue(Grid.RowProperty, _grid.Children.Count);
                button.Tag = option;
                button.IsCheckedChanged += Button_IsCheckedChanged;
                _grid.Children.Add(button);
            }
            Content = _grid;
        }

        private void Button_IsCheckedChanged(object? sender, RoutedEventArgs e)
        {
            OnChanged();
        }

        Action OnChanged;

        Grid _grid;

        public string? GetValue()
        {
            // Returns the raw Tag of the first checked radio button, or null when none is checked.
            foreach (Control control in _grid.Children)
            {
                if (control is RadioButton button)
                {
                    if ((button.IsChecked) == true)
                    {
                        return button.Tag as string;
                    }
                }
            }
            return null;
        }

        public void SetValue(string? value)
        {
            foreach (Control control in _grid.Children)
            {
                if (control is RadioButton button)
                {
                    // Checks the button whose raw option equals value; a value that matches no
                    // option changes nothing.
                    if (button.Tag as string == value) button.IsChecked = true;
                }
            }
        }

        public bool IsEmpty()
        {
            return GetValue() == null;
        }

        IBrush? IOptionControl.Background
        {
            // Unlike the other pickers, this colours the control itself rather than an inner
            // child.
            get => Background;
            set => Background = value;
        }
    }

    public class ComboBoxOptionControl : ContentControl, IOptionControl
    {
        private readonly Action OnChanged;

        public ComboBoxOptionControl(string[] options, Action onChanged)
        {
            _comboBox = new ComboBox()
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
            };
            OnChanged = onChanged;
            foreach (var option in options)
            {
                _comboBox.Items.Add(option);
            }

            VerticalContentAlignment = VerticalAlignment.Center;
            _comboBox.SelectionChanged += ComboBoxOptionControl_SelectionChanged;
            Content = _comboBox;
        }

        private void ComboBoxOptionControl_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            OnChanged();
        }

        public string? GetValue()
        {
            // Items holds the option strings themselves, so the selection is read back as a
            // string.
            return _comboBox.SelectedValue as string;
        }

        public void SetValue(string? value)
        {
            _comboBox.SelectedValue = value;
        }

        ComboBox _comboBox;

        public bool IsEmpty()
        {
            // Whitespace-only text counts as empty here, as well as null.
            return GetValue().IsNullOrWhiteSpace();
        }

        IBrush? IOptionControl.Background
        {
            get => _comboBox.Background;
            set => _comboBox.Background = value;
        }
    }
}
