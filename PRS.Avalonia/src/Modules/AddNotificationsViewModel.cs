/*
 * Collects a receiving employee for a notification and saves it from the tick menu item.
 * SelectEmployee copies the picked employee's ID and name into the shell. Save refuses to proceed
 * until that ID is set, then stamps the current user as sender, saves with a fixed note and
 * navigates back.
 */
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ObmeLor.Avalonia;
using ObmeLor.Avalonia.Components;
using ObmeLor.Avalonia.Dialogs;
using PRS.Avalonia.Components;

namespace PRS.Avalonia.Modules;

public partial class AddNotificationsViewModel : ModuleViewModel
{
    [ObservableProperty]
    private NotificationShell _shell;
    
    [ObservableProperty] 
    private EmployeeShell _receiver;

    public override string Title => "Add Notification";

    public AddNotificationsViewModel() : base()
    {
        PrimaryMenu.Add(new AvaloniaMenuItem(Images.tick, Save));
    }

    private async Task<bool> Save()
    {
        // An empty Guid means no employee was selected yet, so the view stays open and Save
        // returns false.
        if (Shell.Entity.Employee.ID == Guid.Empty)
        {
            await MessageDialog.ShowMessage("Please select an employee");
            return false;
        }

        Shell.Sender = Repositories.Me.Name;
        Shell.SenderID = Repositories.Me.ID;
        Shell.Save("Created On Mobile Device");
        Navigation.Back();

        return true;
    }

    [RelayCommand]
    private async Task<bool> SelectEmployee()
    {
        var selection = await SelectionViewModel.SelectEmployee(null);
        // A cancelled selection keeps any employee already chosen.
        if (selection is null) return true;
        Shell.Entity.Employee.ID = selection.ID;
        Shell.Entity.Employee.Name = selection.Name;
        return true;
    }
}
