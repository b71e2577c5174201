/*
 * Dialog for processing leave over a fixed date range through two grids, one for standard leave
 * and one for leave requests. The constructor gives both grids the same range and refreshes them.
 * OK requires at least one ticked entry in either grid, asks for confirmation, then processes both
 * grids in turn inside a modal progress window.
 */
using System;
using System.Windows;
using ObmeLor.Wpf;
using ObmeLor.WPF;

namespace PrivaTor;

public partial class TimeSheetLeaveProcessor
{
    private DateTime _from;
    private DateTime _to;
    
    
    public TimeSheetLeaveProcessor(DateTime from, DateTime to)
    {
        InitializeComponent();
        _from = from;
        _to = to;

        // Both grids get the same range so they list leave for the same period.
        standardleave.From = from;
        standardleave.To = to;
        standardleave.Refresh(true, true);
        
        leaverequests.From = from;
        leaverequests.To = to;
        leaverequests.Refresh(true, true);
    }

    private void OK_OnClick(object sender, RoutedEventArgs e)
    {
        
        // Stops only when both grids are empty of ticks, so ticks in one grid alone are enough.
        if (standardleave.SelectedIDs.Count == 0 && leaverequests.SelectedIDs.Count == 0)
        {
            MessageWindow.ShowMessage("You haven't selected any leave entries to process. Please tick the required entries by clicking the right-hand column.", "No entries selected");
            return;
        }

        if (MessageWindow.ShowYesNo("Process these leave entries?", "Process Leave"))
        {
            Progress.ShowModal("Processing Leave", progress =>
            {
                standardleave.Process(progress);
                leaverequests.Process(progress);
            });
            // Set after the modal progress window has finished both grids.
            DialogResult = true;
        }
    }

    private void Cancel_OnClick(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
