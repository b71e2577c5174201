/*
 * Shows supplier bills in a split view with a bill grid, an editor for the selected bills,
 * approval controls for the current employee and a preview list of linked documents. Setup loads
 * the per-user layout, hooks the approval event and refreshes the grid. Selecting rows loads those
 * bills into the editor, links the editor's document grid to the preview list and re-reads the
 * approval. Any edit sets a changed flag that locks the grid until OK saves or Cancel reloads.
 * Files dropped on the documents area are uploaded and linked to the first selected bill.
 */
using Selnoto.Classes;

using ObmeLor.Clients;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;

using ObmeLor.WPF;
using ObmeLor.Wpf;


using Microsoft.Win32;

using PRS.Shared;


using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using Lucide = PRS.Shared.Lucide;
using Control = System.Windows.Controls.UserControl;

namespace PrivaTor
{
    /// <summary>
    /// Per-user layout for the panel, loaded in Setup and saved whenever the split panel changes.
    /// By default it uses the combined view with an anchor width of 500.
    /// </summary>
    public class SupplierBillPanelSettings: IUserConfigurationSettings
    {
        public SupplierBillPanelSettings()
        {
            AnchorWidth = 500;
            ViewType = ScreenViewType.Combined;
        }

        public ScreenViewType ViewType { get; set; }

        public double AnchorWidth { get; set; }
    }

    /// <summary>
    /// Global options for the panel, edited as properties with the given editor order.
    /// </summary>
    public class SupplierBillPanelProperties: BaseObject, IGlobalConfigurationSettings
    {

        [EditorSequence(1)]
        [IntegerEditor]
        public int CurrencyDecimalPlaces { get; set; } = 2;

        [EditorSequence(2)]
        [CheckBoxEditor]
        public bool AllowBlankBillNumbers { get; set; }

    }
    
    public partial class SupplierBillPanel : Control, IPanel<Bill>, IPropertiesPanel<SupplierBillPanelProperties, CanConfigureAccountsPanels>, INotifyPropertyChanged 
    {     
        
        /// <summary>
        /// Only assigned in Setup, so SplitPanel_OnChanged depends on Setup having run first.
        /// </summary>
        private SupplierBillPanelSettings settings;

        private SupplierBillEditLayout EditLayout;

        /// <summary>
        /// The current employee's approval record for the single selected bill. It is null when
        /// there is no record or when zero or several bills are selected.
        /// </summary>
        private BillApproval? _approval;

        private SupplierBillLineGrid? _billLinePage;
        /// <summary>
        /// The bills loaded into the editor, together with the grid rows they came from.
        /// ReloadBills compares the rows with the current selection to avoid reloading the same
        /// bills.
        /// </summary>
        private Bill[]? _bills;
        private CoreRow[]? _editRows;
        /// <summary>
        /// Set true by any editor change. While it is true the bill grid is disabled and Refresh or
        /// Shutdown prompt the user to save.
        /// </summary>
        private bool bChanged;        
        private DynamicDocumentGrid<BillDocument, Bill, BillLink>? DocumentPage;
        /// <summary>
        /// True only while the drop handler forces a document grid change, so the preview list
        /// isn't rebuilt from inside that call.
        /// </summary>
        private bool bRefreshingDocuments;

        /// <summary>
        /// Set by any document grid change and cleared on save or cancel. CanRotateImage is its
        /// inverse.
        /// </summary>
        private bool bDocumentsChanged;
        
        /// <summary>
        /// Used only to match the approval set ID column by name when customising the editor.
        /// </summary>
        private readonly Column<Bill> ApprovalSetID = new Column<Bill>(x => x.ApprovalSet.ID);
        public SupplierBillPanel()
        {
            InitializeComponent();
        }        

        public bool IsReady {
            get;
            set;
        }

        public event DataModelUpdateEvent? OnUpdateDataModel;

        public Dictionary<string, object[]> Selected()
        {
            return new Dictionary<string, object[]>()
            {
                {CoreUtils.EntityName(typeof(Bill)), Bills.SelectedRows }
            };
        }

