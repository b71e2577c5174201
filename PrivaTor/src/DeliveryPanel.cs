/*
 * Runs a WPF delivery panel. A grid of deliveries (Deliveries) drives detail grids (Items, Racks,
 * Requis, Equipment), a notes box and a bookings calendar. Selecting a delivery makes it the
 * Master of every detail grid and refreshes them, while edits in Requis, Racks or Equipment
 * refresh the delivery grid and Items. Setup loads the split-panel layout from user configuration,
 * and SplitPanel_OnChanged saves it back; Setup must run first because it creates the settings
 * object. Security-gated toolbar actions mark the first selected delivery as delivered and later
 * archive it, each saving a partial Delivery record through a Client.
 */
using Selnoto.Classes;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using ObmeLor.WPF;
using Syncfusion.UI.Xaml.Scheduler;
using Syncfusion.XlsIO;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using ObmeLor.Clients;
using Syncfusion.XlsIO.Implementation;
using ContextMenu = System.Windows.Controls.ContextMenu;
using MenuItem = System.Windows.Controls.MenuItem;
using UserControl = System.Windows.Controls.UserControl;

namespace PrivaTor
{
    /// <summary>
    /// Interaction logic for DeliveryPanel.xaml
    /// </summary>
    public partial class DeliveryPanel : UserControl, IPanel<Delivery>, IMasterDetailControl<Job>
    {
        /// <summary>
        /// Stays null until Setup loads it; SplitPanel_OnChanged then changes this same instance
        /// and saves it.
        /// </summary>
        private DeliveryScreenSettings settings;
        public DeliveryPanel()
        {
            InitializeComponent();
            Deliveries.OnSelectItem += Deliveries_OnSelectItem;
            Requis.OnChanged += OnChanged;
            Racks.OnChanged += OnChanged;
            Equipment.OnChanged += OnChanged;
            
            // Calendar settings are read and written under the "Deliveries" key, so they are kept
            // apart from the screen settings stored under the empty key.
            Bookings.LoadSettings  += (_) => new UserConfiguration<CalendarSettings>("Deliveries").Load(true);
            Bookings.SaveSettings += (_, vProperties) =>
            {
                new UserConfiguration<CalendarSettings>("Deliveries").Save(vProperties);
            };
            
            Bookings.HeaderVisibility = Visibility.Visible;
        }

        /// <summary>
        /// The job master is passed straight through to the delivery grid, so the panel has no job
        /// state of its own.
        /// </summary>
        public Job? Master
        {
            get => Deliveries.Master;
            set => Deliveries.Master = value;
        }

        /// <summary>
        /// Holds the selected delivery, or a blank Delivery when nothing is selected, so the detail
        /// grids always get a non-null master.
        /// </summary>
        private Delivery _delivery = new Delivery();
        
        public bool IsReady { get; set; }
        public void Setup()
        {
            settings = new UserConfiguration<DeliveryScreenSettings>("").Load(true);
            // Register shows only the master grid, Details only the detail side, and any other
            // value the combined view; SplitPanel_OnChanged applies the reverse mapping.
            SplitPanel.View = settings.ViewType == ScreenViewType.Register
                ? DynamicSplitPanelView.Master
                : settings.ViewType == ScreenViewType.Details
                    ? DynamicSplitPanelView.Detail
                    : DynamicSplitPanelView.Combined;
            SplitPanel.AnchorWidth = settings.AnchorWidth;
            
            Bookings.Setup();
            Bookings.SettingsVisible = CalendarSettingsVisibility.Hidden;
            Bookings.HeaderVisibility = Visibility.Visible;
            
            // The tag is the view name ("Register") in register view and empty otherwise;
            // SplitPanel_OnChanged builds it the same way, so the two stay comparable.
            Deliveries.ColumnsTag = settings.ViewType == ScreenViewType.Register ? settings.ViewType.ToString() : "";
            
            Deliveries.Refresh(true, false);
            Items.Refresh(true, false);
            Racks.Refresh(true, false);
            Requis.Refresh(true, false);
            Equipment.Refresh(true, false);
        }

