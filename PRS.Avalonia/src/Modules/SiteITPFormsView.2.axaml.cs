/*
 * View model exposing a job's ITP forms, a command that receives the clicked form, and a tab
 * index.
 */
using Avalonia.Markup.Xaml;
using CommunityToolkit.Mvvm.Input;
using ObmeLor.Avalonia;
using ObmeLor.Core;
using PRSClasses;

namespace PRS.Avalonia.Modules;

public class SiteITPFormsViewModel : ModuleViewModelBase
{

    public JobITPFormModel Forms { get; set; }
    
    public IRelayCommand<JobITPFormShell>? FormClickedCommand { get; }
    
    /// <summary>
    /// This has no initializer, so it starts at the int default of 0.
    /// </summary>
    public int SelectedTab { get; set; }
}
