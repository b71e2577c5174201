/*
 * Represents one keyed option of a DictionaryRadioList, and its Checked state drives the parent's
 * Selected item. Setting Checked, directly or through a two-way binding, runs CheckedChanged. That
 * callback points Selected at this item when the value is true and clears Selected when it is
 * false. A static flag stops nested Checked changes from re-entering.
 */
using System.Windows;

namespace ObmeLor.Wpf
{
    public class DictionaryRadioItem : DependencyObject
    {
        private DictionaryRadioList fParent;

        public DictionaryRadioItem(DictionaryRadioList parent)
        {
            fParent = parent;
        }

        public DictionaryRadioList Parent => fParent;

        private static readonly DependencyProperty CheckedProperty = DependencyProperty.Register(
            "Checked", typeof(bool), typeof(DictionaryRadioItem),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                CheckedChanged));

        private static void CheckedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // The flag is static, so while any item is updating Selected, Checked changes on every
            // item are ignored. If assigning Selected changes Checked on this or other items,
            // those nested callbacks return here instead of reassigning Selected.
            if (d is not DictionaryRadioItem item || e.NewValue is not bool check || _isChanging) return;
            _isChanging = true;
            // Unchecking sets Selected to null rather than moving the selection to another item.
            item.Parent.Selected = check ? item : null;
            _isChanging = false;
        }

        private static bool _isChanging = false;

        public bool Checked
        {
            get => (bool)GetValue(CheckedProperty);
            set => SetValue(CheckedProperty, value);
        }

        private static readonly DependencyProperty KeyProperty = DependencyProperty.Register(
            "Key", typeof(object), typeof(DictionaryRadioItem));

        public object Key
        {
            get => GetValue(KeyProperty);
            set => SetValue(KeyProperty, value);
        }

        private static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register("Value", typeof(string), typeof(DictionaryRadioItem));

        public string Value
        {
            get => GetValue(ValueProperty) as string;
            set => SetValue(ValueProperty, value);
        }
    }
}
