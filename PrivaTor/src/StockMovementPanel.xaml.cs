/*
 * Lists stock movements for a date range, with an optional batch list beside them whose selected
 * row filters the movements. The constructor loads the user and global settings on background
 * tasks while the XAML is built, and waits for both before returning. Setup applies the saved
 * settings, loads both grids and only then subscribes to batch selection. A view index picks a
 * preset date range that locks both pickers, and any other index unlocks them for a custom range.
 * Changes to the view, the dates or the batch toggle save the settings and refresh, but only once
 * IsReady is true.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Selnoto.Classes;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using PRS.Shared;

namespace PrivaTor
{
    public partial class StockMovementPanel : UserControl, IPanel<StockMovement>
    {
        private StockMovementSettings _settings = new();
        private StockMovementGlobalSettings _globalSettings = new();
        
        public StockMovementPanel()
        {
            // Each task assigns its own field, and WaitAll makes sure both fields are set before
            // Setup reads them; a failed load is rethrown there as an AggregateException.
            Task[] load = new Task[]
            {
                Task.Run(() => _settings = new UserConfiguration<StockMovementSettings>().Load(true)),
                Task.Run(() => _globalSettings = new GlobalConfiguration<StockMovementGlobalSettings>().Load(true))
            };
            
            InitializeComponent();
            
            Task.WaitAll(load);
        }

        public bool IsReady { get; set; }
        
        public event DataModelUpdateEvent? OnUpdateDataModel;

        public void CreateToolbarButtons(IPanelHost host)
        {
            ProductSetupActions.Standard(host);
            
            host.CreateSetupAction(new PanelAction
            {
                Caption = "Stock Movements Settings",
                ImageSource = Lucide.shopping_bag,
                OnExecute = _ =>
                {
                    var globalGrid = new DynamicItemsListGrid<StockMovementGlobalSettings>();
                    // The global settings are saved, the movement grid reconfigured and the data
                    // reloaded only when the editor reports the edit as accepted.
                    if (globalGrid.EditItems(new[] { _globalSettings }))
                    {
                        new GlobalConfiguration<StockMovementGlobalSettings>().Save(_globalSettings);
                        Movements.Reconfigure();
                        Refresh();
                    }
                }
            });
            
            // The posting buttons take the movement data model for the current selection and
            // reload the movement grid afterwards.
            PostUtils.CreateToolbarButtons<StockMovement>(host, () => DataModel(Selection.Selected) as IDataModel<StockMovement>, () => Movements.Refresh(), true);
        }

        public string SectionName => Movements.SectionName;

        public DataModel DataModel(Selection selection) => Movements.DataModel(selection);

        public void Heartbeat(TimeSpan time)
        {
        }

        public void Refresh()
        {
            // An empty picker falls back to the current date and time, so two empty pickers give a
            // range that starts and ends now.
            var startDate = StartPicker.SelectedDate ?? DateTime.Now;
            var endDate = EndPicker.SelectedDate ?? DateTime.Now;
            Batches.StartDate = startDate;
            Batches.EndDate = endDate;   
            // The batch list is only reloaded while it is shown, but the movements are always
            // reloaded.
            if(ShowBatches.IsChecked == true)         
                Batches.Refresh();

            Movements.StartDate = startDate;
            Movements.EndDate = endDate;
            Movements.Refresh();
        }

        public Dictionary<string, object[]> Selected()
        {
            return new Dictionary<string, object[]>();
        }

        public void Setup()
        {
            LoadSettings();

            Batches.Refresh(true, false);
            
            Movements.Reconfigure();
            Movements.Refresh(true, false);

            // This is subscribed after the initial loads, so they raise no batch selection.
            Batches.OnSelectItem += Batches_OnSelectItem;
        }

       
        public void Shutdown(CancelEventArgs cancel)
        {
            Movements.Shutdown();
            Batches.Shutdown();
        }

        private void LoadSettings()
        {
            StartPicker.SelectedDate = _settings.StartDate;
            EndPicker.SelectedDate = _settings.EndDate;
            View.SelectedIndex = _settings.View;
            ViewChanged();
            ShowBatches.IsChecked = _settings.ShowBatches;
        }

        private void SaveSettings()
        {
            // SaveSettings does nothing until IsReady is set, so the values that LoadSettings puts
            // into the controls are not written back.
            if (IsReady)
            {
                _settings.View = View.SelectedIndex;
                // A cleared picker keeps the date that was saved before.
                _settings.StartDate = StartPicker.SelectedDate ?? _settings.StartDate;
                _settings.EndDate = EndPicker.SelectedDate ?? _settings.EndDate;
                _settings.ShowBatches = ShowBatches.IsChecked == true;
                // The width is stored only while batches are shown, because hiding them sets the
                // column to 0 and that would overwrite the saved width.
                if(_settings.ShowBatches)
                    _settings.BatchesWidth = Grid.ColumnDefinitions[0].Width.Value;
                new UserConfiguration<StockMovementSettings>().Save(_settings);
            }
        }


        private void UpdateStartEndPicker(DateTime start, DateTime end)
        {
            if (StartPicker == null || EndPicker == null) return;
            // Preset ranges disable the pickers, and SelectedDateChanged ignores changes while
            // they are disabled, so the two date assignments below do not each cause a save and
            // refresh.
            StartPicker.IsEnabled = false;
            EndPicker.IsEnabled = false;
            StartPicker.SelectedDate = start;
            EndPicker.SelectedDate = end;
        }

        private void View_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // ViewChanged runs even before the panel is ready, so the pickers always show the
            // range of the selected view.
            ViewChanged();
            if (!IsReady) return;
            SaveSettings();
            Refresh();
        }

        private void ViewChanged()
        {
            // Index 0 is today, 1 yesterday, 2 and 3 this and last week, 4 and 5 this and last
            // month, 6 and 7 this and last year. In a 30-day month, index 4 runs from the 1st to
            // the first of next month minus one day, which is the 30th.
            if (View.SelectedIndex == 0)
            {
                UpdateStartEndPicker(DateTime.Today, DateTime.Today);
            }
            else if (View.SelectedIndex == 1)
            {
                UpdateStartEndPicker(DateTime.Today.AddDays(-1), DateTime.Today.AddDays(-1));
            }
            else if (View.SelectedIndex == 2)
            {
                // The week is seven days starting from StartOfWeek, and index 3 takes the seven
                // days just before it.
                UpdateStartEndPicker(DateTime.Today.StartOfWeek(), DateTime.Today.StartOfWeek().AddDays(6));
            }
            else if (View.SelectedIndex == 3)
            {
                UpdateStartEndPicker(DateTime.Today.StartOfWeek().AddDays(-7), DateTime.Today.StartOfWeek().AddDays(-1));
            }
            else if (View.SelectedIndex == 4)
            {
                UpdateStartEndPicker(new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1), new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(1).AddDays(-1));
            }
            else if (View.SelectedIndex == 5)
            {
                UpdateStartEndPicker(new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(-1), new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddDays(-1));
            }
            else if (View.SelectedIndex == 6)
            {
                UpdateStartEndPicker(new DateTime(DateTime.Today.Year, 1, 1), new DateTime(DateTime.Today.Year, 1, 1).AddYears(1).AddDays(-1));
            }
            else if (View.SelectedIndex == 7)
            {
                UpdateStartEndPicker(new DateTime(DateTime.Today.Year, 1, 1).AddYears(-1), new DateTime(DateTime.Today.Year, 1, 1).AddDays(-1));
            }
            else
            {
                // Any other index, including -1 when nothing is selected, keeps the current dates
                // and lets the user edit them.
                StartPicker.IsEnabled = true;
                EndPicker.IsEnabled = true;
            }
        }

        private void SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only user edits to an unlocked custom range save and refresh, and only once the
            // panel is ready.
            if (!StartPicker.IsEnabled || !EndPicker.IsEnabled || !IsReady) return;
            SaveSettings();
            Refresh();
        }

        private void ShowBatches_Checked(object sender, RoutedEventArgs e)
        {
            // Column 0 holds the batch list at its saved width and column 1 is a 4-pixel gap;
            // hiding batches collapses both to zero.
            Grid.ColumnDefinitions[0].Width = ShowBatches.IsChecked == true ?  new GridLength(_settings.BatchesWidth, GridUnitType.Pixel) : new GridLength(0, GridUnitType.Pixel);
            Grid.ColumnDefinitions[1].Width = (ShowBatches.IsChecked == true ? new GridLength(4, GridUnitType.Pixel) : new GridLength(0, GridUnitType.Pixel));
            if (!IsReady) return;
            SaveSettings();
            // The batch filter is cleared so that the movements are not left filtered by a batch
            // from a list that was toggled.
            Movements.Batch = null;
            Refresh();            
        }
        private void Batches_OnSelectItem(object? sender, DynamicGridSelectionEventArgs e)
        {
            // Only the first selected row counts; with no rows, Batch becomes null.
            var row = e.Rows?.FirstOrDefault();
            Movements.Batch = row?.ToObject<StockMovementBatch>();
            Movements.Refresh();
        }
    }
}
