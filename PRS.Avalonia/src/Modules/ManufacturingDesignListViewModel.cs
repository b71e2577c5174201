/*
 * Lists setouts (designs) and narrows them to one job. The job comes either from a site job set
 * from outside, which wins, or from a job ID saved in local settings. A refresh loads setouts and
 * jobs together and then picks the selected job. FilterShell reads the same site job and saved ID
 * to decide which rows pass. Choosing a job saves its ID and runs the search again, and tapping a
 * design opens its details.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

using Avalonia.Controls;

using Selnoto.Classes;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using ObmeLor.Avalonia;
using ObmeLor.Avalonia.Components;
using ObmeLor.Configuration;
using ObmeLor.Core;

using PRS.Avalonia.Components;

namespace PRS.Avalonia.Modules;

internal partial class ManufacturingDesignListViewModel : ModuleViewModel
{
    public override string Title => "Design List";
    
    [ObservableProperty]
    private SetoutModel _model;

    private readonly ManufacturingDesignListSettings _settings;

    [ObservableProperty] private JobShell? _selectedJob = null;
    [ObservableProperty] private JobShell? _siteJob = null;

    [ObservableProperty] private string _searchText = "";

    public ManufacturingDesignListViewModel()
    {
        // Loaded once here; Guid.Empty in JobID means no job filter.
        _settings = LocalConfiguration.Load<ManufacturingDesignListSettings>();
        
        // Every Setout is loaded with an unfiltered query; narrowing to a job happens row by row
        // in FilterShell.
        Model = new SetoutModel(DataAccess,
            () => new Filter<Setout>().All(), 
            () => DefaultCacheFileName<SetoutShell>()
        );
    }

    protected override async Task<TimeSpan> OnRefresh()
    {
        // Both loads run at the same time, and both must finish before the job lookup below
        // searches Repositories.Jobs.
        await Task.WhenAll(                
            Model.RefreshAsync(false),
            Repositories.Jobs.RefreshAsync(false)
            );

        // A saved ID that no longer matches any loaded job leaves SelectedJob null.
        if (_siteJob is not null)
            SelectedJob = _siteJob; // Override the job selection.
        else
            SelectedJob = _settings.JobID == Guid.Empty 
                ? null 
                : Repositories.Jobs.FirstOrDefault(x => x.ID == _settings.JobID);
        
        return TimeSpan.Zero;
    }
    
    public bool FilterShell(SetoutShell shell)
    {
        // While a site job is set, the saved setting is ignored; a site job with an empty ID lets
        // every shell through.
        if (_siteJob is not null)
        {
            return _siteJob.ID == Guid.Empty || shell.JobID == _siteJob.ID;
        }
        
        // With JobID equal to Guid.Empty every shell passes; otherwise only shells whose JobID
        // equals the saved ID do.
        return _settings.JobID == Guid.Empty || shell.JobID == _settings.JobID;
    }

    [RelayCommand]
    private async Task SelectJob()
    {
        // This blank shell is told apart from real jobs by reference, so choosing "All Jobs"
        // clears the selection.
        var allJobs = new JobShell();
        var model = await SelectionViewModel.SelectJob(model =>
        {
            model.Buttons.Add(new SelectionViewButton
            {
                Text="All Jobs",
                Command = new RelayCommand(() => model.Close([allJobs]))
            });
        });

        // A null result leaves the selection, the setting and the list as they were.
        if (model is not null)
        {
            SelectedJob = ReferenceEquals(model, allJobs) ? null : model;
            // Saved before Model.Search so FilterShell reads the new JobID.
            _settings.JobID = SelectedJob?.ID ?? Guid.Empty;
            LocalConfiguration.Save(_settings);
            Model.Search();
        }
    }
    
    [RelayCommand]
    private void DesignClicked(SetoutShell? shell) =>
        Navigation.Navigate<ManufacturingDesignDetailsViewModel>(model =>
        {
            model.Shell = shell;
        });
}
