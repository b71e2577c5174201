/*
 * Shows an in/out board of employees in a data grid. It is backed by an InOutModel whose load
 * filter leaves out the current user and keeps only employees marked to show on the board. A
 * refresh reloads the model, copies its items and timestamp into bound properties, then rebuilds
 * the filter buttons from two fixed entries plus the model's available filters. Picking a button
 * either applies a local search predicate or switches the model's named filter and reloads.
 * Tapping any cell offers to dial that employee's mobile number.
 */
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace PRS.Avalonia.Modules
{
    using CommunityToolkit.Mvvm.ComponentModel;
    using CommunityToolkit.Mvvm.Input;

    using ObmeLor.Avalonia;
    using ObmeLor.Avalonia.Components;
    using ObmeLor.Avalonia.Dialogs;

    using ObmeLor.Core;

    using Selnoto.Classes;

    using global::Avalonia;
    using global::Avalonia.Controls;
    using global::Avalonia.Media;

    public partial class InOutViewModel : ModuleViewModel
    {
        public override string Title => "In/Out";

        /// <summary>
        /// FilterSelected matches these two strings by value. AllFilter is also used to drop a
        /// model filter with the same name, so "All" is not listed twice.
        /// </summary>
        private const string AllFilter = "All";
        private const string NotInFilter = "Absent";

        [ObservableProperty]
        private AvaloniaDataGridColumns _columns;

        [ObservableProperty]
        private IEnumerable _itemsSource;

        [ObservableProperty]
        private ObservableCollection<object> _filterButtons;
        
        [ObservableProperty]
        private DateTime _lastUpdated;
        
        public InOutViewModel()
        {
            ProgressVisible = true;

            // Every column sends its taps to CallEmployee, so tapping anywhere on a row offers the
            // call dialog.
            Columns = new AvaloniaDataGridColumns().BeginUpdate();
            Columns.Add(new AvaloniaDataGridTextColumn<InOutShell>()
            {
                Column = x => x.Name,
                Alignment = TextAlignment.Start,
                Tapped = CallEmployee,
                Width = GridLength.Star
            });
            // Start and Finish time columns are added only for users granted
            // CanViewMobileInOutBoardDetails. Other users get three columns: name, status and the
            // call image.
            if(Security.IsAllowed<CanViewMobileInOutBoardDetails>())
            {
                Columns.Add(new AvaloniaDataGridTimeColumn<InOutShell>()
                {
                    Column = x => x.Start,
                    Alignment = TextAlignment.Start,
                    Width = new GridLength(40),
                    Tapped = CallEmployee,
                    HeaderMargin = new Thickness(5)
                });
                Columns.Add(new AvaloniaDataGridTimeColumn<InOutShell>()
                {
                    Column = x => x.Finish,
                    Alignment = TextAlignment.Start,
                    Width = new GridLength(40),
                    Tapped = CallEmployee,
                    HeaderMargin = new Thickness(5)
                });
            }
            Columns.Add(new AvaloniaDataGridTextColumn<InOutShell>()
            {
                Column = x => x.Status,
                Alignment = TextAlignment.Start,
                Tapped = CallEmployee,
                Width = GridLength.Star
            });
            Columns.Add(new AvaloniaDataGridImageColumn<InOutShell>()
            {
                Column = x => x.Call,
                Width = new GridLength(30),
                Tapped = CallEmployee,
                Margin = 6,
                Header = Images.phone
            });
            Columns.EndUpdate();

            Model = new InOutModel(DataAccess, () =>
            {
                // Joins the lookup's default employee filter with "not me and shown on board". If
                // Combine yields null, every employee is loaded instead.
                return new Filters<Employee>()
                        .Add(LookupFactory.DefineFilter<Employee>())
                        .Add(Filter<Employee>.Where(x => x.ID).IsNotEqualTo(Repositories.Me.ID)
                            .And(x => x.ShowOnInOutBoard).IsEqualTo(true))
                    .Combine() ?? new Filter<Employee>().All();
            }, null);

        }

        protected override async Task<TimeSpan> OnRefresh()
        {
            await Refresh();
            var buttons =
                new ObservableCollection<object>
                {
                    AllFilter,
                    NotInFilter
                };
            // For example, if the model offers filters named "All" and "Office", the buttons
            // become All, Absent and Office.
            foreach (var filter in Model.AvailableFilters.Where(x => (x.Name != AllFilter)))
            {
                buttons.Add(filter);
            }

            FilterButtons = buttons;
            
            return TimeSpan.Zero;
        }

        private async void CallEmployee(IAvaloniaDataGridColumn column, object shell)
        {
            // The dialog appears only for rows with a non-blank mobile number. Other rows, and
            // taps on anything that is not an InOutShell, do nothing.
            if (shell is InOutShell inout)
            {
                if (!string.IsNullOrWhiteSpace(inout.Mobile))
                {
                    var result = await
                        MessageDialogBuilder.Display(MessageDialogViewModel.New()
                            .Message($"Name:\n{inout.Name}\nContact Details:\n{inout.Mobile}")
                            .AddYesButton("Call").AddCancelButton("Cancel"));
                    if (result == MessageDialogResult.Yes)
                    {
                        await App.TopLevel?.Launcher.LaunchUriAsync(new Uri($"tel:{inout.Mobile}"));
                    }
                }
            }
        }
        
        [ObservableProperty] private InOutModel _model;
        [RelayCommand] async Task Refresh()
        {
            await Model.RefreshAsync(true);
            ItemsSource = Model.Items;
            LastUpdated = Model.LastUpdated;
            // Hides the progress indicator that the constructor switched on, once the first load
            // has finished.
            ProgressVisible = false;
        }
        [RelayCommand] void LoadRow(DataGridRow row)
        {
            // Each row is painted with its shell's Colour. Rows bound to anything else keep their
            // current background.
            if (row.DataContext is InOutShell inout)
            {
                row.Background = new SolidColorBrush(inout.Colour);
            }
        }
        [RelayCommand]
        async Task FilterSelected(object filter)
        {
            if (filter is string stringFilter)
            {
                // Any named model filter is cleared and the data reloaded first, so All and Absent
                // search the full employee set.
                if (Model.SelectedFilterName != null)
                {
                    Model.SelectFilter(null);
                    await Model.RefreshAsync(true);
                }

                if (stringFilter == AllFilter)
                {
                    Model.Search(null);
                    ItemsSource = Model.Items;
                }
                else if (stringFilter == NotInFilter)
                {
                    // Absent keeps only employees who are not clocked on.
                    Model.Search(x => !x.IsClockedOn);
                    ItemsSource = Model.Items;
                }
            }
            else if (filter is CoreRepositoryFilter coreFilter)
            {
                Model.SelectFilter(coreFilter.Name);
                // Clearing the predicate stops an earlier Absent search from narrowing the newly
                // filtered results.
                Model.SearchPredicate = null;

                await Model.RefreshAsync(true);

                ItemsSource = Model.Items;
            }
        }
    }
}
