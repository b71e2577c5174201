/*
 * Provides three IOptionControl editors for choosing one string from a list: radio buttons, a
 * combo box and a two-value check box. DFOptionControl builds one of them from the field's
 * OptionType and forwards get, set and empty checks to it. Each editor takes an onChanged callback
 * and calls it from its own change events. Those handlers are attached after the default is
 * applied, so building an editor does not report a change. Values are passed as the option strings
 * themselves, with null meaning nothing is chosen.
 */
using System;
using System.Windows;
using System.Windows.Controls;

using ObmeLor.Core;

namespace ObmeLor.DynamicGrid
{
    public class RadioOptionControl : Grid, IOptionControl
    {
        private Action OnChanged;

        public RadioOptionControl(string[] options, Action onChanged, string defValue)
        {
            Margin = new Thickness(4,2,4,2);
            OnChanged = onChanged;
            foreach (string option in options)
            {
                // Adds one auto row per option. The row index is the child count before the button
                // is added, so the buttons stack in list order.
                RowDefinitions.Add(new RowDefinition() {Height = new GridLength(1, GridUnitType.Auto)});
                var button = new RadioButton() { 
                    Margin = new Thickness(0,2,0,2),
                    Content = option.Replace("\r","").Replace("\n",""), 
                    VerticalContentAlignment = VerticalAlignment.Center,
                    Padding = new Thickness(5,0,5,0),
                };
                button.SetValue(RowProperty, Children.Count);
                button.Tag = option;
                button.IsChecked = option == defValue;
                button.Checked += Button_Checked;
                // Radio buttons in this panel form one group, so picking a new option unchecks the
                // old one. OnChanged then runs twice, once for each event.
                button.Unchecked += Button_Checked;
                Children.Add(button);
            }
        }

        private void Button_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            OnChanged();
        }

        public string GetValue()
        {
            foreach (var child in Children)
            {
                if (child is RadioButton rb)
                {
                    if (rb.IsChecked == true)
                        return rb.Tag as string;
                }
            }

            return null;
        }

        public void SetValue(string value)
        {
            bool found = false;

            foreach (var child in Children)
            {
                if (child is RadioButton rb)
                {
                    // Checking one button unchecks the others in the group, so with duplicate
                    // options the last match stays checked.
                    if ((string)rb.Tag == value)
                    {
                        rb.IsChecked = true;
                        found = true;
                    }
                }
            }

            // A value that matches no option, including null, clears every button.
            if (!found)
            {
                foreach (var child in Children)
                {
                    if (child is RadioButton rb)
                    {
                        rb.IsChecked = false;
                    }
                }
            }
        }

