/*
 * Routes input from a column calendar and a month view to the AssignmentsViewModel held in
 * DataContext, and does nothing while the context is any other type. Clicks on an assignment go to
 * BlockClicked, and an error dialog is shown if that call fails. Clicks on empty space pass the
 * time range and, in the column calendar, the column's employee ID. For held blocks and cells, the
 * view model fills a fresh CoreMenu, which opens on the sender only if it gained items. Two static
 * converters serve bindings: one for time of day and one for column header names.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Media;
using ObmeLor.Avalonia;
using ObmeLor.Avalonia.Components;
using ObmeLor.Avalonia.Dialogs;
using ObmeLor.Core;

namespace PRS.Avalonia.Modules;

public partial class AssignmentsView : UserControl
{
    public AssignmentsView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Keeps only the clock part: 14:30 on any date becomes a TimeSpan of 14:30.
    /// </summary>
    public static readonly IValueConverter DateTimeToTimeSpanConverter = new FuncValueConverter<DateTime, TimeSpan>(x => x.TimeOfDay);

    private void Calendar_BlockClicked(object? sender, CalendarBlockEventArgs e)
    {
        if (DataContext is not AssignmentsViewModel vm) return;

        if (e.Value is AssignmentShell assignment)
        {
            var result = vm.BlockClicked(assignment);
            MessageDialog.ErrorIfFail(result, true);
            return;
        }

        // An empty slot is handled only when its column value is a Guid, which is passed on as the
        // employee ID.
        if (e.Column is Guid employeeID)
        {
            vm.EmptyBlockClicked(e.Start, e.End, employeeID);
        }
    }

    private void Calendar_BlockHeld(object? sender, CalendarBlockEventArgs e)
    {
        if (DataContext is not AssignmentsViewModel vm) return;

        if (e.Value is AssignmentShell assignment)
        {
            var menu = new CoreMenu<IImage>();
            vm.BlockHeld(assignment, menu);
            // Returns early when the view model added nothing, so an empty menu never opens.
            if (menu.Items.Count == 0) return;
            menu.Build().Open(sender as Control);
            return;
        }

        if (e.Column is Guid employeeID)
        {
            var menu = new CoreMenu<IImage>();
            vm.EmptyBlockHeld(e.Start, e.End, employeeID, menu);
            if (menu.Items.Count == 0) return;
            menu.Build().Open(sender as Control);
        }
    }

    private void MonthView_Block_Clicked(object? sender, MonthViewBlockEventArgs e)
    {
        if (DataContext is not AssignmentsViewModel vm) return;

        if(e.Value is AssignmentShell assignment)
        {
            MessageDialog.ErrorIfFail(vm.BlockClicked(assignment), true);
        }
    }

    private void MonthView_Block_Held(object? sender, MonthViewBlockEventArgs e)
    {
        if (DataContext is not AssignmentsViewModel vm) return;
        
        if(e.Value is AssignmentShell assignment)
        {
            var menu = new CoreMenu<IImage>();
            vm.BlockHeld(assignment, menu);
            if (menu.Items.Count == 0) return;
            menu.Build().Open(sender as Control);
        }
    }

    private void MonthView_Cell_Clicked(object? sender, MonthViewCellEventArgs e)
    {
        if (DataContext is not AssignmentsViewModel vm) return;

        vm.EmptyMonthBlockClicked(e.Date);
    }

    private void MonthView_Cell_Held(object? sender, MonthViewCellEventArgs e)
    {
        if (DataContext is not AssignmentsViewModel vm) return;

        var menu = new CoreMenu<IImage>();
        vm.EmptyMonthBlockHeld(e.Date, menu);
        if (menu.Items.Count == 0) return;
            menu.Build().Open(sender as Control);
    }

    private void MonthView_DateRangeChanged(object? sender, MonthViewDateRangeEventArgs e)
    {
        if (DataContext is not AssignmentsViewModel vm) return;

        // Hands the month view's visible start and end dates to the view model as one tuple.
        vm.DateRange = (e.StartDate, e.EndDate);
    }

    public static readonly IMultiValueConverter ColumnHeaderConverter =
        new FuncMultiValueConverter<object, string>(objs =>
        {
            var array = objs.Take(2).ToArray();
            // Expects the employee ID first and the view itself second; any other shape yields an
            // empty header.
            if (array.Length < 2 || array[0] is not Guid employeeID || array[1] is not AssignmentsView view)
                return "";

            // An ID with no matching employee, or a non-matching DataContext, also yields "".
            return (view.DataContext as AssignmentsViewModel)?.Employees.FirstOrDefault(x => x.ID == employeeID)
                ?.Name ?? "";

        });

}
