/*
 * Declares an empty partial view and a view model over a job's ITP records. The view model exposes
 * the records as ITPs and a command that receives the chosen record.
 */
using System.Reactive.Linq;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml;
using CommunityToolkit.Mvvm.Input;
using ObmeLor.Avalonia;
using ObmeLor.Avalonia.Components;

namespace PRS.Avalonia.Modules;

public partial class SiteItpsView : ModuleView
{
    
}
public class SiteItpsViewModel : SimpleModuleViewModelBase<JobITPModel, JobITPShell, PRSClasses.Job>
{

    public JobITPModel ITPs { get; set; }
    
    public IRelayCommand<JobITPShell>? SelectITPCommand { get; }
}
