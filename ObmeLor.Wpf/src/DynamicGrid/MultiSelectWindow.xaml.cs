/*
 * Lists every record of a runtime type, loaded with that type's lookup filter and sort, in a
 * themed window. Excluded IDs are skipped. Each record is shown as its non-blank lookup column
 * values, apart from ID, joined with " / ". On OK the selected records go into Values. The extra
 * constructor preselects records whose first shown value is in a given set. Execute shows the
 * window and copies Values back only when the user accepts.
 */
using Syncfusion.Windows.Tools.Controls;
using ObmeLor.Core;
using System.Collections.Generic;
using System.Windows;
using System;
using System.Linq;
using ObmeLor.Clients;
using ObmeLor.Wpf;

namespace ObmeLor.DynamicGrid
{
    public partial class MultiSelectWindow : ThemableWindow
    {

        public MultiSelectWindow(Type type, Guid[] exclusions)
        {
            InitializeComponent();
            Setup(type, exclusions);
        }

        public MultiSelectWindow(Type type, Guid[] exclusions, HashSet<String> prepopulateValues)
        {
            InitializeComponent();
            Setup(type, exclusions);
            try
            {
                if (prepopulateValues.Count > 0)
                {
                    foreach (var item in Items.Items)
                    {
                        // KeyValuePair.ToString gives "[key, value]", so text after the first
                        // comma is the shown value plus "]". E.g. "[X, 3000 / North]" gives
                        // "3000". A value with no '/' never matches, and a comma inside the key's
                        // text shifts the split.
                        var text = (item as KeyValuePair<Entity, string>?).Value.ToString().Split(',')[1];
                        if (text.Contains('/'))
                        {
                            var postcode = text.Split('/')[0].Trim();
                            if (prepopulateValues.Contains(postcode))
                            {
                                if (!Items.SelectedItems.Contains(item)) Items.SelectedItems.Add(item);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // On any failure a message is shown, and the window opens with whatever was
                // selected before the failure.
                MessageBox.Show("Unable to Prepopulate", ex.Message);
            }
        }

        private void Setup(Type type, Guid[] exclusions)
        {
            // Values starts empty, so it is still empty after Cancel.
            Values = new Entity[] { };
            var dict = new Dictionary<Entity, string>();
            var client = ClientFactory.CreateClient(type);
            var columns = LookupFactory.DefineColumns(type);
            var filter = LookupFactory.DefineFilter(type);
            var sort = LookupFactory.DefineSort(type);
            var items = client.Load(filter, sort);

            foreach (var item in items)
            {
                if (!exclusions.Contains(item.ID))
                {
                    var values = new List<Object>();
                    foreach (string column in columns.ColumnNames().
                                 Where(x => x.Equals("ID") == false))
                    {
                        values.Add(item.GetPropertyValue(column));
                    }

                    // Null and blank values are dropped before joining. E.g. values "A1", "" and
                    // "Main" give "A1 / Main".
                    dict[item] = string.Join(" / ",
                        values.Where(x => x != null && string.IsNullOrWhiteSpace(x.ToString()) == false));
                }
            }


            Items.ItemsSource = dict;
        }

        public Entity[] Values { get; private set; }

        #region Events

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            var result = new List<Entity>();
            foreach (KeyValuePair<Entity, string> item in Items.SelectedItems)
            {
                result.Add(item.Key);
            }

            Values = result.ToArray();
            DialogResult = true;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        #endregion

        #region Static Methods

        /// <summary>
        /// The window opens without preselected values, and items stays unchanged unless the user
        /// accepts.
        /// </summary>
        public static bool Execute(Type type, ref Entity[] items, Guid[] exclusions)
        {
            var window = new MultiSelectWindow(type, exclusions);
            if (window.ShowDialog() == true)
            {
                items = window.Values;
                return true;
            }

            return false;
        }

        #endregion

        private void SelectAll_Click(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// The button caption holds the state. The selection is always cleared first, and only the
        /// "Select All" branch then selects every item and flips the caption.
        /// </summary>
        private void SelectAll_Click_1(object sender, RoutedEventArgs e)
        {
            Items.SelectedItems.Clear();
            if (SelectAll.Content.ToString() == "Select All")
            {
                foreach (var item in Items.Items)
                {
                    Items.SelectedItems.Add(item);
                }

                SelectAll.Content = "Clear All";
            }
            else
            {
                SelectAll.Content = "Select All";
            }
        }
    }
}
