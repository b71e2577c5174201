/*
 * Shows the approval rows belonging to one leave request and lets permitted users approve, reject,
 * clear, add, edit or delete them. The request passed to the constructor is shared state: Reload
 * uses its ID to filter rows, and CreateItem copies it into each new approval. SelectItems decides
 * which status buttons show for the current selection, and each button sends the selected rows
 * through UpdateStatus, which loads, changes and saves them. Rows with IsCustom set keep the
 * normal cell background, while all other rows are shaded grey.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Selnoto.Classes;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using ObmeLor.WPF;

namespace PrivaTor;

public class LeaveRequestApprovalGrid : DynamicDataGrid<LeaveRequestApproval>, ISpecificGrid
{
    /// <summary>
    /// Leaves IsCustom rows with no background override (null) and paints the rest Gainsboro at
    /// half opacity, marking rows the user did not add through CreateItem.
    /// </summary>
    private class UIComponent : DynamicGridGridUIComponent<LeaveRequestApproval>
    {
        protected override Brush GetCellBackground(CoreRow row, DynamicColumnBase column)
        {
            if (row.Get<LeaveRequestApproval, bool>(x => x.IsCustom))
                return null;
            else
                return Colors.Gainsboro.ToBrush(0.5);
        }
    }
    
    /// <summary>
    /// Set once by the constructor; used to filter reloads and to link new approvals to the
    /// request.
    /// </summary>
    private LeaveRequest Request;

    
    private Button ApproveButton;
    private Button RejectButton;
    private Button ClearButton;

    public LeaveRequestApprovalGrid(LeaveRequest request)
    {
        Request = request;
    }

    protected override void Init()
    {
        base.Init();
        
        // Employee.ID, IsCustom and the employee lookup filter columns are kept out of view.
        HiddenColumns.Add(x => x.Employee.ID);
        HiddenColumns.Add(x => x.IsCustom);
        
        foreach(var col in LookupFactory.DefineLookupFilterColumns<LeaveRequestApproval, Employee,EmployeeLink>(x => x.Employee))
        {
            HiddenColumns.Add(col);
        }

        // All three buttons start collapsed and only appear once SelectItems sees a non-empty
        // selection from a permitted user.
        ApproveButton = AddButton("Approve", null, (_, r) => UpdateStatus(r, LeaveRequestApprovalStatus.APPROVED));
        ApproveButton.Visibility = Visibility.Collapsed;

        RejectButton = AddButton("Reject", null, (_, r) => UpdateStatus(r, LeaveRequestApprovalStatus.DECLINED, true));
        RejectButton.Visibility = Visibility.Collapsed;
        
        ClearButton = AddButton("Clear", null, (_, r) => UpdateStatus(r, LeaveRequestApprovalStatus.NOT_SET));
        ClearButton.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Notes are requested only for rejection, and cancelling that dialog returns false before
    /// anything is loaded or saved. Approve and Clear pass the empty notes string, so they also
    /// overwrite any existing Notes on every selected row. Rows are reloaded as full items, changed
    /// in memory, saved together, and then DoChanged is raised.
    /// </summary>
    private bool UpdateStatus(CoreRow[] rows, LeaveRequestApprovalStatus status, bool requireNotes = false)
    {
        string notes = "";
        if (requireNotes)
        {
            if (!TextBoxDialog.Execute("Reason for Rejection", ref notes))
                return false;
        }

        var items = LoadItems(rows);
        foreach (var item in items)
        {
            item.Status = status;
            item.Notes = notes;
        }

        SaveItems(items);

        DoChanged();
        return true;
    }

    protected override void SelectItems(CoreRow[] rows)
    {
        base.SelectItems(rows);

        // An empty selection or missing ManageLeaveRequestApprovals permission hides every button
        // and skips the status checks.
        if(rows == null || rows.Length == 0 || !Security.IsAllowed<ManageLeaveRequestApprovals>())
        {
            ApproveButton.Visibility = Visibility.Collapsed;
            RejectButton.Visibility = Visibility.Collapsed;
            ClearButton.Visibility = Visibility.Collapsed;
            return;
        }
        
        // Each button shows when at least one selected row is not already in that button's status.
        // For example, with one APPROVED row and one DECLINED row selected, all three buttons
        // show; with two APPROVED rows selected, Approve is hidden.
        ApproveButton.Visibility = rows.Any(r => r.Get<LeaveRequestApproval, LeaveRequestApprovalStatus>(x => x.Status) != LeaveRequestApprovalStatus.APPROVED) ? Visibility.Visible : Visibility.Collapsed;
        RejectButton.Visibility = rows.Any(r => r.Get<LeaveRequestApproval, LeaveRequestApprovalStatus>(x => x.Status) != LeaveRequestApprovalStatus.DECLINED) ? Visibility.Visible : Visibility.Collapsed;
        ClearButton.Visibility = rows.Any(r => r.Get<LeaveRequestApproval, LeaveRequestApprovalStatus>(x => x.Status) != LeaveRequestApprovalStatus.NOT_SET) ? Visibility.Visible : Visibility.Collapsed;
    }

    protected override IDynamicGridUIComponent<LeaveRequestApproval> CreateUIComponent()
    {
        return new UIComponent()
        {
            Parent = this
        };
    }

    protected override void DoReconfigure(DynamicGridOptions options)
    {
        base.DoReconfigure(options);
        // Add, edit and delete are all tied to the same ManageLeaveRequestApprovals permission.
        options.AddRows = Security.IsAllowed<ManageLeaveRequestApprovals>();
        options.EditRows = Security.IsAllowed<ManageLeaveRequestApprovals>();
        options.DeleteRows = Security.IsAllowed<ManageLeaveRequestApprovals>();
    }

    public override LeaveRequestApproval CreateItem()
    {
        var result = base.CreateItem();
        // New approvals are linked to this grid's request and flagged IsCustom, which gives them
        // the plain background and lets DoEdit and DoDelete proceed.
        result.LeaveRequest.CopyFrom(Request);
        result.IsCustom = true;
        return result;
    }

    /// <summary>
    /// Overridden Reload function to filter only the LeaveRequestApprovals for this 
    /// leave request.
    /// </summary>
    /// <param name="criteria"></param>
    /// <param name="columns"></param>
    /// <param name="sort"></param>
    /// <param name="token"></param>
    /// <param name="action"></param>
    protected override void Reload(Filters<LeaveRequestApproval> criteria, Columns<LeaveRequestApproval> columns,
        ref SortOrder<LeaveRequestApproval> sort,
        CancellationToken token, Action<CoreTable, Exception> action)
    {
        // The filter on the request ID is added to the caller's criteria before the base reload
        // runs, so only this request's approvals come back.
        criteria.Add(Filter<LeaveRequestApproval>.Where(x => x.LeaveRequest.ID).IsEqualTo(Request.ID));
        base.Reload(criteria, columns, ref sort, token, action);
    }

    protected override void DoEdit()
    {
        // If any selected row is not flagged IsCustom, the edit is dropped without any message.
        if (SelectedRows.Any(x => !x.Get<BillApproval, bool>(x => x.IsCustom)))
            return;
        
        base.DoEdit();
    }

    protected override void DoDelete()
    {
        // Delete follows the same rule as edit: one non-custom row in the selection cancels it.
        if (SelectedRows.Any(x => !x.Get<BillApproval, bool>(x => x.IsCustom)))
            return;

        
        base.DoDelete();
    }

    protected override void DoAdd(bool openEditorOnDirectEdit = false)
    {
        Employee source;

        // Builds the columns for the employee picker from the standard lookup columns plus every
        // grid column nested under Employee, with the prefix removed. For example, "Employee.Name"
        // with the parent property "Employee" gives Substring(9, 13 - 9), which is "Name".
        var columns = LookupFactory.DefineLookupColumns<LeaveRequestApproval, Employee, EmployeeLink>(x => x.Employee);
        
        var employeeID = new Column<LeaveRequestApproval>(x => x.Employee);
        foreach (var col in DataColumns())
        {
            if (employeeID.IsParentOf(col.Property))
            {
                columns.Add(new[]
                {
                    col.Property.Substring(employeeID.Property.Length + 1, col.Property.Length - (employeeID.Property.Length + 1))
                });
            }
        }
        // The picker filter comes from the lookup factory and the grid's current rows. If an
        // employee is picked, one new item is created through CreateItem, so it also receives the
        // request link and the IsCustom flag.
        if (MultiSelectDialog.SelectItem(out source, 
            LookupFactory.DefineLookupFilter<LeaveRequestApproval, Employee, EmployeeLink>(x => x.Employee, Data.ToArray<LeaveRequestApproval>()),
            columns, "Select Leave Request Approval Employee:"))
        {
            CreateItems(() =>
            {
                var result = CreateItem();
                result.Employee.CopyFrom(source);
                return CoreUtils.One(result);
            });
        }
    }
}
