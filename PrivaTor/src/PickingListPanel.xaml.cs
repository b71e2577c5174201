/*
 * Shows a master-detail screen of picking lists, which the UI calls requisitions, with their
 * items, and drives each list through filling, stock updating, being taken and having notes added.
 * Selecting a row in PickingLists sets _pickingList. LoadRequisition mirrors that list into the
 * labels, button states and scanner LEDs, and it also becomes the master of the Items grid.
 * Barcode scans are marshalled onto the UI thread and either raise the quantity of a matching item
 * or add a new item found by product code, then the list grid is refreshed. Setup opens the
 * scanner manager and fills Scanners, so scans are only handled after it runs; Shutdown detaches
 * and closes the manager. The split layout is loaded from per-user configuration in Setup and
 * saved again whenever the split panel reports a change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using ObmeLor.WPF;
using PRS.Shared;
using Selnoto.Classes;
using ObmeLor.Clients;
using Motorola.Snapi;
using Motorola.Snapi.Constants.Enums;
using Motorola.Snapi.EventArguments;
using System.ComponentModel;
using Motorola.Snapi.Interfaces;
using Lucide = PRS.Shared.Lucide;


namespace PrivaTor
{
    /// <summary>
    /// Interaction logic for PickingListPanel.xaml
    /// </summary>
    public partial class PickingListPanel : UserControl, IPanel<PickingList>
    {
        
        /// <summary>
        /// Instance_DataReceived uses each scan's scanner id as a position in this list, so its
        /// order must match the order GetDevices returned.
        /// </summary>
        public List<IMotorolaBarcodeScanner> Scanners = new List<IMotorolaBarcodeScanner>();

        /// <summary>
        /// The current picking list, or null when nothing is selected; set in
        /// PickingLists_OnSelectItem and read by LoadRequisition, the Items reconfigure callback
        /// and the button handlers.
        /// </summary>
        private PickingList _pickingList;
        /// <summary>
        /// Loaded by LoadSettings during Setup; SaveSettings overwrites its fields from the live
        /// panels and stores it again.
        /// </summary>
        private PickingListPanelSettings Settings;

        public PickingListPanel()
        {
            InitializeComponent();

            PickImage.Source = Lucide.check_circle;
            StockImage.Source = Lucide.forklift;
            TruckImage.Source = Lucide.truck;
        }

        public event DataModelUpdateEvent? OnUpdateDataModel;

        public bool IsReady { get; set; }

        public Dictionary<string, object[]> Selected()
        {
            return new()
            {
                {CoreUtils.EntityName(typeof(PickingList)), PickingLists.SelectedRows},
                {CoreUtils.EntityName(typeof(PickingListItem)), Items.SelectedRows}
            };
        }

        public void Setup()
        {
            // Settings are applied first so the split view and widths are in place before the
            // grids refresh below.
            LoadSettings();

            SetupScanner();

            // Adding and deleting item rows is allowed only while the current list has no Filled
            // date; when no list is selected the options are left as they are.
            Items.Reconfigure(options =>
            {
                if(_pickingList != null)
                {
                    if(CoreUtils.IsEmpty(_pickingList.Filled))
                    {
                        options.AddRows = true;
                        options.DeleteRows = true;
                    }
                    else
                    {
                        options.AddRows = false;
                        options.DeleteRows = false;
                    }
                }
            });
            
            PickingLists.Refresh(true, false);
            Items.Refresh(true, false);
            UpdateLayout();
        }

        private void LoadSettings()
        {
            Settings = new UserConfiguration<PickingListPanelSettings>().Load();

            // Register maps to the master-only view, Details to the detail-only view, and any
            // other value to the combined view; SaveSettings applies the reverse mapping.
            MainPanel.View = Settings.ViewType == ScreenViewType.Register ? DynamicSplitPanelView.Master :
                Settings.ViewType == ScreenViewType.Details ? DynamicSplitPanelView.Detail : DynamicSplitPanelView.Combined;

            MainPanel.AnchorWidth = Settings.PickingListsWidth;

            DetailsPanel.AnchorWidth = Settings.DetailsWidth;
        }

        private void SaveSettings()
        {
            Settings.ViewType = MainPanel.View switch
            {
                DynamicSplitPanelView.Master => ScreenViewType.Register,
                DynamicSplitPanelView.Detail => ScreenViewType.Details,
                _ => ScreenViewType.Combined
            };

            Settings.PickingListsWidth = MainPanel.AnchorWidth;

            Settings.DetailsWidth = DetailsPanel.AnchorWidth;

            new UserConfiguration<PickingListPanelSettings>().Save(Settings);
        }

        private void MainPanel_OnChanged(object sender, DynamicSplitPanelSettings e)
        {
            // Every split panel change, whether of view or of width, is written straight to user
            // configuration.
            SaveSettings();
        }

        public void Shutdown(CancelEventArgs cancel)
        {
            // The cancel argument is not used; shutting down only releases the scanners.
            ShutdownScanner();
        }

        public void CreateToolbarButtons(IPanelHost host)
        {
            // The setup action is only created for users who may view destinations, and it opens
            // them in a modal master list.
            if (Security.CanView<PickingListDestination>())
            {
                host.CreateSetupAction(new PanelAction()
                {
                    Caption = "Requisition Destinations",
                    ImageSource = Lucide.truck,
                    OnExecute = _ =>
                    {
                        var dialog = new MasterList(typeof(PickingListDestination));
                        dialog.ShowDialog();
                    }
                });
            }
        }

        public string SectionName => "Requisitions";

        public DataModel DataModel(Selection selection)
        {
            // Only the IDs of the picking lists in the given selection are kept, and the model is
            // filtered to exactly those lists.
            var ids = PickingLists.ExtractValues(x => x.ID, selection).ToArray();
            return new BaseDataModel<PickingList>(Filter<PickingList>.Where(x => x.ID).InList(ids));
        }

        public void Refresh()
        {
            // Only the picking list grid is reloaded; the items grid is refreshed when the
            // selection changes.
            PickingLists.Refresh(false, true);
        }

        public void Heartbeat(TimeSpan time)
        {
            
        }

        #region Barcode Scanner stuff


        /// <summary>
        /// Connects the barcode scanners: their scans arrive in Instance_DataReceived, indexed by
        /// scanner in Scanners.
        /// </summary>
        private void SetupScanner()
        {
            try
            {
                // If Open or GetDevices throws, the remaining steps are skipped and a message is
                // shown, so the panel keeps working, possibly with fewer or no scanners in
                // Scanners.
                BarcodeScannerManager.Instance.Open();
                BarcodeScannerManager.Instance.DataReceived += Instance_DataReceived;
                Scanners.AddRange(BarcodeScannerManager.Instance.GetDevices());
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error Setting up Scanner!\n\n{ex.Message}");
            }
        }

        private void ShutdownScanner()
        {
            try
            {
                // Each scanner's green LED is switched off before the handler is detached and the
                // manager closed; if any step fails, a message is shown and the later steps are
                // skipped.
                foreach (IMotorolaBarcodeScanner scanner in Scanners)
                {
                    scanner.Actions.ToggleLed(LedMode.GreenOff);
                }
                BarcodeScannerManager.Instance.DataReceived -= Instance_DataReceived;
                BarcodeScannerManager.Instance.Close();
            }
            catch (Exception e)
            {
                MessageBox.Show("Error Shutting down Scanner!\n\n" + e.Message);
            }
        }

        private void Instance_DataReceived(object sender, BarcodeScanEventArgs e)
        {
            // Dispatcher.Invoke runs ProcessCode on the UI thread because it reads grid rows and
            // refreshes them. The scanner id is used as a list index, so id 0 selects the first
            // device returned by GetDevices.
            Dispatcher.Invoke(() => ProcessCode(Scanners[(int)e.ScannerId], e.Data));
        }

        /// <summary>
        /// The selected requisition must exist and must not be filled. A scanned code that matches
        /// an item's BarCode adds to that item's quantity; otherwise the code is looked up as a
        /// product code and a new item is created. Beeps report the result: LowHigh for a saved
        /// change, FourLongLow for an unknown product and FourShortLow for any exception.
        /// </summary>
        private void ProcessCode(IMotorolaBarcodeScanner scanner, string code)
        {
            try
            {
                // First() throws when no picking list is selected, and that lands in the outer
                // catch. The messages of the exceptions thrown here are never shown; the user only
                // hears the error beep.
                var row = PickingLists.SelectedRows.First().Index;
                if (row == -1)
                {
                    throw new Exception("Please select a Requsition First");
                }
                var requisition = PickingLists.Data.Rows[row];
                // A non-empty Filled date marks the requisition as completed, so scans onto it are
                // refused.
                if (!CoreUtils.IsEmpty(requisition.Get<PickingList, DateTime>(x => x.Filled)))
                {
                    throw new Exception("Cannot Add Items to a completed Requisition");
                }
                var requisitionId = requisition.Get<PickingList, Guid>(x => x.ID);
                var boxes = requisition.Get<PickingList, int>(x => x.Boxes);

                string sCode = code;
                int quantity = 1;
                // A code may carry a quantity after an asterisk: "ABC123*5" gives code "ABC123"
                // and quantity 5, and "A*2*3" gives quantity 2 because only the first two parts
                // are read. A suffix that is not a number makes int.Parse throw, which gives the
                // error beep.
                if (sCode.Contains('*'))
                {
                    var tmpCode = sCode.Split('*');
                    sCode = tmpCode[0];
                    quantity = int.Parse(tmpCode[1].Trim());
                }
                PickingListItem requisitionItem = null;
                CoreRow? itemRow = null;
                try
                {
                    // An item row with a null or empty BarCode simply does not match. Any other
                    // error is logged and itemRow stays null, so the scan falls through to the
                    // product lookup.
                    itemRow =
                        Items.Data.Rows.FirstOrDefault(
                            r => string.Equals(r.Get<PickingListItem, string>(x => x.BarCode), sCode));
                }
                catch (Exception e)
                {
                    Logger.Send(LogType.Error, "",
                        $"*** Unknown Error: {e.Message}\n" +
                        $"{e.StackTrace}");
                }

                // The matching item is reloaded from the server by its ID, so the increment is
                // applied to the freshly loaded record rather than to the grid's copy.
                if (itemRow != null)
                {
                    requisitionItem = new Client<PickingListItem>().Load(Filter<PickingListItem>.Where(x => x.ID)
                        .IsEqualTo(itemRow.Get<PickingListItem, Guid>(x => x.ID))).FirstOrDefault();
                }

                if (requisitionItem != null)
                {
                    // For example, a stored quantity of 3 and a scan of "X*2" saves a quantity of
                    // 5, with an audit note recording that the scanner made the change.
                    requisitionItem.Quantity += quantity;
                    new Client<PickingListItem>().Save(requisitionItem, "Quantity Updated by Barcode Scanner");
                    if (scanner != null)
                        scanner.Actions.SoundBeeper(BeepPattern.LowHigh);

                    Refresh();
                }
                else
                {
                    // The code must exactly equal a product's Code. The new item stores the
                    // scanned code as its BarCode, so the next scan of the same code takes the
                    // increment branch instead.
                    var product =
                        new Client<Product>().Load(Filter<Product>.Where(x => x.Code).IsEqualTo(sCode)).FirstOrDefault();
                    if (product != null)
                    {
                        requisitionItem = new PickingListItem
                        {
                            PickingList = new PickingListLink { ID = requisitionId },
                            Code = product.Code,
                            Description = product.Name,
                            BarCode = sCode,
                            Quantity = quantity
                        };

                        new Client<PickingListItem>().Save(requisitionItem, "Scanned by Barcode Reader");

                        if (scanner != null)
                            scanner.Actions.SoundBeeper(BeepPattern.LowHigh);

                        Refresh();
                    }
                    else
                    {
                        // No product matched, so nothing is saved and the scanner sounds the
                        // unknown-item pattern.
                        if (scanner != null)
                            scanner.Actions.SoundBeeper(BeepPattern.FourLongLow);
                    }
                }
            }
            catch (Exception)
            {
                // Reached for every failure in this method, including a missing selection, a
                // filled list, a bad quantity or a failed save.
                if (scanner != null)
                    scanner.Actions.SoundBeeper(BeepPattern.FourShortLow);
            }
        }


        #endregion

        /// <summary>
        /// Every field is blanked when _pickingList is null. Scanner LEDs show green while a list
        /// is selected and red otherwise, which tells the operator whether scans will be accepted.
        /// </summary>
        private void LoadRequisition()
        {
            foreach (IMotorolaBarcodeScanner scanner in Scanners)
            {
                scanner.Actions.ToggleLed(_pickingList != null ? LedMode.GreenOn : LedMode.RedOn);
            }
            Title.Text = _pickingList == null ? "" : _pickingList.Title;
            RequestedBy.Content = _pickingList == null ? "" : _pickingList.RequestedBy.Name;
            DueDate.Content = _pickingList == null ? "" : $"{_pickingList.Due:dddd, dd MMM yyyy}";
            Destination.Content = _pickingList == null ? "" : _pickingList.Destination.Description;

            var notes = _pickingList == null ? Array.Empty<string>() : _pickingList.Notes;
            var request = _pickingList == null ? "" : _pickingList.Request.StripHTML();
            // The notes and the request, with its HTML stripped, are combined by
            // Utility.ProcessNotes and joined with a separator line.
            Request.Text = string.Join("\n===============================\n", Utility.ProcessNotes(notes, request));

            // The filled flag can only be toggled while the list is neither archived nor
            // stock-updated, so clearing Filled is no longer possible once stock movements exist.
            MarkAsFilled.IsEnabled = _pickingList != null && _pickingList.Archived.IsEmpty() && _pickingList.StockUpdated.IsEmpty();
            AddNote.IsEnabled = _pickingList != null && _pickingList.ID != Guid.Empty;

            MarkAsFilledDescription.Content = _pickingList == null || CoreUtils.IsEmpty(_pickingList.Filled) ? "Mark As Filled" : "Clear Filled Flag";
            
            // Stock can only be updated on a filled list by a user who holds the stock-movement
            // permission. The caption switches to "Clear Stock Movements" once StockUpdated is
            // set.
            UpdateStock.IsEnabled = Security.IsAllowed<CanUpdatePickingListStockMovements>() && _pickingList != null && !CoreUtils.IsEmpty(_pickingList.Filled);
            UpdateStockDescription.Content = _pickingList == null || CoreUtils.IsEmpty(_pickingList.StockUpdated) ? "Update Stock Holdings" : "Clear Stock Movements";
            
            // Taking a list is only offered when it is filled, not yet archived and not booked on
            // a valid delivery.
            TakenBy.IsEnabled = _pickingList != null && !CoreUtils.IsEmpty(_pickingList.Filled) && _pickingList.Archived.IsEmpty() && !_pickingList.Delivery.IsValid();

            // A list booked on a delivery shows "Booked On Delivery #n", or the completion date
            // and number once that delivery is completed. Without a delivery it shows the taker's
            // name with the archive date, or "Select Employee" when no one has taken it.
            TakenByDescription.Content = _pickingList == null ? "Select Employee" : _pickingList.Delivery.IsValid() ? 
                CoreUtils.IsEmpty(_pickingList.Delivery.Completed) ? 
                    $"Booked On Delivery #{_pickingList.Delivery.Number}" :
                    $"Delivered on {_pickingList.Delivery.Completed:dd MMM yy} (#{_pickingList.Delivery.Number})" : 
                        _pickingList.TakenBy.IsValid() ? $"{_pickingList.TakenBy.Name} ({_pickingList.Archived:dd MMM yy})" : "Select Employee"; 
            
        }


        private void PickingLists_OnSelectItem(object sender, DynamicGridSelectionEventArgs e)
        {
            // When the selection is empty, _pickingList becomes null; the details are cleared and
            // the items grid is given a null master.
            _pickingList = e.Rows?.FirstOrDefault()?.ToObject<PickingList>();
            LoadRequisition();
            Items.Master = _pickingList;
            Items.Refresh(false, true);
        }

        private void TakenBy_Click(object sender, RoutedEventArgs e)
        {
            // An unsaved list, with an empty ID, or no selection at all, does nothing.
            if (_pickingList == null || _pickingList.ID == Guid.Empty) return;

            var dlg = new MultiSelectDialog<Employee>(LookupFactory.DefineFilter<Employee>(), LookupFactory.DefineColumns<Employee>());
            if (!dlg.ShowDialog()) return;

            // The confirmation is only asked for when the list is already filled and
            // stock-updated, since archiving it then closes it off.
            if (!CoreUtils.IsEmpty(_pickingList.Filled) && !CoreUtils.IsEmpty(_pickingList.StockUpdated) && !MessageWindow.ShowYesNo("This will remove this requisition from this list.\nAre you sure you wish to continue?", "Close Requisition?"))
                return;

            // An existing Archived date is kept, so picking a new taker does not restamp it.
            if (CoreUtils.IsEmpty(_pickingList.Archived))
                _pickingList.Archived = DateTime.Now;

            // The first selected employee is used. If the dialog returns no rows, the taker is
            // cleared to an empty ID and an empty name.
            var row = dlg.Data()?.Rows.FirstOrDefault();
            _pickingList.TakenBy.ID = row?.Get<Employee, Guid>(x => x.ID) ?? Guid.Empty;
            _pickingList.TakenBy.Name = row?.Get<Employee, string>(x => x.Name) ?? "";
            Progress.Show("Updating Requisition Delivery Status");
            new Client<PickingList>().Save(_pickingList, "Updated [TakenBy] Flag");

            // When filled, stock-updated and archived are all set, the whole grid is reloaded so
            // the row can drop out of the list. Otherwise the three changed columns are patched
            // into the selected row and the details are redrawn without reloading.
            if (!CoreUtils.IsEmpty(_pickingList.Filled) && !CoreUtils.IsEmpty(_pickingList.StockUpdated) && !CoreUtils.IsEmpty(_pickingList.Archived))
            {
                Refresh();
            }
            else
            {
                PickingLists.UpdateRow(PickingLists.SelectedRows.First(), x => x.TakenBy.ID, _pickingList.TakenBy.ID);
                PickingLists.UpdateRow(PickingLists.SelectedRows.First(), x => x.TakenBy.Name, _pickingList.TakenBy.Name);
                PickingLists.UpdateRow(PickingLists.SelectedRows.First(), x => x.Archived, _pickingList.Archived, true);
                LoadRequisition();
            }
                
            Progress.Close();
        }

        private void AddNote_Click(object sender, RoutedEventArgs e)
        {
            if (_pickingList == null || _pickingList.ID == Guid.Empty)
            {
                MessageWindow.ShowMessage("Please select a Picking List first!", "Select Picking List", null);
                return;
            }

            NotePopup popup = new NotePopup {Caption = "Add Note - Picklist : " + _pickingList.Number, Text = ""};
            if (!(popup.ShowDialog() == true)) return;
            if (string.IsNullOrWhiteSpace(popup.Text)) return;

            // A note looks like "dd-MM-yyyy HH:mm:ss userid: text" and is appended after the
            // existing notes, with null notes treated as empty.
            var note = $"{DateTime.Now:dd-MM-yyyy HH:mm:ss} {ClientFactory.UserID}: {popup.Text}";
            _pickingList.Notes = (_pickingList.Notes ?? Array.Empty<string>()).Concatenate(new[] { note });
            Progress.Show("Saving Note");
            new Client<PickingList>().Save(_pickingList, "Note added from Picking List Details");
            Progress.Close();
            // The grid row is patched in place instead of reloading the whole list.
            var row = PickingLists.SelectedRows.FirstOrDefault();
            if (row is not null)
                PickingLists.UpdateRow(row, x => x.Notes, _pickingList.Notes, true);

            LoadRequisition();
        }

        /// <summary>
        /// Toggles Filled on the selected row's list. Clearing sets DateTime.MinValue, which counts
        /// as empty. Filling first deals with unpicked stock items, then stamps the list and syncs
        /// the grid and _pickingList.
        /// </summary>
        private void MarkAsFilled_Click(object sender, RoutedEventArgs e)
        {
            var _row = PickingLists.SelectedRows.FirstOrDefault();
            if (_row == null)
            {
                MessageWindow.ShowMessage("Please select a Picking List first!", "Select Picking List", null);
                return;
            }

            // The record is built from the grid row rather than taken from _pickingList, and
            // _pickingList.Filled is synced after the save.
            var _currentrequi = _row.ToObject<PickingList>();

            if (!CoreUtils.IsEmpty(_currentrequi.Filled))
            {
                Progress.ShowModal("Updating Picking List Items", (p) =>
                {
                    _currentrequi.Filled = DateTime.MinValue;
                    new Client<PickingList>().Save(_currentrequi, "Filled flag cleared");
                });

                PickingLists.UpdateRow(PickingLists.SelectedRows.First(), x => x.Filled, DateTime.MinValue, true);
                _pickingList.Filled = DateTime.MinValue;
                LoadRequisition();

                Items.Refresh(false, true);
            }
            else
            {
                // The time is captured once, so the saved record, the grid row and _pickingList
                // all carry the same Filled value.
                DateTime _filltime = DateTime.Now;
                MessageWindowResult _confirm = MessageWindowResult.Yes;

                // Unpicked means the item has a product, that product is a stock product, and Done
                // is false; rows without a product or with non-stock products are ignored.
                var _unpickeditems = Items.Data.Rows.Where(r =>
                    r.Get<PickingListItem, Guid>(x => x.Product.ID) != Guid.Empty &&
                    !r.Get<PickingListItem, bool>(x => x.Product.NonStock) &&
                    !r.Get<PickingListItem, bool>(x => x.Done)
                ).ToArray();

                // With no unpicked items, _confirm stays Yes and no dialog appears; the Yes branch
                // then runs with nothing to change.
                if (_unpickeditems.Any())
                {
                    _confirm = MessageWindowBuilder.Display(
                     MessageWindowBuilder.Title(
                        MessageWindowBuilder.Message(new MessageWindow(), "There are items on this Picking List which are not done!\n\nDo you want to mark them as done, or move them to a New Picking List ?"),
                          "Unpicked Items found").AddYesButton("Mark as Done").AddNoButton("New Picking List").AddCancelButton("Cancel")).Result;

                    // Cancel leaves the list and its items untouched.
                    if (_confirm == MessageWindowResult.Cancel) return;
                }

                Progress.ShowModal("Updating Picking List Items", (p) =>
                {
                    if (_confirm == MessageWindowResult.No)
                    {
                        // The No choice splits the list before Filled is stamped on this one.
                        PickingLists.SplitPickingList(_row, true, _ => true, p);

                        _currentrequi.Filled = _filltime;
                        p.Report("Creating Delivery Items");
                        new Client<PickingList>().Save(_currentrequi, "Marked as Filled");
                    }
                    else if (_confirm == MessageWindowResult.Yes)
                    {
                        List<PickingListItem> _alteredpickinglistitems = new List<PickingListItem>();
                        foreach (var _baditem in _unpickeditems)
                        {
                            var _fixeditem = _baditem.ToObject<PickingListItem>();
                            _fixeditem.Done = true;
                            _alteredpickinglistitems.Add(_fixeditem);
                        }

                        // The items are saved in one call before the list itself, so they are
                        // marked done before the list is marked filled.
                        new Client<PickingListItem>().Save(_alteredpickinglistitems, "Marked as Done because Requisition was marked as filled");

                        _currentrequi.Filled = _filltime;
                        p.Report("Creating Delivery Items");
                        new Client<PickingList>().Save(_currentrequi, "Marked as Filled");
                    }

                });

                PickingLists.UpdateRow(PickingLists.SelectedRows.First(), x => x.Filled, _filltime, true);
                _pickingList.Filled = _filltime;
                LoadRequisition();

                Items.Refresh(false, true);
            }
            
        }

        private void UpdateStock_Click(object sender, RoutedEventArgs e)
        {
            // The settings below depend on a selected list, so nothing is done without one.
            if (_pickingList == null)
            {
                MessageWindow.ShowMessage("Please select a Requisition first!", "Select Requisition", null);
                return;
            }

            if (CoreUtils.IsEmpty(_pickingList.StockUpdated))
            {
                // Updating is blocked by any item with a non-zero actual quantity, no valid
                // holding location and a product whose NonStock flag is false. IsEffectivelyEqual
                // treats near-zero quantities as zero, so items where nothing was picked need no
                // holding.
                var badItemsQuery =
                    Items.Data.Rows.Where(r =>
                        !CoreUtils.IsEffectivelyEqual(r.Get<PickingListItem, double>(x => x.ActualQuantity), 0.0) &&
                        !Entity.IsEntityLinkValid<PickingListItem, StockLocationLink>(x => x.Location, r) &&
                        r.Get<PickingListItem, bool>(c => c.Product.NonStock).Equals(false));

                if (badItemsQuery.Any())
                {
                    MessageWindow.ShowMessage("You must select a Holding for each non-stock Item on this Requisition!",
                        "Missing Holdings", MessageWindow.WarningImage);
                    return;
                }

                if (!MessageWindow.ShowYesNo("Update Stock Movements?", "Confirm")) return;

                _pickingList.StockUpdated = DateTime.Now;

            }
            else
            {
                if (!MessageWindow.ShowYesNo("Clear Stock Movements?", "Confirm")) return;

                // DateTime.MinValue counts as empty, so this clears the stock flag.
                _pickingList.StockUpdated = DateTime.MinValue;
            }

            Progress.Show("Updating Stock Holdings");
            new Client<PickingList>().Save(_pickingList, "Updated Stock Flag");

            // As in TakenBy_Click, a list that is filled, stock-updated and archived triggers a
            // full reload; otherwise only the selected row is patched and the details redrawn.
            if (!CoreUtils.IsEmpty(_pickingList.Filled) && !CoreUtils.IsEmpty(_pickingList.StockUpdated) && !CoreUtils.IsEmpty(_pickingList.Archived))
            {
                Refresh();
            }
            else
            {
                PickingLists.UpdateRow(PickingLists.SelectedRows.First(), x => x.StockUpdated, _pickingList.StockUpdated, true);
                LoadRequisition();
            }

            Progress.Close();
        }
    }
}
