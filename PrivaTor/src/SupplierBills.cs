/*
 * Shows supplier bills in an editable grid with status icons, a per-row menu for approval sets,
 * and checks on save. The constructor loads two settings objects once. The global one decides
 * whether blank bill numbers pass validation. The per-user one restores the last chosen filters,
 * and those filters are saved back each time the user picks others. Menu actions save the bill
 * with SaveItem and then refresh the whole grid, except after the approval dialog, which reloads
 * only that row.
 */
using Selnoto.Classes;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System;
using System.Threading.Tasks;
using ObmeLor.Clients;
using ObmeLor.WPF;
using PRS.Shared;
using ObmeLor.Configuration;
using System.Windows.Media;
using Lucide = PRS.Shared.Lucide;

namespace PrivaTor
{

    public class SupplierBills : DynamicDataGrid<Bill>
    {

        /// <summary>
        /// Shared by all instances. The image callbacks pick tick for approved, cross for rejected,
        /// data for data entered and check for checked.
        /// </summary>
        private static readonly ImageSource tick = Lucide.check_circle;
        private static readonly ImageSource cross = Lucide.circle_x;
        private static readonly ImageSource data = Lucide.pencil;
        private static readonly ImageSource check = Lucide.clipboard_check;

        /// <summary>
        /// Read-only after construction and only consulted by DoValidate.
        /// </summary>
        private readonly SupplierBillPanelProperties _settings;
        /// <summary>
        /// Its Filters value is replaced and written back to user configuration every time the
        /// filter selection changes.
        /// </summary>
        private SupplierBillsSettings _userSettings;

        public SupplierBills() : base()
        {
            _settings = new GlobalConfiguration<SupplierBillPanelProperties>().Load();
            _userSettings = new UserConfiguration<SupplierBillsSettings>().Load();

            // GetFilter points at a method rather than a fixed filter, so App.EmployeeID is read
            // whenever the filter is built.
            FilterComponent.BuiltInFilters.Add(new DynamicGridFilterComponentBuiltInFilter<Bill> { Name = "My Unapproved Bills", GetFilter = GetMyUnapprovedBillsFilter });

            // Restores this user's saved filters; the handler subscribed next persists any later
            // change.
            FilterComponent.SetSettings(_userSettings.Filters, false);
            FilterComponent.OnFiltersSelected += FilterComponent_OnFilterSelected;
                       
            // Icons

            HiddenColumns.Add(x => x.ApprovalStatus);
            // These fields and ApprovalStatus are hidden but still loaded, because the icon and
            // tooltip callbacks read them from each row.
            HiddenColumns.Add(x => x.DataEntered);
            HiddenColumns.Add(x => x.Checked);

            // Loaded but hidden so BuildMenu can tick the approval set the bill currently uses.
            HiddenColumns.Add(x => x.ApprovalSet.ID);

            // The three image columns appear in this order: data entered, checked, approved; an
            // image method returning null leaves the cell blank.
            ActionColumns.Add(new DynamicImageColumn(DataEntered_Image)
            {
                ToolTip = DataEntered_ToolTip
            });
            ActionColumns.Add(new DynamicImageColumn(Checked_Image)
            {
                ToolTip = Checked_ToolTip
            });
            ActionColumns.Add(new DynamicImageColumn(Approved_Image)
            {
                ToolTip = Approved_ToolTip
            });

            PostUtils.AddPostColumn(this);

            ActionColumns.Add(new DynamicMenuColumn(BuildMenu));
        }

        /// <summary>
        /// Matches bills whose ID appears as Bill.ID on any BillApproval where Employee.ID equals
        /// App.EmployeeID and Status is Pending. A bill with an approved record for this employee
        /// and no pending one is excluded.
        /// </summary>
        private Filter<Bill> GetMyUnapprovedBillsFilter()
        {
            // Get all bills where the approval set contains my record
            return FilterBuilder.InQuery<Bill, Guid, BillApproval>(Filter<Bill>.Where(x => x.ID),
                FilterBuilder.IsEqualTo<BillApproval, BillApprovalStatus>(
                    FilterBuilder.IsEqualTo(Filter<BillApproval>.Where(x => x.Employee.ID), App.EmployeeID)
                        .And(x => x.Status), BillApprovalStatus.Pending), x => x.Bill.ID);
        }

