/*
 * Lists deliveries, optionally as the detail of a selected Job, and lets a user book a delivery
 * into a schedule slot and view its documents. MasterDetailFilter is added on every reload: no
 * master shows every delivery, an unsaved master shows none, otherwise only that job's deliveries.
 * CreateBooking builds a two-hour Assignment for an employee and time, lets the user edit it,
 * saves it, links the delivery to it and raises DeliveryChanged. BookClick and BookImage read
 * BookingSlot and EmployeeID, so those properties must be set before booking. A separate settings
 * class holds the user's selected filters, which FilterComponent_OnFilterSelected stores and saves
 * per user.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using Syncfusion.Data;
using Syncfusion.UI.Xaml.Grid;

using ObmeLor.Core;
using ObmeLor.Clients;
using ObmeLor.Wpf;
using ObmeLor.WPF;
using ObmeLor.DynamicGrid;
using ObmeLor.Configuration;

using Selnoto.Classes;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Media;
using System.Threading;
using System.Windows.Media.Media3D;
using System.ComponentModel;

namespace PrivaTor
{
    /// <summary>
    /// Per-user configuration for this grid; it only holds the filter selection.
    /// </summary>
    public class DeliveryListSettings : IUserConfigurationSettings, IConfigurationSettings
    {
        public DynamicGridSelectedFilterSettings Filters { set; get; } = new DynamicGridSelectedFilterSettings();

    }
    
    public class DeliveryList : DynamicDataGrid<Delivery>, IMasterDetailControl<Job, Delivery>
    {
        private DeliveryListSettings _settings;
        
        /// <summary>
        /// The time that BookClick books at; while it is empty, BookImage shows no book button on
        /// any row.
        /// </summary>
        public DateTime BookingSlot { get; set; }

        public Guid EmployeeID { get; set; }

        public Job Master { get; set; }

        /// <summary>
        /// Created on the first booking and reused for later ones.
        /// </summary>
        private AssignmentGrid ag = null;

        public Filter<Delivery> MasterDetailFilter
        {
            get
            {
                // No master means no job restriction, so every delivery is listed.
                if (Master == null)
                    return new Filter<Delivery>().All();
                else
                {
                    if (Master.ID == Guid.Empty) {
                        // A job that has not been saved yet cannot own deliveries, so nothing is
                        // shown.
                        return new Filter<Delivery>().None();
                    }
                    else {
                        return FilterBuilder.IsEqualTo<Delivery, Guid>(Filter<Delivery>.Where(x => x.Job.ID), Master.ID);
                    }
                }
            }
        }

        public bool AllJobs { get; }

        public event DeliveryChangedEvent DeliveryChanged;

        private readonly ImageSource docs;

        private void FilterComponent_OnFilterSelected(DynamicGridSelectedFilterSettings filters)
        {
            // The whole filter selection replaces the stored one, and SaveUser persists it for the
            // current user.
            _settings.Filters = filters;
            _settings.SaveUser();
        }

        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);
            options.RecordCount = true;
            options.AddRows = true;
            options.EditRows = true;
            options.SelectColumns = true;
            options.FilterRows = true;
            // The delete option is only enabled when security allows deleting deliveries.
            if (Security.CanDelete<Delivery>())
                options.DeleteRows = true;
        }

        private void CustomiseEditor(IDynamicEditorForm sender, Delivery[] items, DynamicGridColumn column, BaseEditor editor)
        {
            // Only the Completed column is adjusted; every other editor keeps its defaults.
            if (column.ColumnName.Equals("Completed"))
            {
                // Users without the CanSkipDeliveryPhotos permission see Completed as read-only.
                editor.Editable = Security.IsAllowed<CanSkipDeliveryPhotos>() ? Editable.ReadWrite : Editable.ReadOnly;
            }
        }

        private bool DocumentsClick(CoreRow arg)
        {
            if (arg == null)
                return false;
            DeliveryDocument[] documents;
            // Fetches documents whose Entity ID equals the row's delivery ID, loading only the
            // columns DocumentEditor needs, while a wait cursor is shown.
            using (new WaitCursor())
                documents = Client.Query(FilterBuilder.IsEqualTo<DeliveryDocument, Guid>(
                        Filter<DeliveryDocument>.Where(x => x.Entity.ID), arg.Get<Delivery, Guid>(x => x.ID, true)),
                        DocumentEditor.RequiredColumns<DeliveryDocument>())
                            .ToArray<DeliveryDocument>();
            if (documents.Length > 0)
            {
                DocumentEditor viewer = new DocumentEditor(documents);
                // Saving inside the viewer depends on a separate permission from the one for
                // viewing.
                viewer.SaveAllowed = Security.IsAllowed<CanSaveFactoryFloorDrawings>();
                viewer.ShowDialog();
            }
            else {
                MessageWindow.ShowMessage("No Documents Available!", "No Documents");
            }
            // Returns false whether or not any documents were found.
            return false;
        }

        private ImageSource DocumentsImage(CoreRow arg)
        {
            // A null row still gets the icon, while data rows get it only if their Documents count
            // is above zero.
            if (arg == null)
                return docs;
            else if (arg.Get<Delivery, int>(x => x.Documents) > 0)
                return docs;
            return null;
        }

        public override Delivery CreateItem()
        {
            var item = base.CreateItem();
            // A new delivery inherits the master job; with no master it gets an empty job ID and
            // is synchronised with a blank Job.
            item.Job.ID = (Master?.ID ?? Guid.Empty);
            item.Job.Synchronise(Master ?? new Job());
            return item;
        }
        
        public bool CreateBooking(CoreRow row, Guid employeeid, DateTime time)
        {
            // Logs the BookingSlot and EmployeeID properties, not the time and employeeid
            // arguments.
            Logger.Send(LogType.Information, ClientFactory.UserID, $"{BookingSlot:dd-MMM-yy hh-mm-ss} -> {EmployeeID}");
            
            Assignment assignment = new Assignment()
            {
                Date = time.Date,
                Description = $"Delivery #{row.Get<Delivery, int>(x => x.Number)}"
            };
            assignment.Booked.Start = time.TimeOfDay;
            // The booking is always two hours long; a 14:30 start gives a 16:30 finish.
            assignment.Booked.Finish = time.TimeOfDay.Add(new TimeSpan(2,0,0));
            assignment.Delivery.ID = row.Get<Delivery, Guid>(x => x.ID);
            assignment.Employee.ID = employeeid;
            assignment.Job.ID = row.Get<Delivery, Guid>(x => x.Job.ID);

            Logger.Send(LogType.Information, ClientFactory.UserID, $"- Creating Assignment Grid");
            if (ag == null)
                ag = new AssignmentGrid();
            
            Logger.Send(LogType.Information, ClientFactory.UserID, $"- Editing Assignment");
            // Only a confirmed edit leads to saving; a cancelled edit saves nothing and returns
            // false.
            if (ag.EditItems(new Assignment[] { assignment }))
            {
                using (new WaitCursor())
                {
                    // The assignment is saved first, and its ID is then copied onto the delivery.
                    new Client<Assignment>().Save(assignment, "Created for Delivery");
                    // The delivery is reloaded from the server by the row's ID instead of being
                    // built from the grid row.
                    var delivery =
                        new Client<Delivery>().Load(
                            FilterBuilder.IsEqualTo<Delivery, Guid>(Filter<Delivery>.Where(x => x.ID),
                                row.Get<Delivery, Guid>(x => x.ID))).FirstOrDefault();
                    delivery.Assignment.ID = assignment.ID;
                    new Client<Delivery>().Save(delivery, "Booked via Scheduler");
                }
                // Listeners hear about the change only after both saves are done.
                if (DeliveryChanged != null)
                    DeliveryChanged(this);
                return true;
            }
            else
            {
                Logger.Send(LogType.Information, ClientFactory.UserID, $"- Cancelled Edit");
                return false;
            }
        }

        private bool BookClick(CoreRow arg)
        {
            // Books with the slot and employee held in the properties, not values taken from the
            // row.
            return CreateBooking(arg, EmployeeID, BookingSlot);
        }

        private ImageSource BookImage(CoreRow? arg)
        {
            if (arg is null)
            {
                Logger.Send(LogType.Information, ClientFactory.UserID, $"BookImage: Row is null!");
                return null;
            }
            
            Logger.Send(LogType.Information, ClientFactory.UserID, $"BookImage {arg.Get<Delivery, int>(x => x.Number)} -> {BookingSlot:dd-MMM-yy hh-mm-ss}");
            // With no slot chosen there is nothing to book into, so no button is shown.
            if (CoreUtils.IsEmpty(BookingSlot)) 
            {
                Logger.Send(LogType.Information, ClientFactory.UserID, $"BookImage: BookingSlot is Empty!");
                return null;
            }
            // The chevron appears only on deliveries whose assignment has no date yet, i.e. ones
            // not yet booked.
            if (CoreUtils.IsEmpty(arg.Get<Delivery, DateTime>(x => x.Assignment.Date)))
            {
                Logger.Send(LogType.Information, ClientFactory.UserID, $"BookImage: Assignment Date is Empty!");
                return Lucide.chevron_right;   
            }
            Logger.Send(LogType.Information, ClientFactory.UserID, $"BookImage Assignment Date is {arg.Get<Delivery, DateTime>(x => x.Assignment.Date):dd-MMM-yy hh-mm-ss}");
            // Rows that already have an assignment date get no book button.
            return null;
        }

        protected override void Reload(Filters<Delivery> criteria, Columns<Delivery> columns, ref SortOrder<Delivery> sort, CancellationToken token, Action<CoreTable, Exception> action)
        {


            // Keeps the job restriction in force on every reload, alongside the user's own
            // filters.
            criteria.Add(MasterDetailFilter);


            base.Reload(criteria, columns, ref sort, token, action);
        }
    }
}
