/*
 * Site page for a job's setouts and their setout forms, plus a digital forms repository and a
 * selected tab index. Refresh reloads the setout and form models together. Clicking a form finds
 * its parent setout in the loaded list or, failing that, on the server, then opens the form editor
 * with whichever was found.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Styling;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Input;
using Selnoto.Classes;
using ObmeLor.Avalonia;
using ObmeLor.Avalonia.Components;
using ObmeLor.Avalonia.Dialogs;
using ObmeLor.Avalonia.Platform;
using ObmeLor.Core;
using ObmeLor.Clients;
using PRS.Avalonia.Components;
using PRS.Avalonia.DigitalForms;

namespace PRS.Avalonia.Modules;

public partial class SiteMeasurementsViewModel : SiteModuleViewModel
{
    [ObservableProperty] private SetoutFormModel _forms;
    [ObservableProperty] private SetoutModel _setouts;

    [ObservableProperty] private DigitalFormModel _digitalForms;
    
    [ObservableProperty] private int _selectedTab;

    public override string Title => "Site Measurements";

    public SiteMeasurementsViewModel()
    {
        Setouts = new SetoutModel(DataAccess, () => SetoutModel.JobFilter(JobShell?.ID), () => DefaultCacheFileName<SetoutShell>(JobShell?.ID));
        Forms = new SetoutFormModel(DataAccess, () => SetoutFormModel.JobFilter(JobShell?.ID), () => DefaultCacheFileName<SetoutFormShell>(JobShell?.ID));

        // Digital forms are not part of the reload done in OnRefresh below.
        DigitalForms = Repositories.DigitalForms();
    }

    protected override async Task<TimeSpan> OnRefresh()
    {
        Task<ICoreRepository>[] tasks =
        {
            Forms.RefreshAsync(), 
            Setouts.RefreshAsync()
        };

        await Task.WhenAll(tasks);

        return TimeSpan.Zero;
    }

    [RelayCommand]
    private async Task FormClicked(SetoutFormShell shell)
    {
        // ParentID links the form to its setout, and the loaded Setouts list is checked first. A
        // server query follows only if this gives no entity.
        SetoutShell setoutShell = Setouts.Items.FirstOrDefault(x => x.ID == shell.ParentID);

        Setout? setout = setoutShell?.Entity;
        
        if (setout == null)
        {
            ProgressVisible = true;
            // Query by ID, loading the columns a SetoutShell defines, and take the first match or
            // null.
            setout = (await Client.QueryAsync<Setout>(Filter<Setout>.Where(x => x.ID).IsEqualTo(shell.ParentID), new SetoutShell().Columns.Columns)).ToObjects<Setout>().FirstOrDefault();
            ProgressVisible = false;
            
            if (setout ==  null)
            {
                PlatformTools.Logger.LogError($"ERROR: Could not find staging setout with ID {shell.ParentID} for editing form.");
                await MessageDialog.ShowMessage("Sorry, but we could not load this form.");
                return; 
            }
        }

        // A shell found in the list is passed as is, even when its entity had to be fetched. The
        // fetched setout is passed only when the list had no shell.
        if (setoutShell == null)
            DigitalFormsHostViewModel<SetoutFormModel, SetoutFormShell, Setout, SetoutLink, SetoutForm>.EditForm(Forms, shell, setout);
        else
            DigitalFormsHostViewModel<SetoutFormModel, SetoutFormShell, Setout, SetoutLink, SetoutForm>.EditForm(Forms, shell, setoutShell);
    }

}
