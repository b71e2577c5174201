/*
 * Code-behind for a month-view planner that passes block and cell gestures to the
 * ProjectPlannerViewModel held in DataContext. Clicks call the view model directly. Holds create
 * an empty menu, let the view model fill it, and open it on the sender control. Each handler
 * returns early if DataContext is any other type.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace BRIVOTO.Avalonia.Modules;

using ObmeLor.Avalonia;
using ObmeLor.Avalonia.Components;
using ObmeLor.Avalonia.Dialogs;
using ObmeLor.Core;
using PRS.Avalonia;
using PRS.Avalonia.Modules;

public partial class ProjectPlannerView : UserControl
{
    public ProjectPlannerView()
    {
        InitializeComponent();
    }
    
    private void Block_Clicked(object? sender, MonthViewBlockEventArgs e)
    {
        if (DataContext is not ProjectPlannerViewModel vm) return;
        // Blocks whose value is not a JobStageShell are ignored.
        if (e.Value is JobStageShell shell)
        {
            vm.BlockClicked(shell).ErrorIfFail();
        }
    }

    private void Block_Held(object? sender, MonthViewBlockEventArgs e)
    {
        if (DataContext is not ProjectPlannerViewModel vm) return;
        if (e.Value is JobStageShell shell)
        {
            var menu = new ObmeLor.Core.CoreMenu<global::Avalonia.Media.IImage>();
            vm.BlockHeld(shell, menu);
            // If the view model added no items, no popup opens.
            if (menu.Items.Count == 0) return;
            var build = menu.Build();
            build.Open(sender as global::Avalonia.Controls.Control);
        }
    }

    private void Cell_Clicked(object? sender, MonthViewCellEventArgs e)
    {
        if (DataContext is not ProjectPlannerViewModel vm) return;
        vm.EmptyBlockClicked(e.Date);
    }

    private void Cell_Held(object? sender, MonthViewCellEventArgs e)
    {
        if (DataContext is not ProjectPlannerViewModel vm) return;
        
        var menu = new ObmeLor.Core.CoreMenu<global::Avalonia.Media.IImage>();
        vm.EmptyBlockHeld(e.Date, menu);
        // Same rule as for blocks: an empty menu is never shown.
        if (menu.Items.Count == 0) return;
        var build = menu.Build();
        build.Open(sender as global::Avalonia.Controls.Control);
    }

    private void MonthView_DateRangeChanged(object? sender, MonthViewDateRangeEventArgs e)
    {
        if (DataContext is not ProjectPlannerViewModel vm) return;
        // The visible range is stored as a start/end tuple.
        vm.DateRange = (e.StartDate, e.EndDate);
        
    }
}
