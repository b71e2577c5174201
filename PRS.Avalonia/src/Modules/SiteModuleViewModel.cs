/*
 * Abstract module view model base that adds one observable field for derived view models.
 */
using ObmeLor.Core;
using ObmeLor.Avalonia;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PRSClasses;

namespace PRS.Avalonia.Modules;

public abstract partial class SiteModuleViewModel : ModuleViewModel
{
    /// <summary>
    /// The MVVM toolkit generates a public JobShell property that raises change notifications from
    /// this field.
    /// </summary>
    [ObservableProperty] private JobShell _jobShell;
}