        public void Shutdown(CancelEventArgs cancel)
        {
        }

        private CalendarSettings Bookings_OnLoadSettings(object sender)
        {
            return new UserConfiguration<CalendarSettings>("Deliveries").Load(true);
        }

        private void Bookings_OnSaveSettings(object sender, CalendarSettings properties)
        {
            new UserConfiguration<CalendarSettings>("Deliveries").Save(properties);
        }

        public void CreateToolbarButtons(IPanelHost host)
        {
            // Users who can view delivery types get a setup action that opens a modal master list
            // for editing them.
            if (Security.CanView<DeliveryType>())
                host.CreateSetupAction(new PanelAction()
                {
                    Caption = "Delivery Types",
                    ImageSource = PRS.Shared.Lucide.truck,
                    OnExecute = (action) =>
                    {
                        MasterList list = new MasterList(typeof(DeliveryType));
                        list.ShowDialog();
                    },
                });

            if (Security.IsAllowed<CanCompleteDeliveries>())
                host.CreatePanelAction(new PanelAction()
                {
                    Caption  = "Mark As Delivered",
                    ImageSource = PRS.Shared.Lucide.barcode,
                    OnExecute = MarkAsDelivered
                });

            if (Security.IsAllowed<CanArchiveDeliveries>())
            {
                host.CreatePanelAction(new PanelAction()
                {
                    Caption  = "Archive Delivery",
                    ImageSource = PRS.Shared.Lucide.archive,
                    OnExecute = ArchiveDelivery
                });
            }
        }

        public string SectionName => "Deliveries";
        
        #region DataModel
        public event DataModelUpdateEvent? OnUpdateDataModel;

        public DataModel DataModel(Selection selection)
        {
            // Reads the ID column of the chosen rows and builds a data model filtered to exactly
            // those delivery IDs.
            var selected = Deliveries.ExtractValues(x => x.ID, selection).ToArray();
            return new DeliveryDataModel(Filter<Delivery>.Where(x => x.ID).InList(selected));
        }
        #endregion

        public void Refresh() => Deliveries.Refresh(false, true);

        private void OnChanged(object? sender, EventArgs args)
        {
            // A change in a linked detail grid can affect delivery and item figures, so both grids
            // reload; the other detail grids are left as they are.
            Deliveries.Refresh(false, false);
            Items.Refresh(false, true);
        }

        public Dictionary<string, object[]> Selected()
        {
            var result = new Dictionary<string, object[]>();
            // Keyed by the Delivery entity name and holding the raw selected rows, not converted
            // Delivery objects.
            result[CoreUtils.EntityName(typeof(Delivery))] = Deliveries.SelectedRows;
            return result;
        }

        public void Heartbeat(TimeSpan time)
        {
        }