        public void CreateToolbarButtons(IPanelHost host)
        {
            AccountsSetupActions.Standard(host);
            PostUtils.CreateToolbarButtons<Bill>(host, () => DataModel(ObmeLor.Core.Selection.Selected) as IDataModel<Bill>, () =>
            {
                Bills.Refresh(false, true);
            });

            host.CreateSetupSeparator();
            host.CreateSetupActionIfCanView<BillApprovalSet>("Bill Approval Sets", Lucide.cog, (action) =>
            {
                MasterList masterList = new MasterList(typeof(BillApprovalSet));
                masterList.ShowDialog();
            });
        }

        public string SectionName => "Supplier Bills";

        public SupplierBillPanelProperties Properties { get; set; }

        public DataModel DataModel(Selection selection)
        {
            var ids = Bills.ExtractValues(x => x.ID, selection).ToArray();
            return new BaseDataModel<Bill>(Filter<Bill>.Where(x => x.ID).InList(ids));
        }

        public void Refresh()
        {
            if (!CheckSaved()) return;

            Bills.Refresh(false, true);

            SetChanged(false);
        }

        public void Setup()
        {

            settings = new UserConfiguration<SupplierBillPanelSettings>("").Load(true);

            // Maps the stored view type to the split panel view: Register becomes Master, Details
            // becomes Detail, and anything else becomes Combined. SplitPanel_OnChanged applies the
            // reverse mapping.
            SplitPanel.View = settings.ViewType == ScreenViewType.Register ? DynamicSplitPanelView.Master : (
                settings.ViewType == ScreenViewType.Details ? DynamicSplitPanelView.Detail : DynamicSplitPanelView.Combined
                );
            SplitPanel.AnchorWidth = settings.AnchorWidth;

            EditLayout = new SupplierBillEditLayout();

            EditLayout.Approve += EditLayout_Approve;

            Bill.SetLayout(EditLayout);

            Bills.Refresh(true, false);
            // Old entries are cleared from the shared bill document cache each time the panel is
            // set up.
            BillPanelDocumentCache.Cache.ClearOld();
        }

        /// <summary>
        /// Changes the approval in memory and marks the editor as changed. The record is only
        /// written to the server by SaveApproval when OK is pressed.
        /// </summary>
        private void EditLayout_Approve(BillApprovalStatus status)
        {
            if (_approval is null)
                return;

            string reason = "";
            // A rejection needs a reason. Cancelling the text dialog leaves both the status and
            // the notes as they were.
            if (status.Equals(BillApprovalStatus.Rejected))
            {                
                if (!TextBoxDialog.Execute("Reason for Rejection", ref reason))
                    return;

                _approval.Notes = reason;
            }

            _approval.Status = status;
            EditLayout.Status = status;

            // Raising a change on the editor makes OK and Cancel available, so the approval can be
            // saved or discarded with the bill.
            Bill.DoChanged();
        }

        private void SaveApproval()
        {
            if (_approval is null)
                return;
            
            // Called from Bill_OnOnOK before the bill itself is saved.
            Client.Save(_approval, "Approval updated by user.");
        }

        private void CancelApproval()
        {
            // Discards in-memory status and notes edits by querying the approval again from the
            // server.
            UpdateApproval();
        }

        private void UpdateApproval()
        {
            // Approval applies only when exactly one bill is loaded. If the employee has no
            // approval record for it, approval is disabled and the status shows as not yet
            // approved.
            if (_bills is {Length: 1})
            {
                _approval = Client.Query<BillApproval>(
                      Filter<BillApproval>.Where(x => x.Employee.ID).IsEqualTo(App.EmployeeID)
                          .And(x => x.Bill.ID).IsEqualTo(_bills[0].ID),
                      Columns.Required<BillApproval>().Add(x => x.Status)
                ).ToObjects<BillApproval>().FirstOrDefault();
                EditLayout.CanApprove = _approval is not null;
                EditLayout.Status = _approval?.Status ?? BillApprovalStatus.NotYetApproved;
                
                if (Bill.Pages.TryGetPage(out _billLinePage))
                {
                    // The handler is removed before it is added, so calling this again on the same
                    // page doesn't attach it twice.
                    _billLinePage.OnChanged -= BillLinePage_OnChanged;
                    _billLinePage.OnChanged += BillLinePage_OnChanged;
                    // Both totals are sums over the bill lines. For example, lines with IncTax
                    // values of 100 and 50 give a bill amount of 150, while the PO amount adds
                    // each line's order item and consignment IncTax.
                    EditLayout.BillAmount = _billLinePage.Items.Sum(x=> x.IncTax);
                    EditLayout.POAmount = _billLinePage.Items.Sum(x=> x.OrderItem.IncTax + x.Consignment.IncTax);
                } 
                
            }
            else
            {
                _approval = null;
                EditLayout.CanApprove = false;
            }
        }

