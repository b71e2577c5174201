/*
 * Shows the ManufacturingLostTime records returned by a query using the lookup filter and sort,
 * one grid row each with its description and a Select button. The query runs asynchronously, and
 * its callback builds the rows on the UI thread. Clicking a button stores that row's record, sets
 * DialogResult true and closes the window.
 */
#nullable enable
using Selnoto.Classes;
using ObmeLor.Wpf;
using ObmeLor.Clients;
using ObmeLor.Core;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace PrivaTor
{
    public partial class FactoryLostTimeChooser: ThemableWindow
    {

        /// <summary>
        /// Stays null unless a Select button was clicked, in which case DialogResult is also true.
        /// </summary>
        public ManufacturingLostTime? SelectedLostTime { get; set; }
        public FactoryLostTimeChooser()
        {
            InitializeComponent();

            var client = new Client<ManufacturingLostTime>();

            var filter = LookupFactory.DefineFilter<ManufacturingLostTime>();

            var sort = LookupFactory.DefineSort<ManufacturingLostTime>();

            client.Query(filter, null, sort, CoreRange.All, (o,e) =>
            {
                // The callback may arrive off the UI thread, and LoadLostTime creates controls, so
                // it is marshalled through the Dispatcher.
                Dispatcher.Invoke(() => LoadLostTime(o));

            });
        }

        private void LoadLostTime(CoreTable losttime)
        {

            foreach (CoreRow row in losttime.Rows)
            {               
                LostTime.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Auto)});

                var description = new Label
                {
                    Content = row.Get<ManufacturingLostTime, String>(x => x.Description),
                    Margin = new Thickness(10),
                    VerticalContentAlignment = VerticalAlignment.Center
                };
                // Count - 1 is the index of the row just added, so the label and button share it;
                // for the third record Count is 3 and both land in row 2.
                description.SetValue(Grid.RowProperty, LostTime.RowDefinitions.Count - 1);
                description.SetValue(Grid.ColumnProperty, 0);

                LostTime.Children.Add(description);

                var select = new Button
                {
                    Content = "Select",
                    Margin = new Thickness(10,0,10,20),
                    MinWidth = 100,
                    MinHeight = 50,
                    Tag = row.ToObject<ManufacturingLostTime>()
                };
                select.Click += Button_Click;
                select.SetValue(Grid.RowProperty, LostTime.RowDefinitions.Count - 1);
                select.SetValue(Grid.ColumnProperty, 1);

                LostTime.Children.Add(select);
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            SelectedLostTime = ((Button)sender).Tag as ManufacturingLostTime;
            DialogResult = true;
            Close();
        }
    }
}
