/*
 * Site landing page whose view model loads saved site settings and builds module tiles that stay
 * disabled until a job is selected. Site module tiles hand the selected job to their view model
 * through the LaunchSiteModule callback. On activation the job list is refreshed and the saved job
 * is restored. Picking a job through SelectJob stores its ID in the settings, and the generated
 * change hook enables or disables every tile.
 */
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ObmeLor.Avalonia;
using PRS.Avalonia.Components;

namespace PRS.Avalonia.Modules;

public partial class SiteView : UserControl
{
    public SiteView()
    {
        InitializeComponent();
    }
}

public partial class SiteViewModel : ModuleViewModel
{
    public override string Title => "Site Module";
    
    
    [ObservableProperty] private ObmeLor.Avalonia.Components.AvaloniaModuleCollection _modules;
    
    public SiteViewModel()
    {
        // Loaded first so that OnActivated can match Settings.JobID against the refreshed jobs.
        Settings = ObmeLor.Configuration.LocalConfiguration.Load<SiteModuleSettings>(true);
        
        Modules = new();
        
        // The scanner tile uses its own handler because it navigates to the scanner instead of
        // launching a site module.
        Modules.Add("Scanner", "Identify Designs or Packets from a barcode", Images.barcode, Scanner_Tapped);

        Modules.Add<SiteItpsViewModel>("ITP Reports", "View and Complete Inspection Test Plan Reports", Images.badge, LaunchSiteModule);
        Modules.Add<SiteDocumentsViewModel>("Site Documents", "View Blueprints and Information", Images.drawing, LaunchSiteModule);
        Modules.Add<SiteFormsViewModel>("Digital Forms", "Fill out Job-related Forms", Images.digitalform, LaunchSiteModule);
        Modules.Add<GeneralDocumentsViewModel>("General Documents", "View Project Document Library", Images.books, LaunchSiteModule, false);
        Modules.Add<SiteManufacturingViewModel>("Manufacturing", "Track Manufacturing Status", Images.factory, LaunchSiteModule);
        Modules.Add<SitePickingListsViewModel>("Picking Lists", "Create/Edit Picking Lists for this Job", Images.trolley, LaunchSiteModule);
        Modules.Add<SiteDeliveriesViewModel>("Deliveries", "View Deliveries for this Job", Images.delivery, LaunchSiteModule);
        Modules.Add<SiteMeasurementsViewModel>("Site Measurements", "View Site Measurements for this Job", Images.measure, LaunchSiteModule);
        
        // Every tile, the scanner included, starts disabled; OnSelectedJobChanged enables them
        // once a job is set.
        foreach (var module in Modules.Items)
        {
            module.IsEnabled = false;
        }
    }

    [ObservableProperty]
    private SiteModuleSettings _settings;

    [ObservableProperty]
    private JobShell? _selectedJob;

    private async Task<bool> HasJob()
    {
        if (SelectedJob == null)
        {
            await ObmeLor.Avalonia.Dialogs.MessageDialog.ShowMessage("Please select a job first.");
            return false;
        }
        return true;
    }
    /// <summary>
    /// Copies the current SelectedJob into the launched module's JobShell.
    /// </summary>
    private void LaunchSiteModule(SiteModuleViewModel model)
    {
        model.JobShell = SelectedJob;
    }

    protected override async Task OnActivated()
    {
        await Repositories.Jobs.RefreshAsync();
        // If no refreshed job matches the saved JobID, SelectedJob becomes null and the tiles stay
        // disabled.
        SelectedJob = Repositories.Jobs.FirstOrDefault(x => x.ID == Settings.JobID);
        await base.OnActivated();
        await Task.CompletedTask;
    }

    [RelayCommand]
    private async Task SelectJob()
    {
        var job = await SelectionViewModel.SelectJob();
        // A null result leaves the current selection and the saved settings untouched.
        if (job != null)
        {
            // The ID is written to Settings before saving, so the next OnActivated restores this
            // job.
            Settings.JobID = job.ID;
            SelectedJob = job;
            ObmeLor.Configuration.LocalConfiguration.Save(Settings);
        }
    }
    
    private void Scanner_Tapped()
    {
        // The callback sets the scanner's mode to Setout.
        Navigation.Navigate<ScannerViewModel>(model => model.Mode = ScannerMode.Setout);
    }
    
    /// <summary>
    /// Generated hook run when SelectedJob changes: tiles can be used only while a job is selected.
    /// </summary>
    partial void OnSelectedJobChanged(JobShell? value)
    {
        foreach(var module in Modules.Items)
            module.IsEnabled = value != null;
    }
   
}