        private void BillLinePage_OnChanged(object sender, EventArgs e)
        {
            if (_billLinePage is {})
            {
                EditLayout.BillAmount = _billLinePage.Items.Sum(x=> x.IncTax);
                EditLayout.POAmount = _billLinePage.Items.Sum(x=> x.OrderItem.IncTax + x.Consignment.IncTax);
            }
        }

        /// <summary>
        /// Does nothing unless there are unsaved changes. Yes saves the bill and passes on any
        /// cancel set by the save, No discards the changes and lets the caller continue, and Cancel
        /// stops the caller.
        /// </summary>
        private void CheckSaved(CancelEventArgs cancel)
        {
            if (!bChanged)
                return;

            var result = MessageBox.Show(
                "You have an unsaved Supplier Bill; do you wish to save these changes?",
                "Save Changes?", MessageBoxButton.YesNoCancel);
            if (result == MessageBoxResult.Yes)
            {
                Bill.SaveItem(cancel);
                if (!cancel.Cancel)
                    MessageBox.Show("Purchase Order saved.");
            }
            else if (result == MessageBoxResult.Cancel) cancel.Cancel = true;
        }

        /// <summary>
        /// Returns true when the caller may go on, either because nothing was unsaved, the save
        /// succeeded or the user chose No.
        /// </summary>
        private bool CheckSaved()
        {
            CancelEventArgs cancel = new();
            CheckSaved(cancel);
            return !cancel.Cancel;
        }

        public void Shutdown(CancelEventArgs? cancel)
        {
            // A null argument gives no way to cancel, so in that case the user isn't prompted at
            // all.
            if (cancel != null)
            {
                CheckSaved(cancel);
            }
        }

        public void Heartbeat(TimeSpan time) { }

        private void Bills_OnOnSelectItem(object sender, DynamicGridSelectionEventArgs e)
        {
            // When the split panel shows only the master grid, the editor isn't loaded on
            // selection.
            if (SplitPanel.View != DynamicSplitPanelView.Master)
            {
                ReloadBills();
            }
        }

        /// <summary>
        /// With force false and the same rows still selected, only the approval is refreshed. A new
        /// selection, or force, reloads the bills from the grid and rebuilds the editor and the
        /// document link.
        /// </summary>
        private void ReloadBills(bool force = false)
        {
            CoreRow[] rows = Bills.SelectedRows;
            if (rows.Length > 0)
            {
                if (force || _editRows == null || !rows.SequenceEqual(_editRows))
                {
                    _editRows = Bills.SelectedRows;
                    _bills = Bills.LoadBills(_editRows);

                    Bills.InitialiseEditorForm(Bill, _bills, null);
                    Bill.Visibility = Visibility.Visible;

                    LinkDocumentPage();;
                }
                
                // Runs on every call, because the approval depends on whether exactly one bill is
                // loaded.
                UpdateApproval();
            }
            else
            {                
                // An empty selection hides the editor and empties the previews. Clearing _bills
                // makes UpdateApproval disable approval.
                _bills = null;
                _editRows = null;
                Bill.Visibility = Visibility.Hidden;
                
                ClearDocumentPage();
                
                UpdateApproval();
            }
        }

        private void Bill_OnOnOK()
        {
            using (new WaitCursor())
            {
                // The approval is saved before the bill and regardless of whether the bill save is
                // later cancelled.
                SaveApproval();
                
                System.ComponentModel.CancelEventArgs cancel = new System.ComponentModel.CancelEventArgs();
                Bill.SaveItem(cancel);
                if (!cancel.Cancel)
                {
                    // After a successful save, the bills are read again for the same rows so the
                    // grid shows the saved values.
                    if (_editRows is not null && _bills is not null)
                    {
                        _bills = Bills.LoadBills(_editRows);
                        Bills.UpdateRows(_editRows, _bills);
                    }

                    ReloadBills();

                    SetChanged(false);
                }
            }
        }

