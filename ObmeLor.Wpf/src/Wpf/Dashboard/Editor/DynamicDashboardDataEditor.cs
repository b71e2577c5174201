/*
 * Lets the user edit a dashboard data component's list of queries in a modal dialog. Execute wraps
 * each stored query in an edit item, shows the items in QueryGrid, and on save converts them back
 * into queries. While there is at most one query, the grid's first item is also bound to the
 * inline QueryEditor form. HasMultipleQueries is raised through PropertyChanged and tracks which
 * of these two modes applies; the constructor and QueryGrid_OnChanged both recompute it.
 */
using ObmeLor.Core;
using ObmeLor.Wpf;
using ObmeLor.DynamicGrid;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System;

namespace ObmeLor.Wpf.Dashboard.Editor
{
    public partial class DynamicDashboardDataEditor : UserControl, INotifyPropertyChanged
    {
        private bool _hasMultipleQueries = false;
        /// <summary>
        /// Raised through PropertyChanged on every set, so bindings see each recomputation.
        /// </summary>
        public bool HasMultipleQueries { get => _hasMultipleQueries; set { _hasMultipleQueries = value; OnPropertyChanged(); } }
        
        public DynamicDashboardDataEditor(DynamicDashboardDataComponent data)
        {
            InitializeComponent();

            QueryGrid.Items = data.Queries
                .Select(x => new DynamicDashboardDataQueryEditItem(x))
                .ToList();
            HasMultipleQueries = QueryGrid.Items.Count > 1;

            QueryGrid.Refresh(true, true);

            // With zero or one query, a blank item is supplied if the grid is empty, so the inline
            // form always has an item to edit; InitialiseEditorForm then binds the form to that
            // first item.
            if (!HasMultipleQueries)
            {
                if (QueryGrid.Items.Count == 0)
                    QueryGrid.Items = new List<DynamicDashboardDataQueryEditItem> { new DynamicDashboardDataQueryEditItem() };
                QueryGrid.InitialiseEditorForm(QueryEditor, new[] { QueryGrid.Items[0] }, null, false);
            }
        }

        /// <summary>
        /// Repeats the constructor's mode check after grid changes. Adding a second row or deleting
        /// back down to one row therefore keeps the inline form bound to Items[0].
        /// </summary>
        private void QueryGrid_OnChanged(object sender, EventArgs e)
        {
            HasMultipleQueries = QueryGrid.Items.Count > 1;
            if (!HasMultipleQueries)
            {
                if (QueryGrid.Items.Count == 0)
                    QueryGrid.Items = new List<DynamicDashboardDataQueryEditItem> { new DynamicDashboardDataQueryEditItem() };
                QueryGrid.InitialiseEditorForm(QueryEditor, new[] { QueryGrid.Items[0] }, null, false);
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // The inline form must pass validation before another query is added, because its
            // pending values are saved into the existing item below.
            if (!QueryEditor.Validate())
                return;
            var newItem = QueryGrid.CreateItem();
            // Only when the user confirms the new item are the inline form's values saved, the
            // change raised and the grid redrawn.
            if (QueryGrid.EditItems(new[] { newItem }))
            {
                QueryEditor.SaveItem(new CancelEventArgs());
                QueryGrid.DoChanged();
                QueryGrid.Refresh(false, true);
            }
        }
        /// <summary>
        /// Returns true and overwrites data.Queries only when the dialog is accepted. Items without
        /// a Type convert to null before NotNull is applied to the list.
        /// </summary>
        public static bool Execute(DynamicDashboardDataComponent data)
        {
            var content = new DynamicDashboardDataEditor(data);
            var dialog = new DynamicContentDialog(content, true)
            {
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Title = "Select Dashboard Data",
                CanSave = true,
            };
            if (dialog.ShowDialog() ?? false)
            {
                data.Queries =  content.QueryGrid.Items
                    .Select(x => x.ToQuery())
                    .NotNull()
                    .ToList();
                return true;
            }
            return false;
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