        /// <summary>
        /// The menu is built straight away with a placeholder submenu, then the approval sets are
        /// filled in once a background query returns.
        /// </summary>
        private void BuildMenu(DynamicMenuColumn column, CoreRow row)
        {
            // No menu is built when there is no row.
            if (row == null) return;

            var menu = column.GetMenu();
            var approvalSetItem = menu.AddItem("Approval Set");
            // The disabled placeholder stands in until the continuation clears the submenu and
            // adds the real entries.
            approvalSetItem.AddItem("Loading...").IsEnabled = false;
            menu.AddItem("Clear Approval Set", null, row, ApprovalSetClear_Click);

            var item = row.Get<Bill, Guid>(x => x.ID);
            // Captured when the menu is built, so the check mark reflects the bill's set at that
            // moment.
            var selectedApproval = row.Get<Bill, Guid>(x => x.ApprovalSet.ID);
            Task.Run(() =>
            {
                // Runs on a worker thread and loads every approval set (no filter), fetching only
                // ID, Code and Description.
                var approvals = Client.Query<BillApprovalSet>(null,
                    Columns.None<BillApprovalSet>().Add(x => x.ID).Add(x => x.Code).Add(x => x.Description));
                return approvals.ToArray<BillApprovalSet>();
            }).ContinueWith((approvals) =>
            {
                // The continuation is scheduled on the captured synchronization context, so the
                // menu items are changed on the thread that created them.
                approvalSetItem.Items.Clear();
                foreach(var approval in approvals.Result)
                {
                    // Each entry carries the row and the set as a tuple for ApprovalSet_Click, and
                    // is labelled like "A1: Standard" from Code and Description.
                    var approvalItem = approvalSetItem.AddItem($"{approval.Code}: {approval.Description}", null, (row, approval), ApprovalSet_Click);
                    // Only the set whose ID matches the bill's current ApprovalSet.ID is ticked.
                    approvalItem.IsChecked = approval.ID == selectedApproval;
                }
            }, TaskScheduler.FromCurrentSynchronizationContext());
            
            // Managing individual approvals is offered only to users allowed the
            // ManageBillApprovals token.
            if (Security.IsAllowed<ManageBillApprovals>())
            {
                menu.AddItem("Manage Approvals", null, row, ManageApprovals_Click);
            }
        }
        
        private void ApprovalSetClear_Click(CoreRow row)
        {
            // The bill is rebuilt from the row's loaded columns; setting ApprovalSet.ID to
            // Guid.Empty detaches the set before saving.
            var item = row.ToObject<Bill>();
            item.ApprovalSet.ID = Guid.Empty;
            SaveItem(item);
            Refresh(false);
        }

        /// <summary>
        /// Opens the approval grid modally. Once it closes, only this row is reloaded from the
        /// server and updated in place, and DoChanged signals the change.
        /// </summary>
        private void ManageApprovals_Click(CoreRow row)
        {
            var item = row.ToObject<Bill>();

            var approvalGrid = new SupplierBillApprovalGrid(item);
            var dialog = new DynamicContentDialog(approvalGrid, false);
            dialog.Title = "Manage Approvals";
            // The approval grid is refreshed before ShowDialog because ShowDialog blocks until the
            // dialog closes.
            approvalGrid.Refresh(true, true);
            dialog.ShowDialog();

            item = LoadItem(row);
            UpdateRow(row, item);
            DoChanged();
        }

        private void ApprovalSet_Click((CoreRow Row, BillApprovalSet ApprovalSet) item)
        {
            var contextItem = item.Row.ToObject<Bill>();

            // Choosing the set the bill already has returns without saving or refreshing.
            if (contextItem.ApprovalSet.ID == item.ApprovalSet.ID) return;
            // Copies the queried set's fields into the bill's link before the save.
            contextItem.ApprovalSet.CopyFrom(item.ApprovalSet);
            SaveItem(contextItem);

            Refresh(false);
        }

