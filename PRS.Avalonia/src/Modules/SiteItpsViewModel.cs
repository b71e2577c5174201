/*
 * Site page that lists a job's ITPs and their forms and refreshes both lists together. When an ITP
 * is selected it navigates to the forms page, handing over these same two models and the chosen
 * ITP's ID.
 */
using System;
using ObmeLor.Avalonia.Components;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Input;
using ObmeLor.Avalonia;


namespace PRS.Avalonia.Modules;

public partial class SiteItpsViewModel : SiteModuleViewModel
{
    [ObservableProperty] private JobITPModel _ITPs;
    [ObservableProperty] private JobITPFormModel _forms;

    public override string Title => $"{JobShell?.JobNumber}: {JobShell?.Name}";

    public SiteItpsViewModel()
    {
        // The filter and cache-name lambdas read JobShell when they are invoked, so models built
        // here still target whatever job is current at that moment.
        ITPs = new JobITPModel(DataAccess, () => JobITPModel.JobFilter(JobShell?.ID), () => DefaultCacheFileName<JobITPShell>(JobShell?.ID));
        Forms = new JobITPFormModel(DataAccess, () => JobITPFormModel.JobFilter(JobShell?.ID), () => DefaultCacheFileName<JobITPFormShell>(JobShell?.ID));
    }

    protected override async Task<TimeSpan> OnRefresh()
    {
        // Both refreshes start before the await and run side by side.
        Task<ICoreRepository>[] tasks = {ITPs.RefreshAsync(), Forms.RefreshAsync()};

        await Task.WhenAll(tasks);

        return TimeSpan.Zero;
    }

    [RelayCommand]
    private void SelectITP(JobITPShell itp)
    {
        Navigation.Navigate<SiteITPFormsViewModel>(x =>
        {
            x.ITPs = ITPs;
            x.Forms = Forms;
            x.ItpID = itp.ID;
        });
    }
}