        private void Bill_OnOnCancel()
        {
            CancelApproval();
            // Forcing the reload rebuilds the editor from server data, which throws away unsaved
            // edits even though the selection is unchanged.
            ReloadBills(true);
            SetChanged(false);
        }

        private void SetChanged(bool changed)
        {
            bChanged = changed;
            // Locking the grid while there are changes keeps the selection from moving away from
            // unsaved bills. The editor's buttons show only while there is something to save or
            // cancel.
            Bills.IsEnabled = !changed;
            Bill.HideButtons = !changed;

            if (!changed)
            {
                // Reset this variable so that image rotation state is removed when any
                // modifications are saved or cancelled.
                bDocumentsChanged = false;
                
                DoPropertyChanged("CanRotateImage");
            }
        }

        private void Bill_OnOnChanged(object sender, EventArgs e)
        {
            SetChanged(true);
        }

        private void SplitPanel_OnChanged(object sender, DynamicSplitPanelSettings e)
        {
            // Maps Master to Register, Detail to Details and anything else to Combined, then saves
            // the settings at once.
            settings.ViewType = SplitPanel.View == DynamicSplitPanelView.Master
                ? ScreenViewType.Register
                : (SplitPanel.View == DynamicSplitPanelView.Detail
                    ? ScreenViewType.Details
                    : ScreenViewType.Combined);
            settings.AnchorWidth = SplitPanel.AnchorWidth;
            new UserConfiguration<SupplierBillPanelSettings>("").Save(settings);
        }
        
        public bool CanRotateImage
        {
            get => !bDocumentsChanged;
        }

        private void ClearDocumentPage()
        {
            ViewList.Documents = new List<BillDocument>();
        }

        private void LinkDocumentPage()
        {
            // The first document grid page in the editor is used. If it is the same instance as
            // before, this returns early, so the refresh handler below is attached only once per
            // grid.
            var page = Bill.Pages.OfType<DynamicDocumentGrid<BillDocument, Bill, BillLink>>().FirstOrDefault();
            if (ReferenceEquals(page, DocumentPage))
                return;
            if (DocumentPage != null)
                DocumentPage.OnChanged -= DocumentPage_OnChanged;
            DocumentPage = page;
            if (DocumentPage != null)
            {
                // Handlers are added once per document grid, and rebuild the preview list after
                // the document grid refreshes.
                DocumentPage.AfterRefresh += (o, e) =>
                                          {
                                              if (bRefreshingDocuments)
                                                  return;
                                              ReloadViewList(true);
                                          };
                DocumentPage.OnChanged += DocumentPage_OnChanged;
            }
        }

        private void DocumentPage_OnChanged(object sender, EventArgs e)
        {
            // Whenever a change is made to the Supplier Bill Documents, we need to disable rotating
            bDocumentsChanged = true;
            DoPropertyChanged("CanRotateImage");
            
            // During a drop upload the preview list is not reloaded here, though the rotation flag
            // is still set.
            if (bRefreshingDocuments)
                return;
            ReloadViewList();
        }

        private void ReloadViewList(bool force = false)
        {
            if (DocumentPage == null)
                return;
            
            // Preview items are built from the rows the document grid currently holds. Force is
            // passed through to the view list.
            ViewList.UpdateViewList(DocumentPage.LoadItems(DocumentPage.Data.Rows), force);
        }

        private void ViewList_UpdateDocument(BillDocument document, Document doc)
        {
            if (DocumentPage == null)
                return;

            // Only files with a .pdf extension get a new 256 by 256 thumbnail from the updated
            // data before the link is saved.
            if (Path.GetExtension(doc.FileName) == ".pdf")
                document.Thumbnail = ImageUtils.GetPDFThumbnail(doc.Data, 256, 256, 0);
            Client.Save(document, "");
            // The updated document goes into the shared cache so the view list loads the new data
            // rather than a cached copy.
            BillPanelDocumentCache.Cache.Add(new DocumentCachedDocument(doc));
            DocumentPage.Refresh(false, true);
            ViewList.UpdateViewList(DocumentPage.LoadItems(DocumentPage.Data.Rows), true);
        }