        public bool IsEmpty()
        {
            return GetValue() == null;
        }
    }

    public class ComboBoxOptionControl : ComboBox, IOptionControl
    {
        private readonly Action OnChanged;


        public ComboBoxOptionControl(string[] options, Action onChanged, string defValue)
        {
            // Implicit styles are matched on the exact type, so without this line a subclass would
            // miss the application's ComboBox style.
            SetResourceReference(StyleProperty, typeof(ComboBox));
            OnChanged = onChanged;
            foreach (string option in options)
                this.Items.Add(option);
            // Items are plain strings, so SelectedValue is the item itself. The selection is set
            // before SelectionChanged is hooked.
            this.SelectedValue = defValue;
            
            this.VerticalContentAlignment = VerticalAlignment.Center;

            this.SelectionChanged += ComboBoxOptionControl_SelectionChanged;
        }

        private void ComboBoxOptionControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            OnChanged();
        }

        public string GetValue()
        {
            return this.SelectedValue as string;
        }

        public void SetValue(string value)
        {
            this.SelectedValue = value;
        }

        public bool IsEmpty()
        {
            return GetValue() == null;
        }
    }

    public class CheckBoxOptionControl : CheckBox, IOptionControl
    {
        private readonly Action OnChanged;
        private readonly string TrueValue;
        private readonly string FalseValue;

        private bool? _value;

        private bool Required;

        public CheckBoxOptionControl(string trueValue, string falseValue, Action onChanged, bool required, bool? defValue)
        {
            OnChanged = onChanged;
            TrueValue = trueValue;
            FalseValue = falseValue;
            Required = required;
            // When defValue is given, _value starts with it, so GetValue returns the default
            // that the box shows until the user toggles it.
            _value = defValue;
            // With no default, a required box starts indeterminate (null) to show that it has no
            // answer yet, while an optional box starts unchecked.
            IsChecked = defValue ?? (required ? null : false);
            
            HorizontalContentAlignment = HorizontalAlignment.Center;
            VerticalContentAlignment = VerticalAlignment.Center;

            this.Checked += CheckBoxOptionControl_Checked;
            // Only Checked and Unchecked are handled. A null IsChecked set from code raises
            // neither event, so _value keeps what SetValue gave it.
            this.Unchecked += CheckBoxOptionControl_Checked;
        }

        private void CheckBoxOptionControl_Checked(object sender, RoutedEventArgs e)
        {
            _value = IsChecked;
            OnChanged();
        }

        public string GetValue()
        {
            // Maps _value to the configured strings. Null gives null, so an optional box the user
            // has not touched reports no value.
            return _value switch
            {
                true => TrueValue,
                false => FalseValue,
                _ => null
            };
        }

        public void SetValue(string value)
        {
            // TrueValue is tested first, so if both strings are equal the result is true. Anything
            // else, including null, gives null.
            _value = value switch
            {
                _ when value == TrueValue => true,
                _ when value == FalseValue => false,
                _ => null
            };
            // A required box can show indeterminate, while an optional box shows unchecked for
            // null. A change to true or false fires Checked or Unchecked, which calls OnChanged.
            IsChecked = Required ? _value : _value ?? false;
        }

        public bool IsEmpty()
        {
            // Reads the displayed state, not _value. So an optional box shown unchecked is not
            // empty, even while GetValue returns null.
            return IsChecked == null;
        }
    }

    /// <summary>
    /// Allows the user to choose a single item from a list of predefined items defined in
    /// the Options, OptionType and OptionDataSource properties
    /// </summary>
    public class DFOptionControl : DynamicFormFieldControl<DFLayoutOptionField, DFLayoutOptionFieldProperties, string, string>
    {
        private IOptionControl OptionControl;

        protected override FrameworkElement Create()
        {
            string[] options = DFLayoutOptionFieldProperties.ParseOptions(Field.Properties.Options);

            return Field.Properties.OptionType switch
            {
                DFLayoutOptionType.Buttons => SetControl(
                    new ButtonsOptionControl(options, ChangeField, Field.Properties.Default)),
                DFLayoutOptionType.Radio => SetControl(
                    new RadioOptionControl(options, ChangeField, Field.Properties.Default)),
                DFLayoutOptionType.Combo => SetControl(
                    new ComboBoxOptionControl(options, ChangeField, Field.Properties.Default)),
                _ => SetControl(new ComboBoxOptionControl(options, ChangeField, Field.Properties.Default))
            };
        }

        /// <summary>
        /// Stores the editor as IOptionControl and returns it typed as itself, so each switch arm
        /// yields the FrameworkElement to show.
        /// </summary>
        private T SetControl<T>(T value) where T : FrameworkElement, IOptionControl
        {
            OptionControl = value;
            return value;
        }
        public override void SetSerializedValue(string value)
        {
            SetValue(value);
        }

        public override string GetSerializedValue()
        {
            // Returns null when nothing is chosen, where GetValue returns "".
            return OptionControl.GetValue();
        }

        public override string GetValue()
        {
            return OptionControl.GetValue() ?? "";
        }
        public override void SetValue(string value)
        {
            OptionControl.SetValue(value);
        }

        protected override bool IsEmpty()
        {
            return OptionControl.IsEmpty();
        }
    }
}
