/*
 * Edits a dashboard: its data component, meaning the queries and additional scripted tables, and
 * its presenter type with that presenter's properties, alongside a live preview. Choosing a
 * presenter type creates a fresh properties object of the type argument of its
 * IDynamicDashboardDataPresenter<T> interface. SetProperties then builds a preview presenter over
 * those properties and the shared DataComponent, and reloads data. Data edits go through their own
 * dialogs, and each save calls RefreshData, which runs the query and hands the result to the
 * preview. GetDashboard packages the component, a new presenter of the selected type and the
 * current properties.
 */
using System;
using System.Linq;
using ObmeLor.Core;
using ObmeLor.Wpf;
using ObmeLor.DynamicGrid;
using System.Threading.Tasks;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;

namespace ObmeLor.Wpf.Dashboard.Editor
{
    public partial class DynamicDashboardEditor : UserControl, INotifyPropertyChanged
    {
        private string _dashboardName = "";
        private string _dashboardGroup = "";
        private Tuple<string, Type>[] _presentationTypes;
        private Type? _selectedPresentationType;
        public string DashboardName { get => _dashboardName; set { _dashboardName = value; OnPropertyChanged(); } }
        public string DashboardGroup { get => _dashboardGroup; set { _dashboardGroup = value; OnPropertyChanged(); } }
        /// <summary>
        /// MemberNotNull tells the compiler that assigning through this setter in the constructor
        /// initialises the field.
        /// </summary>
        public Tuple<string, Type>[] PresentationTypes { get => _presentationTypes; [MemberNotNull(nameof(_presentationTypes))] set { _presentationTypes = value; OnPropertyChanged(); } }
        public Type? SelectedPresentationType
        {
            get => _selectedPresentationType;
            set
            {
                _selectedPresentationType = value;
                OnPropertyChanged();
                // A null type clears the selection but keeps the previous preview and properties;
                // GetDashboard then returns no presenter.
                if (value != null)
                {
                    // A presenter type implementing IDynamicDashboardDataPresenter<P> gets a new P
                    // as its properties. A type without that interface is stored as selected but
                    // builds no preview.
                    var iface = value.GetInterfaceDefinition(typeof(IDynamicDashboardDataPresenter<>));
                    if (iface != null)
                    {
                        var val = iface.GenericTypeArguments[0];
                        SetProperties(Activator.CreateInstance(val)!, value);
                    }
                }
            }
        }

        private DynamicDashboardDataComponent DataComponent;

        private object? _presenterProperties = null;
        private IDynamicDashboardDataPresenter? _presenter = null;
        public DynamicDashboardEditor(DynamicDashboard dashboard)
        {
            // The field is set directly rather than through SelectedPresentationType. This keeps
            // the setter from replacing the dashboard's existing properties with a fresh default
            // object.
            DataComponent = dashboard.DataComponent;
            if (dashboard.DataPresenter != null)
            {
                _selectedPresentationType = dashboard.DataPresenter.GetType();
            }
            InitializeComponent();
            if (dashboard.DataPresenter != null)
            {
                // Must run after InitializeComponent, because SetProperties fills
                // PresentationEditorControl.
                SetProperties(dashboard.DataPresenter.Properties, _selectedPresentationType);
            }

            PresentationTypes = DynamicDashboardUtils.GetPresenterTypes().Select(x => new Tuple<string, Type>(x.GetCaption(true), x)).ToArray();

        }

        /// <summary>
        /// Builds a new preview presenter on each call. The same properties object is kept in
        /// _presenterProperties and later handed to the presenter built by GetDashboard.
        /// </summary>
        private void SetProperties(object properties, Type presentationType)
        {
            _presenterProperties = properties;

            _presenter = Activator.CreateInstance(presentationType) as IDynamicDashboardDataPresenter;
            _presenter!.Properties = _presenterProperties;
            _presenter.IsPreview = true;
            _presenter.DataComponent = DataComponent;

            PresentationEditorControl.Content = _presenter.Setup();
            PresentationEditorControl.Height = _presenter.PreviewHeight;
            RefreshData();
        }

        /// <summary>
        /// Execute replaces DataComponent.Queries in place, so only a data refresh is needed
        /// afterwards.
        /// </summary>
        private void SelectData_Click(object sender, RoutedEventArgs e)
        {
            if (DynamicDashboardDataEditor.Execute(DataComponent))
            {
                RefreshData();
            }
        }

        private void SelectScripts_Click(object sender, RoutedEventArgs e)
        {
            var content = new DynamicDashboardAdditionalTableGrid();
            // The dialog edits wrapper items. On save they are converted back with ToTable and
            // replace the component's list; on cancel nothing changes.
            content.Items = DataComponent.AdditionalTables.ToList(x => new DynamicDashboardAdditionalTableEditItem(x));
            content.Refresh(true, true);
            var dialog = new DynamicContentDialog(content, true)
            {
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Title = "Edit Additional Scripted Tables",
                CanSave = true,
            };
            if (dialog.ShowDialog() ?? false)
            {
                DataComponent.AdditionalTables = content.Items.Select(x => x.ToTable()).ToList();
                RefreshData();
            }
        }

        /// <summary>
        /// Does nothing until a preview presenter exists. The continuation is scheduled on the
        /// current synchronization context, so it runs on the UI thread. A faulted task shows an
        /// error instead of reading Result.
        /// </summary>
        private void RefreshData()
        {
            if (_presenter != null)
            {
                _presenter.DataComponent = DataComponent;
                DataComponent
                    .RunQueryAsync(100)
                    .ContinueWith(data =>
                    {
                        if (data.Exception != null)
                        {
                            MessageWindow.ShowError("Error loading data.", data.Exception!, "Error");
                            return;
                        }

                        _presenter.Refresh(data.Result);
                    },
                    System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext()
                );
            }
        }
        /// <summary>
        /// Builds a new dashboard on each call. Its presenter is a fresh instance, separate from
        /// the preview, that carries the current properties object.
        /// </summary>
        public DynamicDashboard GetDashboard()
        {
            var result = new DynamicDashboard();
            result.DataComponent = DataComponent;
            if (SelectedPresentationType != null)
            {
                result.DataPresenter = Activator.CreateInstance(SelectedPresentationType) as IDynamicDashboardDataPresenter;
                result.DataPresenter!.Properties = _presenterProperties;
            }
            else
            {
                result.DataPresenter = null;
            }
            return result;
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            OnPropertyChanged(new PropertyChangedEventArgs(propertyName));
        }

        protected virtual void OnPropertyChanged(PropertyChangedEventArgs eventArgs)
        {
            PropertyChanged?.Invoke(this, eventArgs);
        }
    }
}
