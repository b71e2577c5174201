/*
 * View model exposing a job's forms, a command that receives the clicked form, and the selected
 * tab index.
 */
using Avalonia.Markup.Xaml;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.Input;
using ObmeLor.Avalonia;
using ObmeLor.Core;
using PRSClasses;

namespace PRS.Avalonia.Modules;

public class SiteFormsViewModel : ModuleViewModelBase
{

    public JobFormModel Forms { get; set; }
    
    public IRelayCommand<JobFormShell>? FormClickedCommand { get; }
    

    /// <summary>
    /// Starts on the first tab, index 0.
    /// </summary>
    public int SelectedTab { get; set; } = 0;
    
}
