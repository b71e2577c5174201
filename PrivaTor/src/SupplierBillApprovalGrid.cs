/*
 * Shows and edits the approvals of one bill. Reload limits the rows to that bill's ID, and
 * CreateItem stamps each new approval with the bill and flags it as custom. When rows are
 * selected, the Approve, Reject and Clear buttons appear only if ManageBillApprovals is allowed.
 * Each button appears only when a selected row is not already in its status. The buttons all route
 * to UpdateStatus, which loads the rows, sets Status and Notes, saves them and raises DoChanged.
 * Rows not flagged custom are shaded grey, and the grid will not edit or delete them.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Security.Cryptography;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using ObmeLor.Core;
using ObmeLor.Clients;
using ObmeLor.WPF;

using Selnoto.Classes;
using ObmeLor.DynamicGrid;

namespace PrivaTor
{
    public class SupplierBillApprovalGrid : DynamicDataGrid<BillApproval>, ISpecificGrid
    {
        /// <summary>
        /// The bill whose approvals are listed; its ID filters Reload, and its data is copied into
        /// every approval created here.
        /// </summary>
        private Bill Bill;

        private Button ApproveButton;
        private Button RejectButton;
        private Button ClearButton;
        
        public SupplierBillApprovalGrid(Bill bill)
        {
            Bill = bill;
        }

        protected override void Init()
        {
            base.Init();

            HiddenColumns.Add(x => x.Employee.ID);
            HiddenColumns.Add(x => x.IsCustom);

            foreach (var c in LookupFactory.DefineLookupFilterColumns<BillApproval, Employee, EmployeeLink>(x => x.Employee))
                HiddenColumns.Add(c);

            // All three buttons start collapsed and only SelectItems makes them visible; each
            // handler returns UpdateStatus's result.
            ApproveButton = AddButton("Approve", null, (b, r) => UpdateStatus(r, BillApprovalStatus.Approved));
            ApproveButton.Visibility = Visibility.Collapsed;
            // Only Reject passes requireNotes, so only a rejection asks the user for a reason.
            RejectButton = AddButton("Reject", null, (b, r) => UpdateStatus(r, BillApprovalStatus.Rejected, true));
            RejectButton.Visibility = Visibility.Collapsed;
            ClearButton = AddButton("Clear", null, (b, r) => UpdateStatus(r, BillApprovalStatus.Awaiting));
            ClearButton.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Cancelling the reason dialog returns false before anything is loaded or saved. Approve
        /// and Clear keep notes empty, so they overwrite any notes the rows already had.
        /// </summary>
        private bool UpdateStatus(CoreRow[] rows, BillApprovalStatus status, bool requireNotes = false)
        {
            string notes = "";

            if (requireNotes == true)
            {
                 if(TextBoxDialog.Execute("Reason for Rejection", ref notes) == false)
                    return false;
            }

            // The full items are loaded for the selected rows so that only Status and Notes change
            // before the save.
            var approval = LoadItems(rows);
            foreach(var item in approval)
            {
                item.Status = status;
                item.Notes = notes;
            }

            SaveItems(approval);

            DoChanged();

            return true;
        }

        protected override void SelectItems(CoreRow[] rows)
        {
            base.SelectItems(rows);

            // A null or empty selection, or a user without ManageBillApprovals, hides all three
            // buttons.
            if(rows == null || rows.Length == 0 || Security.IsAllowed<ManageBillApprovals>() == false)
            {
                ApproveButton.Visibility = Visibility.Collapsed;
                RejectButton.Visibility = Visibility.Collapsed;
                ClearButton.Visibility = Visibility.Collapsed;
                return;
            }

            // A button shows when at least one selected row would change. For example, selecting
            // one Approved row and one Awaiting row shows all three buttons, while selecting only
            // Approved rows hides Approve but shows Reject and Clear.
            ApproveButton.Visibility = rows.Any(r => r.Get<BillApproval, BillApprovalStatus>(x => x.Status) != BillApprovalStatus.Approved)
                                        ? Visibility.Visible : Visibility.Collapsed;
            RejectButton.Visibility = rows.Any(r => r.Get<BillApproval, BillApprovalStatus>(x => x.Status) != BillApprovalStatus.Rejected)
                                        ? Visibility.Visible : Visibility.Collapsed;
            ClearButton.Visibility = rows.Any(r => r.Get<BillApproval, BillApprovalStatus>(x => x.Status) != BillApprovalStatus.Awaiting)
                                        ? Visibility.Visible : Visibility.Collapsed;
        }

        protected override IDynamicGridUIComponent<BillApproval> CreateUIComponent()
        {
            return new UIComponent()
            {
                Parent = this
            };
        }

        private class UIComponent : DynamicGridGridUIComponent<BillApproval>
        {
            /// <summary>
            /// Custom rows keep the default background (null). Other rows get Gainsboro at half
            /// opacity, which marks the rows that DoEdit and DoDelete refuse.
            /// </summary>
            protected override System.Windows.Media.Brush GetCellBackground(CoreRow row, DynamicColumnBase column)
            {
                var isCustom = row.Get<BillApproval, bool>(x => x.IsCustom);
                return isCustom ? null : WPFUtils.ToBrush(Colors.Gainsboro, 0.5f);
            }
        }

        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);
            // Adding, editing and deleting follow the same permission that governs the status
            // buttons.
            options.AddRows = Security.IsAllowed<ManageBillApprovals>();
            options.EditRows = Security.IsAllowed<ManageBillApprovals>();
            options.DeleteRows = Security.IsAllowed<ManageBillApprovals>();
        }

        public override BillApproval CreateItem()
        {
            var approval = base.CreateItem();
            // Copying this grid's bill means the new approval passes the Bill.ID filter in Reload.
            approval.Bill.CopyFrom(Bill);
            approval.IsCustom = true;
            return approval;
        }
        protected override void Reload(Filters<BillApproval> criteria, Columns<BillApproval> columns, ref SortOrder<BillApproval> sort, CancellationToken token, Action<CoreTable, Exception> action)
        {
            // The bill filter is appended to the caller's criteria before the base reload runs, so
            // only this bill's approvals come back.
            criteria.Add(FilterBuilder.IsEqualTo(Filter<BillApproval>.Where(x => x.Bill.ID), Bill.ID));
            base.Reload(criteria, columns, ref sort, token, action);
        }

        protected override void DoEdit()
        {
            // If even one selected row is not custom, the edit is silently skipped for the whole
            // selection.
            if (SelectedRows.Any(x => x.Get<BillApproval, bool>(x => x.IsCustom) == false))
                return;
            base.DoEdit();
        }

        protected override void DoDelete()
        {
            if (SelectedRows.Any(x => x.Get<BillApproval, bool>(x => x.IsCustom) == false))
                return;
            base.DoDelete();
        }

        protected override void DoAdd(bool openEditorOnDirectEdit = false)
        {
            // Starts from the employee lookup columns, then adds every data column under Employee
            // with its prefix cut. For example, "Employee.Name" becomes Substring(9, 13 - 8 - 1),
            // which is "Name".
            var columns = LookupFactory.DefineLookupColumns<BillApproval, Employee, EmployeeLink>(x => x.Employee);

            Column<BillApproval> column = new Column<BillApproval>(x => x.Employee);
            foreach (var c in DataColumns())
            {
                if (column.IsParentOf(c.Property))
                    columns.Add(new[] { c.Property.Substring(column.Property.Length + 1, c.Property.Length - column.Property.Length - 1) });
            }

            // The lookup filter is built from the grid's current items. If the dialog is
            // cancelled, no approval is created.
            if (MultiSelectDialog.SelectItem(out Employee employee, LookupFactory.DefineLookupFilter<BillApproval, Employee, EmployeeLink>(x => x.Employee, Data.ToArray<BillApproval>()), columns, "Select Bill Approval Employee:"))
                CreateItems(() =>
                {
                    var approval = CreateItem();
                    approval.Employee.CopyFrom(employee);
                    return new[] { approval };
                });
        }
    }
}
