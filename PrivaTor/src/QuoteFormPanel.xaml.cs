/*
 * Shows the digital forms filled in for one quote, letting the user pick a form from a list and
 * see its records in a grid. Setup loads every active form that applies to quotes. Refresh works
 * out which of those forms have records for the current Master quote, and the list shows only
 * forms in both sets. Changes in the grid requery that set. The selected form decides the grid's
 * form, the panel's section name and its data model.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Controls;
using ObmeLor.Clients;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;

using Selnoto.Classes;
using System.Runtime.CompilerServices;
using System.Windows;

namespace PrivaTor
{
    public partial class QuoteFormPanel : UserControl, IMasterDetailControl<Quote>, IPanel<Quote>, INotifyPropertyChanged
    {
        /// <summary>
        /// All active quote forms, loaded in Setup and sorted by code.
        /// </summary>
        private DigitalForm[] _forms = [ ];

        /// <summary>
        /// IDs of forms with at least one record for the current quote. These are intersected with
        /// Forms to give VisibleForms.
        /// </summary>
        private HashSet<Guid> _formIDs = [ ];
        
        public DigitalForm[] Forms
        {
            get => _forms;
            // Both setters raise change events for VisibleForms and HasForms, because those are
            // computed and have no setter of their own to notify.
            set
            {
                _forms = value;
                OnPropertyChanged("VisibleForms");
                OnPropertyChanged("HasForms");
            }
        }

        private HashSet<Guid> FormIDs
        {
            get => _formIDs;
            set
            {
                _formIDs = value;
                OnPropertyChanged("VisibleForms");
                OnPropertyChanged("HasForms");
            }
        }

        public bool HasForms => VisibleForms.Any();

        /// <summary>
        /// For example, Forms A, B and C with FormIDs holding only B yields just B, and HasForms is
        /// then true.
        /// </summary>
        public IEnumerable<DigitalForm> VisibleForms => Forms.Where(x => FormIDs.Contains(x.ID));

        private Quote? _master;

        public Quote? Master
        {
            get => _master;
            set
            {
                _master = value;
                // The grid receives the same quote, so its rows follow the panel's master.
                FormGrid.Master = value;
            }
        }

        public QuoteFormPanel()
        {
            InitializeComponent();
        }
        
        private void Groups_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // During Refresh the code sets the list selection itself and refreshes the grid
            // afterwards, so this handler leaves the grid's form alone then. The data model update
            // is still raised every time.
            if (!bRefreshing)
            {
                FormGrid.Form = Groups.SelectedItem as DigitalForm;
                if (FormGrid.IsReady)
                    FormGrid.Refresh();
            }
            
            OnUpdateDataModel?.Invoke(SectionName, DataModel(Selection.Selected));
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        
        protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        
        
        #region IPanel Interface
        public event DataModelUpdateEvent? OnUpdateDataModel;
        public bool IsReady { get; set; }
        /// <summary>
        /// The section name switches to the chosen form's ID, so each form is reported as its own
        /// section.
        /// </summary>
        public string SectionName => (FormGrid.Form is null) ? "Quote Forms" : FormGrid.Form.ID.ToString();
        
        public void CreateToolbarButtons(IPanelHost host)
        {
            
        }

        public DataModel DataModel(Selection selection)
        {
            var ids = FormGrid.ExtractValues(x => x.ID, selection).ToArray();
            return new DigitalFormReportDataModel<QuoteForm>(
                Filter<QuoteForm>.Where(x => x.ID).InList(ids),
                FormGrid.Form?.ID);
        }
        
        public Dictionary<string, object[]> Selected()
        {
            return new ();
        }

        public void Heartbeat(TimeSpan time)
        {
        }

        public void Setup()
        {
            Forms = Client.Query(
                    Filter<DigitalForm>.Where(x => x.AppliesTo).IsEqualTo("Quote")
                        .And(x => x.Active).IsEqualTo(true),
                    LookupFactory.DefineLookupColumns<QuoteForm, DigitalForm, DigitalFormLink>(x => x.Form)
                        .Add(x => x.ID)
                        .Add(x => x.Code)
                        .Add(x => x.Description),
                    new SortOrder<DigitalForm>(x => x.Code, SortDirection.Ascending))
                .ToArray<DigitalForm>();

            // Clearing the selection lets the next Refresh pick the first visible form.
            Groups.SelectedItem = null;
            
            FormGrid.Refresh(true, false);
        }

        public void Refresh()
        {
            // Stops Groups_SelectionChanged from reacting while this method sets the list
            // selection itself.
            bRefreshing = true;
            if (Master is null)
            {
                // With no quote, nothing is visible, so the list empties and HasForms turns false.
                FormIDs = [ ];
                FormGrid.Refresh();                
            }
            else
            {
                // Collects the IDs of forms referenced by Form.ID from QuoteForm rows whose parent
                // is this quote, reading only the ID column.
                FormIDs = Client.Query(
                    Filter<DigitalForm>.Where(x => x.ID)
                        .InQuery(
                            Filter<QuoteForm>.Where(x => x.Parent.ID).IsEqualTo(Master.ID),
                            x => x.Form.ID),
                        Columns.None<DigitalForm>().Add(x => x.ID))
                    .Rows
                    .Select(x => x.Get<DigitalForm, Guid>(x => x.ID, true))
                    .ToHashSet();

                // A selection is made only when none exists, picking the first visible form, or
                // null if the quote has none. An existing choice is kept.
                if (Groups.SelectedItem is null)
                {
                    FormGrid.Form = VisibleForms.FirstOrDefault();
                    Groups.SelectedItem = FormGrid.Form;
                }
                
                FormGrid.Refresh();
            }

            bRefreshing = false;
        }

        private bool bRefreshing = false;
        
        public void Shutdown(CancelEventArgs cancel)
        {
        }
        #endregion

        private void FormGrid_OnChanged(object sender, EventArgs e)
        {
            if (Master is not null)
            {
                var formIDs = Client.Query(
                        Filter<DigitalForm>.Where(x => x.ID)
                            .InQuery(
                                Filter<QuoteForm>.Where(x => x.Parent.ID).IsEqualTo(Master.ID),
                                x => x.Form.ID),
                        Columns.None<DigitalForm>().Add(x => x.ID))
                    .Rows
                    .Select(x => x.Get<DigitalForm, Guid>(x => x.ID, true))
                    .ToHashSet();
                // The set is replaced only when its contents differ, so a grid change that leaves
                // it unchanged raises no VisibleForms or HasForms change.
                if (!formIDs.SetEquals(FormIDs))
                {
                    FormIDs = formIDs;
                }
            }
        }
    }
}