        public override DynamicEditorPages LoadEditorPages(Bill item)
        {
            // Only the line grid and document grid pages are reordered, to positions 0 and 1; any
            // other pages keep the order given by the base.
            var result = base.LoadEditorPages(item);
            if (result.TryGetPage<SupplierBillLineGrid>(out var lineGrid))
            {
                lineGrid.Order = 0;
            }
            if (result.TryGetPage<DynamicDocumentGrid<BillDocument, Bill, BillLink>>(out var billDocuments))
            {
                billDocuments.Order = 1;
            }
            return result;
        }

        private FrameworkElement Approved_ToolTip(DynamicActionColumn column, CoreRow row)
        {
            if (row != null)
            {
                // The enum value's name is turned into words by splitting it at changes of case.
                return column.TextToolTip(
                    $"{CoreUtils.SplitCamelCase($"{row.Get<Bill, BillApprovalStatus>(x => x.ApprovalStatus)}")}");
            }

            return column.TextToolTip("Has this bill been approved?");
        }

        private FrameworkElement Checked_ToolTip(DynamicActionColumn column, CoreRow row)
        {
            if (row != null)
            {
                // An empty DateTime means the bill has not been checked.
                if (!CoreUtils.IsEmpty(row.Get<Bill, DateTime>(x => x.Checked)))
                {
                    return column.TextToolTip("Checked");
                }
                else
                {
                    return column.TextToolTip("Not yet checked");
                }
            }

            return column.TextToolTip("Has this bill been checked?");
        }

        private FrameworkElement DataEntered_ToolTip(DynamicActionColumn column, CoreRow row)
        {
            if (row != null)
            {
                if (!CoreUtils.IsEmpty(row.Get<Bill, DateTime>(x => x.DataEntered)))
                {
                    return column.TextToolTip("Data Entered");
                }
                else
                {
                    return column.TextToolTip("Data not entered.");
                }
            }

            return column.TextToolTip("Has this bill been entered via Data Entry?");
        }

        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);
            options.FilterRows = true;
            options.SelectColumns = true;
            options.MultiSelect = true;
            options.RecordCount = true;
            options.ShowHelp = true;
        }

        /// <summary>
        /// With no row the icon is still returned; with a row it shows only once DataEntered holds
        /// a date.
        /// </summary>
        private ImageSource DataEntered_Image(CoreRow row)
        {
            if (row == null || !CoreUtils.IsEmpty(row.Get<Bill, DateTime>(x => x.DataEntered)))
                return data;

            return null;
        }

        private ImageSource Checked_Image(CoreRow row)
        {
            // Same rule as DataEntered_Image, applied to the Checked date.
            if (row == null || !CoreUtils.IsEmpty(row.Get<Bill, DateTime>(x => x.Checked)))
                return check;
            return null;

        }

        private ImageSource Approved_Image(CoreRow row)
        {
            // Only Rejected and Approved get an icon, so Pending and any other status leave the
            // cell empty, as does a missing row.
            if (row != null && row.Get<Bill, BillApprovalStatus>(x => x.ApprovalStatus) == BillApprovalStatus.Rejected)
                return cross;
            if (row != null && row.Get<Bill, BillApprovalStatus>(x => x.ApprovalStatus) == BillApprovalStatus.Approved)
                return tick;
            return null;
        }

        public Bill[] LoadBills(CoreRow[] rows)
        {
            // Exposes the grid's protected LoadItems to outside callers.
            return LoadItems(rows);
        }

        protected override void DoValidate(Bill[] items, List<string> errors)
        {
            base.DoValidate(items, errors);

            // Each rule adds at most one message for the whole batch. For example, three bills
            // with two blank numbers produce a single error. Blank numbers are accepted when the
            // global setting allows them.
            if (items.Any(x => CoreUtils.IsNullOrWhiteSpace(x.Number)) && !_settings.AllowBlankBillNumbers)
            {
                errors.Add($"[Number] may not be blank!");
            }

            if (items.Any(x => x.Supplier.ID == Guid.Empty))
            {
                errors.Add($"[Supplier] may not be blank!");
            }
        }

        private void FilterComponent_OnFilterSelected(DynamicGridSelectedFilterSettings settings)
        {
            // Replaces the stored filters and saves the whole user settings object immediately.
            _userSettings.Filters = settings;

            new UserConfiguration<SupplierBillsSettings>().Save(_userSettings);
        }
    }

}
