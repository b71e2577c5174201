/*
 * Lists assignments in the invoice-inclusion grid, filtering them by each assignment's Job link.
 * Its column layout is stored under its own tag, and only the options set below stay on.
 */
using Selnoto.Classes;
using ObmeLor.DynamicGrid;
using System;
using System.Linq.Expressions;

namespace PrivaTor;

public class InvoiceAssignmentGrid : InvoiceableGrid<Assignment>
{
    protected override Expression<Func<Assignment, JobLink>> JobColumn => x => x.Job;

    public InvoiceAssignmentGrid()
    {
        ColumnsTag = "InvoiceTimeSheets";
    }

    protected override void DoReconfigure(DynamicGridOptions options)
    {
        base.DoReconfigure(options);
        // Clear drops every option the base just set, so the grid ends with exactly the five flags
        // that follow.
        options.Clear();
        options.EditRows = true;
        options.RecordCount = true;
        options.SelectColumns = true;
        options.MultiSelect = true;
        options.FilterRows = true;
    }
}
