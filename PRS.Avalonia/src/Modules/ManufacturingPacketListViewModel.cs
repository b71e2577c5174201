/*
 * A list module for manufacturing packets that have an Approved date but no Completed date.
 * Refresh loads packets, jobs and factories together, then restores the chosen job and factory
 * from locally saved settings. A site job, when set, takes the place of the saved job. The job and
 * factory commands offer an extra "All" entry, save the chosen ID and search the model again.
 * FilterShell matches shells against the saved IDs.
 */
using Selnoto.Classes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ObmeLor.Avalonia;
using ObmeLor.Configuration;
using ObmeLor.Core;
using PRS.Avalonia.Components;

namespace PRS.Avalonia.Modules;
using System.Threading.Tasks;
using System;
using System.Linq;

/// <summary>
/// Settings kept in local configuration; Guid.Empty in either ID means no restriction on that
/// field.
/// </summary>
internal class ManufacturingPacketListSettings : ILocalConfigurationSettings
{
    public Guid FactoryID { get; set; }
    public Guid JobID { get; set; }
}

internal partial class ManufacturingPacketListViewModel : ModuleViewModel
{
    public override string Title => "Packet List";
    
    private ManufacturingPacketListSettings _settings;

    [ObservableProperty]
    private JobShell? _selectedJob;
    
    [ObservableProperty]
    private ManufacturingFactoryShell? _selectedFactory;
    
    [ObservableProperty]
    private ManufacturingPacketModel _model;

    [ObservableProperty]
    private JobShell? _siteJob;

    [ObservableProperty] private string _searchText = "";
    
    public ManufacturingPacketListViewModel()
    {
        // Settings are loaded first so that OnRefresh and FilterShell see the saved IDs.
        _settings = LocalConfiguration.Load<ManufacturingPacketListSettings>();
        
        // Packets are fetched only where Completed is still DateTime.MinValue and Approved is not.
        Model = new ManufacturingPacketModel(DataAccess, 
            () => Filter<ManufacturingPacket>
                .Where(x => x.Completed).IsEqualTo(DateTime.MinValue).And(x => x.Approved)
                .IsNotEqualTo(DateTime.MinValue),
            () => DefaultCacheFileName<ManufacturingPacketShell>());
    }

    protected override async Task<TimeSpan> OnRefresh()
    {
        // All three refreshes must finish before the lookups below, which search the repositories
        // for the saved IDs.
        await Task.WhenAll(Model.RefreshAsync(), Repositories.Jobs.RefreshAsync(), Repositories.ManufacturingFactories.RefreshAsync());
        // A site job overrides the saved JobID here, but the saved value itself is left unchanged.
        if (_siteJob != null)
        {
            SelectedJob = _siteJob;
        }
        else
        {
            SelectedJob = _settings.JobID != Guid.Empty ? Repositories.Jobs.FirstOrDefault(x => x.ID == _settings.JobID) : null;
        }

        SelectedFactory = _settings.FactoryID != Guid.Empty ? Repositories.ManufacturingFactories.FirstOrDefault(x => x.ID == _settings.FactoryID) : null;
        
        return TimeSpan.Zero;
    }
    
    /// <summary>
    /// Example: with FactoryID empty and JobID set to J, any shell whose JobID is J passes,
    /// whatever its factory.
    /// </summary>
    public bool FilterShell(ManufacturingPacketShell shell)
    {
        if (_siteJob != null)
        {
            return ((_settings.FactoryID == Guid.Empty) || shell.FactoryID == _settings.FactoryID) 
                && ((_siteJob.ID == Guid.Empty) || shell.JobID == _siteJob.ID);
        }
        return ((_settings.FactoryID == Guid.Empty) || shell.FactoryID == _settings.FactoryID) 
            && ((_settings.JobID == Guid.Empty) || shell.JobID == _settings.JobID);
    }

    [RelayCommand]
    private async Task SelectJob()
    {
        // Fresh shell that the "All Jobs" button returns; getting it back clears the job
        // selection.
        var allJobs = new JobShell();
        var result = await SelectionViewModel.SelectJob(model => model.Buttons.Add(new SelectionViewButton
        {
            Text = "All Jobs",
            Command = new RelayCommand(() => model.Close([allJobs]))
        }));

        if (result is JobShell job)
        {
            SelectedJob = job == allJobs ? null : job;
            // The ID is written to the settings that FilterShell reads, then saved, and only then
            // is the search rerun.
            _settings.JobID = SelectedJob?.ID ?? Guid.Empty;
            LocalConfiguration.Save<ManufacturingPacketListSettings>(_settings);
            Model.Search();
        }
    }
    
    [RelayCommand]
    private async Task SelectFactory()
    {
        var allFactories = new ManufacturingFactoryShell();
        var result = await SelectionViewModel.SelectFactory(model => model.Buttons.Add(new SelectionViewButton
         {
             Text = "All Factories",
             Command = new RelayCommand(() => model.Close([allFactories]))
         }));

        if (result is ManufacturingFactoryShell factory)
        {
            // Same flow as SelectJob: the "All Factories" shell clears the factory, which saves
            // Guid.Empty.
            SelectedFactory = factory == allFactories? null : factory;
            _settings.FactoryID = SelectedFactory?.ID ?? Guid.Empty;
            LocalConfiguration.Save<ManufacturingPacketListSettings>(_settings);
            Model.Search();
        }
    }
    
    [RelayCommand]
    private void PacketClicked(ManufacturingPacketShell shell)
    {
        // Opens the details view with the clicked shell assigned to it.
        Navigation.Navigate<ManufacturingPacketDetailsViewModel>(model =>
        {
            model.Shell = shell;
        });  
    }
}