        /// <summary>
        /// Acts only on the first selected row, even when several are selected. The checks run in
        /// order: a selection must exist, the delivery must not be completed and it must already be
        /// delivered. After the user confirms, a notification is saved and then the delivery is
        /// stamped as completed.
        /// </summary>
        private void ArchiveDelivery(PanelAction obj)
        {
            if (!Deliveries.SelectedRows.Any())
            {
                MessageBox.Show("Please select a Delivery first!");
                return;
            }

            if (!Deliveries.SelectedRows.First().Get((Delivery delivery) => delivery.Completed).IsEmpty())
            {
                MessageBox.Show("Delivery has already been completed!");
                return;
            }

            // Archiving needs a Delivered date, so a delivery must go through MarkAsDelivered
            // before it can be archived.
            if (Deliveries.SelectedRows.First().Get((Delivery delivery) => delivery.Delivered).IsEmpty())
            {
                MessageBox.Show("This Delivery must be marked as delivered before it can be Archived.");
                return;
            }

            // Only an explicit No cancels; closing the dialog another way returns neither Yes nor
            // No and the archive goes ahead.
            if (MessageBox.Show("This will archive this delivery, and remove it from the active deliveries list.\n\nDo you wish to continue?",
                    "Confirmation", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
            {
                return;
            }

            Progress.Show("Archiving Delivery");
            try
            {
                // The notification carries only the delivery ID and is saved before the delivery
                // itself is updated.
                var notification = new DeliveryNotification()
                {
                    Delivery =
                    {
                        ID = Deliveries.SelectedRows.First().Get((Delivery delivery) => delivery.ID)
                    }
                };

                new Client<DeliveryNotification>().Save(notification, "Manual Delivery Notification");
                
                // Builds a partial record holding just Number, Completed and the ID, so the save
                // updates that existing delivery rather than creating a new one.
                var delivery = new Delivery
                {
                    Number = Deliveries.SelectedRows.First()
                        .Get((Delivery delivery) => delivery.Number),
                    Completed = DateTime.Now
                }.SetID(Deliveries.SelectedRows.First().Get((Delivery delivery) => delivery.ID));

                new Client<Delivery>().Save(delivery, "Marked as Completed");
            }
            finally
            {
                // The progress window closes even if a save throws, but then the success message
                // and refresh are skipped because the exception propagates.
                Progress.Close();
            }

            MessageBox.Show("Delivery Archived");
            Deliveries.Refresh(false, true);
        }

        /// <summary>
        /// Also works on only the first selected row. It refuses completed deliveries, and it
        /// refuses deliveries with no documents unless the user holds CanSkipDeliveryPhotos.
        /// </summary>
        private void MarkAsDelivered(PanelAction obj)
        {
            if (!Deliveries.SelectedRows.Any())
            {
                MessageBox.Show("Please select a Delivery first!");
                return;
            }

            if (!Deliveries.SelectedRows.First().Get((Delivery delivery) => delivery.Completed).IsEmpty())
            {
                MessageBox.Show("Delivery has already been completed!");
                return;
            }

            if (Deliveries.SelectedRows.First().Get((Delivery delivery) => delivery.Documents) == 0 && !Security.IsAllowed<CanSkipDeliveryPhotos>())
            {
                MessageBox.Show("Please photograph these items before completing this delivery");
                return;
            }
            
            // Any answer other than Yes cancels the action.
            if (MessageBox.Show("Are you sure you wish to mark this Delivery as delivered?", "Confirmation",
                    MessageBoxButton.YesNo) != MessageBoxResult.Yes)
            {
                return;
            }

            Progress.Show("Completing Delivery");
            try
            {

                var delivery = new Delivery
                {
                    Number = Deliveries.SelectedRows.First()
                        .Get((Delivery delivery) => delivery.Number),
                    Delivered = DateTime.Now
                }.SetID(Deliveries.SelectedRows.First().Get((Delivery delivery) => delivery.ID));
                // The job link is copied into the partial record so it travels with the saved
                // Delivered stamp.
                delivery.Job.ID = Deliveries.SelectedRows.First()
                    .Get((Delivery delivery) => delivery.Job.ID);

                new Client<Delivery>().Save(delivery, "Marked as Delivered");
            }
            finally
            {
                Progress.Close();
            }

            MessageBox.Show("Delivery Completed");
            Deliveries.Refresh(false, true);
        }

        private void Deliveries_OnSelectItem(object sender, DynamicGridSelectionEventArgs e)
        {
            // A null or empty row set falls back to a blank Delivery, which clears all the detail
            // grids.
            _delivery = e.Rows?.FirstOrDefault()?.ToObject<Delivery>() ?? new Delivery();
            Notes.Text = _delivery.Notes;

            Items.Master = _delivery;
            Items.Refresh(false, true);

            Racks.Master = _delivery;
            Racks.Refresh(false, true);

            Requis.Master = _delivery;
            Requis.Refresh(false, true);

            Equipment.Master = _delivery;
            Equipment.Refresh(false, true);

            // The calendar is refreshed last, after every detail grid has its new master.
            Bookings.Refresh();
        }

        private void Deliveries_DeliveryChanged(object sender)
        {
            Bookings.Refresh();
        }

        private void SplitPanel_OnChanged(object sender, DynamicSplitPanelSettings e)
        {
            // Converts the split view back to a ScreenViewType: Master becomes Register, Detail
            // becomes Details, and anything else becomes Combined.
            settings.ViewType = SplitPanel.View == DynamicSplitPanelView.Master
                ? ScreenViewType.Register
                : SplitPanel.View == DynamicSplitPanelView.Detail ? ScreenViewType.Details : ScreenViewType.Combined;
            settings.AnchorWidth  = SplitPanel.AnchorWidth;
            
            var newTag = settings.ViewType == ScreenViewType.Register ? settings.ViewType.ToString() : "";
            // The delivery grid reloads only when the column tag actually changes, so changing the
            // anchor width alone does not reload it.
            if (Deliveries.ColumnsTag != newTag)
            {
                Deliveries.ColumnsTag = newTag;
                Deliveries.Refresh(true, true);
            }
            
            // Saved on every split-panel change, including width-only changes.
            new UserConfiguration<DeliveryScreenSettings>("").Save(settings);
        }

        private void Bookings_OnCustomiseContextMenu(object sender, CalendarDataMenuEventArgs args)
        {
            // Add Onto the ContextMenu for `CalendarCellContextMenu`
            // so we can prompt for adding a Delivery record to the calendar
            if (sender is ContextMenu menu)
            {
                var item = args.Item;
                switch (item)
                {
                    // Only time-slot cells get the booking submenu; right-clicks on any other
                    // calendar item leave the menu unchanged.
                    case CalendarTimeSlot slot:

                        menu.Items.Insert(0, new Separator());

                        var submenu = new MenuItem()
                        {
                            Header = "Book Delivery"
                        };
                        
                        foreach (var row in Deliveries.Data.Rows)
                        {
                            // Only deliveries with no assignment date are offered, so deliveries
                            // that are already booked never appear in the list.
                            if (row.Get((Delivery d) => d.Assignment.Date).IsEmpty())
                            {
                                var item_option = new MenuItem();
                                var header = string.Format("{0}: ", row.Get((Delivery d) => d.Number));
                                
                                if ( row.IsEntityLinkValid((Delivery d) => d.Job) )
                                {
                                    // The header shows the job name and job number when a job is
                                    // linked, for example delivery 42 on job "Warehouse" numbered
                                    // J1 becomes "42:  Warehouse (J1)", with two spaces from the
                                    // earlier format; otherwise it shows the contact name.
                                    header = string.Format("{0} {1} ({2})", header, row.Get((Delivery d) => d.Job.Name), row.Get((Delivery d) => d.Job.JobNumber));
                                }
                                else if ( row.IsEntityLinkValid((Delivery d) => d.Contact) )
                                {
                                    header = string.Format("{0} {1}", header, row.Get((Delivery d) => d.Contact.Name));
                                }

                                item_option.Header = header;

                                item_option.Click += (o, e) =>
                                {
                                    // Date plus the slot's Start time gives the booking start,
                                    // e.g. a slot on a given day with Start 09:30 books 09:30 that
                                    // day; the panel refreshes only when CreateBooking reports
                                    // success.
                                    if (Deliveries.CreateBooking(row, slot.EmployeeID, slot.Date + slot.Start))
                                        Refresh();
                                };
                                submenu.Items.Add(item_option);
                            }
                        }
                        
                        // Inserted at index 0 after the separator, so the submenu sits above the
                        // separator at the top of the menu; it is added even when no deliveries
                        // are left unbooked.
                        menu.Items.Insert(0, submenu);
                        break;
                }
            }
        }
    }
}
