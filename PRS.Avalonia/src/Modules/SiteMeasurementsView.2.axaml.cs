/*
 * View model exposing a job's setout forms, an asynchronous command that receives the clicked
 * form, and a tab index.
 */
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml;
using CommunityToolkit.Mvvm.Input;
using ObmeLor.Avalonia;
using ObmeLor.Core;
using PRSClasses;

namespace PRS.Avalonia.Modules;

public class SiteMeasurementsViewModel : ModuleViewModelBase
{

    public SetoutFormModel Forms { get; set; }
    
    /// <summary>
    /// Async, so the handler it wraps can await work.
    /// </summary>
    public IAsyncRelayCommand<SetoutFormShell>? FormClickedCommand { get; }
    
    /// <summary>
    /// Starts on tab 0.
    /// </summary>
    public int SelectedTab { get; set; } = 0;
}
