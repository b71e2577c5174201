/*
 * Shows a job's deliveries as two lists, not yet delivered and delivered, each loaded by its own
 * model with a filter and cache file keyed by the current job. Refresh reloads both before the
 * base refresh, and picking a delivery opens its detail view.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Selnoto.Classes;
using ObmeLor.Avalonia;
using ObmeLor.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace PRS.Avalonia.Modules;

public partial class SiteDeliveriesViewModel : SiteModuleViewModel
{
    public override string Title => "Site Deliveries";
    
    [ObservableProperty]
    private DeliveryModel _current;
    [ObservableProperty]
    private DeliveryModel _completed;
    
    public SiteDeliveriesViewModel()
    {
        // A Delivered value of DateTime.MinValue marks a pending delivery. The filter and cache
        // name are lambdas, so JobShell is read each time they run; with no job, Guid.Empty is
        // used.
        Current = new DeliveryModel(DataAccess, () => Filter<Delivery>.Where(x => x.Job.ID).IsEqualTo(JobShell?.ID ?? Guid.Empty).And(x => x.Delivered).IsEqualTo(DateTime.MinValue), () => DefaultCacheFileName<DeliveryShell>(JobShell?.ID ?? Guid.Empty, "current"));
        Completed = new DeliveryModel(DataAccess, () => Filter<Delivery>.Where(x => x.Job.ID).IsEqualTo(JobShell?.ID ?? Guid.Empty).And(x => x.Delivered).IsNotEqualTo(DateTime.MinValue), () => DefaultCacheFileName<DeliveryShell>(JobShell?.ID ?? Guid.Empty, "completed"));
    }
    
    protected override async Task<TimeSpan> OnRefresh()
    {
        await Current.RefreshAsync(false);
        await Completed.RefreshAsync(false);

        return await base.OnRefresh();
    }
    
    [RelayCommand]
    private void SelectDelivery(DeliveryShell? shell)
    {
        // The chosen shell, which may be null, is handed to the new DeliveryViewModel.
        Navigation.Navigate<DeliveryViewModel>(model => model.Delivery = shell);
    }
}
