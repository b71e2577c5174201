/*
 * Declares a partial module view and a view model that tracks the selected job, a job-selection
 * command, and the modules shown for that job.
 */
using Avalonia.Markup.Xaml;
using CommunityToolkit.Mvvm.Input;
using ObmeLor.Avalonia;
using ObmeLor.Avalonia.Components;
using ObmeLor.Core;
using PRSClasses;

namespace PRS.Avalonia.Modules;

public partial class SiteView : ModuleView
{
    
}

public partial class SiteViewModel : ModuleViewModelBase
{

    /// <summary>
    /// GetJobs is referenced through nameof, so that member must exist and a rename stays
    /// compile-checked.
    /// </summary>
    [ComboBoxColumn(nameof(GetJobs))] 
    public JobShell? SelectedJob { get; set; }

    public IAsyncRelayCommand? SelectJobCommand { get; }

    public AvaloniaModuleCollection? Modules { get; set; }
}
