/*
 * Shows the picking lists that belong to the current site job and lets the user add one or open
 * one. The view model builds a PickingListModel filtered on the job's ID and reloads it on
 * refresh. It then passes new or chosen items to EditPickingListViewModel through navigation.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using PRS.Avalonia.Components.ListView;
using System.Linq.Expressions;
using Avalonia.Controls.Metadata;
using Avalonia.Data;
using Selnoto.Classes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ObmeLor.Avalonia;
using ObmeLor.Avalonia.Components;
using ObmeLor.Core;

namespace PRS.Avalonia.Modules;

public partial class SitePickingListsView : UserControl
{
    public SitePickingListsView()
    {
        InitializeComponent();
    }
}

public partial class SitePickingListsViewModel : SiteModuleViewModel
{
    public override string Title => "Site Picking Lists";

    [ObservableProperty] 
    private PickingListModel _pickingLists;

    public SitePickingListsViewModel()
    {
        // The filter is given as a lambda, so JobShell is read each time the model asks for the
        // filter rather than once here. A null JobShell gives a null ID.
        PickingLists = new PickingListModel(DataAccess, () => FilterBuilder.IsEqualTo((PickingList x) => x.Job.ID, JobShell?.ID));
        
        PrimaryMenu.Add(new AvaloniaMenuItem(Images.plus, AddPickingList));
    }

    protected override async Task<TimeSpan> OnRefresh()
    {
        await PickingLists.RefreshAsync(false);
        return TimeSpan.Zero;
    }
    
    private void AddPickingList()
    {
        // JobShell must be set here. The new item is filled with the job and with the current user
        // as requester before the editor opens it.
        var list = PickingLists.CreateItem();
        list.JobID = JobShell.ID;
        list.JobName = JobShell.Name;
        list.JobNumber = JobShell.JobNumber;
        list.RequestedByID = Repositories.Me.ID;
        list.RequestedByName = Repositories.Me.Name;
        Navigation.Navigate<EditPickingListViewModel>(x => x.PickingList = list);
    }

    [RelayCommand]
    private void EditPickingList(PickingListShell list)
    {
        Navigation.Navigate<EditPickingListViewModel>(x => x.PickingList = list);
    }
}
