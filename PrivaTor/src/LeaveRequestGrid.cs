/*
 * Shows leave requests in a data grid and lets the current employee act on them. Init hides the
 * form-count, approval-set and outstanding-approval columns, then adds a form-status image column
 * and a per-row menu column that read those values. The menu offers Approve, Reject or Reset to
 * members of the row's approval set. With the manage permission it also offers choosing or
 * clearing an approval set and opening an approvals dialog, and each of these actions saves and
 * then refreshes the grid. Editor hooks reload linked forms when the leave type changes and lock
 * approval columns for users without approve rights.
 */
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.WPF;

using Selnoto.Classes;

using Lucid = PRS.Shared.Lucide;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace PrivaTor
{
    public class LeaveRequestGrid : DynamicDataGrid<LeaveRequest>
    {
        /// <summary>
        /// Icons for the form column: the alert marks rows with incomplete forms, and the signature
        /// marks rows whose forms are all complete and also serves as the header image.
        /// </summary>
        private readonly ImageSource _openforms = Lucid.circle_alert;
        private readonly ImageSource _completedforms = Lucid.file_signature;
        
        /// <summary>
        /// Approval set IDs the current employee belongs to; null until the first menu is built,
        /// then cached for the life of the grid and never reloaded.
        /// </summary>
        private Guid[]? availableApprovalSets;

        protected override void Init()
        {
            base.Init();
            // These columns stay out of view but are read from each row by the form column and the
            // menu.
            HiddenColumns.Add(x => x.OpenForms);
            HiddenColumns.Add(x => x.FormCount);
            HiddenColumns.Add(x => x.ApprovalSet.ID);
            HiddenColumns.Add(x => x.OutstandingApprovals);

            ActionColumns.Add(new DynamicImageColumn(FormImage, FormAction) { Position = DynamicActionColumnPosition.End, ToolTip = FormToolTip });

            ActionColumns.Add(new DynamicMenuColumn(BuildMenu));
        }

        void BuildMenu(DynamicMenuColumn column, CoreRow row)
        {
            if (row == null) return;

            var menu = column.GetMenu();

            if (availableApprovalSets == null)
            {
                // One query filtered to the current employee collects the sets, and Distinct drops
                // repeats when the employee is linked to a set more than once.
                availableApprovalSets =
                    Client.Query<LeaveRequestApprovalSetEmployee>(
                        Filter<LeaveRequestApprovalSetEmployee>.Where(x => x.Employee.ID).IsEqualTo(App.EmployeeID),
                        Columns.None<LeaveRequestApprovalSetEmployee>().Add(x => x.ApprovalSet.ID)
                    ).Rows.Select(r => r.Get<LeaveRequestApprovalSetEmployee, Guid>(c => c.ApprovalSet.ID)).Distinct().ToArray();
            }

            if (availableApprovalSets.Contains(row.Get<LeaveRequest, Guid>(x => x.ApprovalSet.ID)))
            {
                // OutstandingApprovals is split on commas and matched exactly, without trimming:
                // for "A12,B7" an employee with code B7 gets Approve and Reject, while a set
                // member not in the list gets Reset.
                if (row.Get<LeaveRequest, string>(x => x.OutstandingApprovals).Split(',').Contains(App.EmployeeCode))
                {
                    menu.AddItem("Approve", null, () => UpdateLeaveRequest(row, LeaveRequestApprovalStatus.Approved))
                        .AddItem("Reject", null, () => UpdateLeaveRequest(row, LeaveRequestApprovalStatus.Rejected, true));
                }
                else
                {
                    menu.AddItem("Reset", null, () => UpdateLeaveRequest(row, LeaveRequestApprovalStatus.Waiting));
                }
            }

            if (Security.IsAllowed<ManageLeaveRequestApprovals>())
            {
                // The separator is added only when approval items sit above it, so the menu never
                // starts with one.
                if (menu.Items.Count > 0) menu.AddSeparator();
                var setItem = menu.AddItem("Approval Set", null, null);
                // Placeholder shown until the background query below fills in the approval sets.
                setItem.AddItem("Loading...", null, null, false);

                menu.AddItem("Manage Approvals", null, row, ManageApprovals_Click);

                var id = row.Get<LeaveRequest, Guid>(x => x.ID);
                // Read before the task starts so the continuation can tick the row's current set.
                var approvalSet = row.Get<LeaveRequest, Guid>(x => x.ApprovalSet.ID);

                // All approval sets are fetched off the UI thread, and the continuation runs on
                // the captured synchronization context because it edits menu items, so BuildMenu
                // must be called from the UI thread.
                Task.Run(() =>
                {
                    return Client.Query<LeaveRequestApprovalSet>(null, Columns.None<LeaveRequestApprovalSet>().Add(x => x.ID).Add(x => x.Code).Add(x => x.Description)).ToArray<LeaveRequestApprovalSet>();
                })
                    .ContinueWith(approvals =>
                {
                    // Removes the placeholder, then adds one item per set carrying the row and set
                    // for ApprovalSet_Click.
                    setItem.Items.Clear();
                    foreach (var approval in approvals.Result)
                    {
                        var appItem = setItem.AddItem(approval.Code + ": " + approval.Description, null, (row, approval), ApprovalSet_Click);
                        appItem.IsChecked = approval.ID == approvalSet;
                    }

                    // Clearing is offered only when the row already has a set.
                    if (row.Get<LeaveRequest, Guid>(x => x.ApprovalSet.ID) != Guid.Empty)
                    {
                        if (setItem.Items.Count > 0) setItem.AddSeparator();
                        setItem.AddItem("Clear Approval Set", null, row, ApprovalSetClear_Click);
                    }
                }, TaskScheduler.FromCurrentSynchronizationContext());
            }
        }

        private void UpdateLeaveRequest(CoreRow row, LeaveRequestApprovalStatus status, bool requireNotes = false)
        {
            // Notes are asked for only on rejection, and cancelling the dialog aborts the update;
            // Approve and Reset write empty notes.
            var notes = "";
            if (requireNotes && !TextBoxDialog.Execute("Reason for Rejection", ref notes))
                return;
            
            var id = row.Get<LeaveRequest, Guid>(x => x.ID);
            
            // Looks up this employee's own approval record for the request; if there is none,
            // nothing is saved.
            var approval = Client.Query<LeaveRequestApproval>(Filter<LeaveRequestApproval>.Where(x => x.LeaveRequest.ID).IsEqualTo(id).And(x => x.Employee.ID).IsEqualTo(App.EmployeeID), Columns.None<LeaveRequestApproval>().Add(x => x.ID).Add(x => x.Status).Add(x => x.LeaveRequest.ID)).Rows.FirstOrDefault()?.ToObject<LeaveRequestApproval>();
            // An unchanged status skips both the save and the refresh.
            if (approval != null && approval.Status != status)
            {
                approval.Status = status;
                approval.Notes = notes;
                Client.Save(approval, $"Status Updated to {status}");
                Refresh(false, true);
            }
        }

        private void ApprovalSetClear_Click(CoreRow row)
        {
            var leaveRequest = row.ToObject<LeaveRequest>();
            leaveRequest.ApprovalSet.ID = Guid.Empty;

            SaveItem(leaveRequest);

            Refresh(false, true);
        }

        private void ManageApprovals_Click(CoreRow row)
        {
            var leaveRequest = row.ToObject<LeaveRequest>();

            // The dialog is modal, so the row is reloaded only after it closes, picking up
            // approvals changed inside it, and is updated in place rather than refreshing the
            // whole grid.
            var grid = new LeaveRequestApprovalGrid(leaveRequest);
            var dialog = new DynamicContentDialog(grid, false);
            dialog.Title = "Manage Approvals";

            grid.Refresh(true, true);

            _ = dialog.ShowDialog();

            leaveRequest = LoadItem(row);

            UpdateRow(row, leaveRequest);

            DoChanged();
        }

        private void ApprovalSet_Click((CoreRow, LeaveRequestApprovalSet) item)
        {
            var leaveRequest = item.Item1.ToObject<LeaveRequest>();
            // Choosing the set already on the row does nothing.
            if (leaveRequest.ApprovalSet.ID == item.Item2.ID) return;

            leaveRequest.ApprovalSet.CopyFrom(item.Item2);
            SaveItem(leaveRequest);

            Refresh(false, true);
        }

        /// <summary>
        /// Header (null row) shows the signature icon; 2 open forms show the alert; 0 open of 3
        /// forms shows the signature; 0 forms shows no image.
        /// </summary>
        private ImageSource? FormImage(CoreRow? row)
        {
            return row switch
            {
                null => _completedforms,
                _ => row.Get<LeaveRequest, int>(x => x.OpenForms) switch
                {
                    0 => row.Get<LeaveRequest, int>(x => x.FormCount) switch
                    {
                        0 => null,
                        _ => _completedforms
                    },
                    _ => _openforms
                }
            };
        }

        /// <summary>
        /// Opens a context menu of the forms linked to the row's ID, and returns false in every
        /// case.
        /// </summary>
        private bool FormAction(CoreRow? row)
        {
            if (row is null)
            {
                return false;
            }
            var id = row.Get<LeaveRequest, Guid>(x => x.ID);
            var menu = new ContextMenu();
            DynamicGridUtils.PopulateFormMenu<LeaveRequestForm, LeaveRequest, LeaveRequestLink>(menu, id, () => row.ToObject<LeaveRequest>(), false);
            menu.IsOpen = true;

            return false;
        }

        /// <summary>
        /// Open forms take priority: 2 open of 5 gives "2 incomplete forms", 0 open of 5 gives "5
        /// forms", and no forms gives no tool tip.
        /// </summary>
        private FrameworkElement? FormToolTip(DynamicActionColumn column, CoreRow? row)
        {
            if (row is null)
            {
                return column.TextToolTip("Leave Request Form Status?");
            }
            var openForms = row.Get<LeaveRequest, Int32>(x => x.OpenForms);
            var formCount = row.Get<LeaveRequest, Int32>(x => x.FormCount);

            if (openForms != 0)
            {
                return column.TextToolTip($"{openForms} incomplete forms");
            }
            else if (formCount != 0)
            {
                return column.TextToolTip($"{formCount} forms");
            }
            else
            {
                return null;
            }
        }

        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);
            options.RecordCount = true;
            options.FilterRows = true;
            options.SelectColumns = true;
        }

        protected override Dictionary<string, object?> EditorValueChanged(IDynamicEditorForm editor, LeaveRequest[] items, string name, object? value)
        {
            var result = base.EditorValueChanged(editor, items, name, value);

            // A new leave type reloads the first item's forms for that type's ID, or for
            // Guid.Empty when the type is cleared.
            if (name == "LeaveType.ID")
            {
                ReloadForms<LeaveRequest, LeaveRequestForm, ActivityForm>(editor, items.FirstOrDefault(), x => x.Activity.ID, value == null ? Guid.Empty : (Guid)value);
            }
            else if (name.Equals("Employee.ID"))
            {
                // Changing the employee redefines the leave type lookup for the edited items.
                var fld = editor.FindEditor("LeaveType.ID");
                if (fld is ILookupEditorControl ldd)
                {
                    DefineLookups(ldd, items, true);
                }
            }

            return result;
        }

        protected override void AfterLoad(IDynamicEditorForm editor, LeaveRequest[] items)
        {
            base.AfterLoad(editor, items);
            // Forms are loaded only for a new, unsaved request, using the first item's leave type;
            // an empty items array would throw here.
            if (items.First().ID == Guid.Empty)
            {
                ReloadForms<LeaveRequest, LeaveRequestForm, ActivityForm>(editor, items.First(), x => x.Activity.ID, items.First().LeaveType.ID);
            }
        }

        protected override BaseEditor? GetEditor(object item, DynamicGridColumn column)
        {
            var result = base.GetEditor(item, column);
            if (result == null) return null;

            // Without approve rights the Approved and Status editors are cloned before being
            // disabled, so the editor from the base call is left untouched.
            if (!Security.IsAllowed<CanApproveLeaveRequests>())
            {
                if (column.ColumnName.Equals("Approved") || column.ColumnName.Equals("Status"))
                {
                    result = result.CloneEditor();
                    result.Editable = Editable.Disabled;
                }
            }
            return result;
        }
    }
}
