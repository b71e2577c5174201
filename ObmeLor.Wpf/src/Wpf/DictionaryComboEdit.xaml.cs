/*
 * A modal dialog for picking one entry of a dictionary through a combo box that lists its values.
 * Execute turns the current key into a position, and the combo shows a blank item first, followed
 * by the values. Index therefore shifts by one in each direction. After OK, the chosen position is
 * turned back into the key at the same position in Keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ObmeLor.Wpf;

namespace ObmeLor.WPF
{
    /// <summary>
    /// Interaction logic for DictionaryComboEdit.xaml
    /// </summary>
    public partial class DictionaryComboEdit : ThemableWindow
    {

        public string Description
        {
            // Falls back to the default prompt when the label holds no string.
            get => Label.Content as string ?? "Select Value";
            set => Label.Content = value;
        }
        
        public DictionaryComboEdit(string[] values, ref int index)
        {
            InitializeComponent();
            Combo.Items.Clear();
            // The blank item at position 0 stands for "no value", so a key that was not found
            // still has an item to select.
            Combo.Items.Add("");
            foreach(var val in values)
                Combo.Items.Add(val);
            Index = index;
        }

        public int Index
        {
            get => Combo.SelectedIndex - 1;
            // The offset skips the blank item: Index -1, from a key that was not found, selects
            // the blank item, and Index 2 selects combo item 3.
            set => Combo.SelectedIndex = value + 1;
        }

        private void OK_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        public static bool Execute<T>(Dictionary<T, string> values, ref T value, string title = null, string description = null)
        {
            
            // IndexOf uses the key type's default equality. A key that is missing gives -1.
            var index = values.Keys.ToList().IndexOf(value);
            
            var edit = new DictionaryComboEdit(values.Values.ToArray(), ref index);
            edit.Title = title ?? "Value Selection";
            edit.Description = description ?? "Select Value";

            if (edit.ShowDialog() ?? false)
            {
                // Dictionary Keys and Values enumerate in the same order, so a position in the
                // values list matches the same position in the keys. For example, combo item 3
                // gives Index 2, which gives Keys[2]. Index -1 gives default(T).
                value = edit.Index <= -1 ? default : values.Keys.ToList()[edit.Index];
                return true;
            }

            return false;
        }

        private void Combo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // OK is enabled only when a real value is selected. The blank placeholder at 0 and no
            // selection at -1 both disable it.
            OK.IsEnabled = Combo.SelectedIndex > 0;
        }
    }
}
