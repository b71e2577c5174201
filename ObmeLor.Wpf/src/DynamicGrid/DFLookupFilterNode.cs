/*
 * Shows a drop-down of an entity type's property names, skipping any property marked with the
 * DoNotSerialize attribute, sorted and led by a blank entry. The chosen name is held as a
 * CustomFilterValue whose bytes are the name's UTF-8 encoding, and the Value setter decodes those
 * bytes back to pick the matching entry. User selections rebuild the value and raise ValueChanged.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;

using ObmeLor.Core;
using ObmeLor.Wpf;
using ObmeLor.WPF;

namespace ObmeLor.DynamicGrid
{

    public class DFLookupFilterNode : ComboBox, ICustomValueNode
    {
        private CustomFilterValue _value;

        public DFLookupFilterNode(Type entityType, CustomFilterValue selectedValue)
        {
            var properties = entityType.PropertyList(x=> x.GetCustomAttribute<DoNotSerialize>() == null).Keys.ToList();
            properties.Sort();
            // The blank first entry lets the user clear the choice; the selection handler turns it
            // into a null value.
            Items.Add("");
            foreach (var item in properties)
            {
                Items.Add(item);
            }

            // Value is set before the handler is attached, so the initial selection does not raise
            // ValueChanged.
            Value = selectedValue;
            SelectionChanged += DFLookupFilterNode_SelectionChanged;

            VerticalAlignment = System.Windows.VerticalAlignment.Stretch;
            VerticalContentAlignment = System.Windows.VerticalAlignment.Top;
            MinWidth = 50;
        }

        private void DFLookupFilterNode_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var item = SelectedItem as string;
            if (item.IsNullOrWhiteSpace())
            {
                _value = null;
            }
            else
            {
                // A name such as "Code" is stored as its UTF-8 bytes; the Value setter reverses
                // this with GetString.
                _value = new CustomFilterValue(System.Text.Encoding.UTF8.GetBytes(item));
            }

            ValueChanged?.Invoke(this, Value);
        }

        public CustomFilterValue Value
        {
            get => _value;
            set
            {
                if (value != null)
                {
                    var result = System.Text.Encoding.UTF8.GetString(value.Data);
                    // Once the handler is attached, this assignment fires SelectionChanged, which
                    // rebuilds _value and raises ValueChanged before the next line stores the
                    // caller's own instance.
                    SelectedItem = result;
                    _value = value;
                }
                else
                {
                    SelectedItem = null;
                    _value = null;
                }
            }
        }

        public event ICustomValueNode.ValueChangedHandler? ValueChanged;

        public FrameworkElement FrameworkElement => this;
    }
}