        private void Documents_DragOver(object sender, DragEventArgs e)
        {
            // Copy is allowed only when a bill is selected and the drag carries either a file drop
            // or a file group descriptor. Any other case refuses the drop.
            if (Bills.SelectedRows.Length == 0)
                e.Effects = DragDropEffects.None;
            else if (e.Data.GetDataPresent(DataFormats.FileDrop) || e.Data.GetDataPresent("FileGroupDescriptor"))
                e.Effects = DragDropEffects.Copy;
            else
                e.Effects = DragDropEffects.None;
            e.Handled = true;
        }

        private void Documents_Drop(object sender, DragEventArgs e)
        {
            if (Bills.SelectedRows.Length == 0 || DocumentPage == null) return;

            // Documents are linked to the first selected bill only, even when several are
            // selected.
            var selectedBill = Bills.SelectedRows[0].ToObject<Bill>();

            // The drop data is read first, while the drop event is live. The upload then starts
            // on a new thread, since without it the progress wait message won't display.
            var droppedFiles = DocumentUtils.HandleFileDrop(e);
            Task.Run(() =>
            {
                Dispatcher.Invoke(() =>
                {
                    Progress.Show("Uploading documents");

                    try
                    {
                        if (droppedFiles != null)
                        {
                            var initialDocuments = new List<Document>();

                            foreach (var (file, image) in droppedFiles)
                            {
                                var data = image;
                                
                                var document = new Document
                                {
                                    FileName = file
                                };

                                // A dropped path without stream data is read from disk and keeps
                                // the file's last write time. Stream data has no file time, so the
                                // current time is used.
                                if (data == null)
                                {
                                    document.Data = File.ReadAllBytes(file);
                                    document.TimeStamp = new FileInfo(file).LastWriteTime;
                                }
                                else
                                {
                                    using var stream = new MemoryStream();
                                    data.CopyTo(stream);
                                    document.Data = stream.ToArray();
                                    document.TimeStamp = DateTime.Now;
                                }
                                
                                document.CRC = document.Data.CalculateCRC();
                                
                                initialDocuments.Add(document);
                            }
                            
                            // The documents are saved first so each one has an ID before the bill
                            // links copy it.
                            Client.Save(initialDocuments, "Initial Upload");
                            
                            var documents = new List<BillDocument>();
                            
                            foreach (var document in initialDocuments)
                            {
                                var supplierbilldocument = new BillDocument();
                                
                                supplierbilldocument.Document.CopyFrom(document);
                                supplierbilldocument.Entity.CopyFrom(selectedBill);

                                documents.Add(supplierbilldocument);
                            }
                            
                            DocumentPage.SaveItems(documents);
                            DocumentPage.Refresh(false, true);
                            
                            // Force editor to display newly added to list
                            bRefreshingDocuments = true;
                            try
                            {
                                DocumentPage.DoChanged();
                            }
                            finally
                            {
                                bRefreshingDocuments = false;
                            }
                        }

                        // Progress is also closed when no files were read from the drop, and again
                        // on the error path, so the wait message doesn't stay open.
                        Progress.Close();
                    }
                    catch (Exception exception)
                    {
                        Progress.Close();
                        MessageWindow.ShowError("Could not upload documents.", exception);
                    }
                });
            });
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Callers outside a property pass the name explicitly, as is done for CanRotateImage.
        /// </summary>
        protected void DoPropertyChanged([CallerMemberName] String propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        
        private void Bills_OnChanged(object sender, EventArgs e)
        {
            // Changes in the bill grid always force the editor to reload, even when the selection
            // is the same.
            ReloadBills(true);
        }
        private void Bills_OnCustomiseEditor(IDynamicEditorForm sender, Bill[] items, DynamicGridColumn column,
            BaseEditor editor)
        {
            // The approved flag and the approval set can't be edited in the bill editor.
            if (column.ColumnName is "Approved" || ApprovalSetID.IsEqualTo(column.ColumnName))
            {
                editor.Editable = Editable.Disabled;
            }

            if (editor is DateEditor || editor is TimestampEditor)
            {
                // Only date and timestamp fields on the bill itself, whose column name has no dot,
                // are moved to the Dates page. Fields from the Additional page are moved back by
                // 100 in sequence, so a sequence of 5 becomes 105 and sorts after the existing
                // date fields.
                if (column.ColumnName.Contains(".") == false)
                {
                    if (editor.Page == "Additional")
                    {
                        editor.EditorSequence += 100;
                    }

                    editor.Page = "Dates";
                }
                
            }
        }
    }
}
