/*
 * Hosts the My HR menu. The view model registers five submodules. On each refresh it reloads
 * alerts and qualifications, shows alert counts on the Qualifications and Digital Forms entries,
 * and disables every other entry while any blocking qualification is past its expiry plus grace
 * period.
 */
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using ObmeLor.Avalonia;
using ObmeLor.Avalonia.Components;

namespace PRS.Avalonia.Modules.MyHR;

public partial class MyHRView : UserControl
{
    public MyHRView()
    {
        InitializeComponent();
    }
}

public partial class MyHRViewModel : ModuleViewModel
{
    private readonly AvaloniaModule _digitalforms;
    private readonly AvaloniaModule _qualifications;
    
    public MyHRViewModel()
    {
        Modules = new AvaloniaModuleCollection();
        Modules.Add<MyHRDetailsViewModel>("My Details", "View or Update Personal Details", Images.person);

        _qualifications = Modules.Add<MyHRQualificationsViewModel>("Qualifications", "View or Update Qualifications and Tickets", Images.badge);
        _digitalforms = Modules.Add<MyHRDigitalFormsViewModel>("Digital Forms", "Complete and Lodge Digital Forms", Images.digitalform);
        
        Modules.Add<MyHRLeaveRequestsViewModel>("Leave Requests", "Manage Leave Requests", Images.holiday);
        Modules.Add<MyHRTimesheetsViewModel>("Timesheets", "View Current Timesheets", Images.clock);
    }

    public override string Title => "My HR";

    [ObservableProperty] private AvaloniaModuleCollection _modules;
    
    protected override async Task<TimeSpan> OnRefresh()
    {
        await Task.WhenAll(
            Repositories.MyAlerts.RefreshAsync(),
            Repositories.MyQualifications.RefreshAsync()
        );

        // Only positive counts are shown; a null or zero count gives an empty alert.
        _qualifications.Alert = Repositories.MyAlerts.FirstOrDefault()?.Qualifications is > 0 ? Repositories.MyAlerts.FirstOrDefault()?.Qualifications.ToString() : "";
        _digitalforms.Alert = Repositories.MyAlerts.FirstOrDefault()?.DigitalForms is > 0 ? Repositories.MyAlerts.FirstOrDefault()?.DigitalForms.ToString() : "";
        
        // Expiries of DateTime.MinValue are skipped. For example, an expiry on 1 March with a
        // 14-day grace period gives 15 March, which counts as blocking from 16 March onward.
        var blocking = Repositories.MyQualifications.Items.Count(x => x.IsBlocking && x.Expiry != DateTime.MinValue && x.Expiry.AddDays(x.GracePeriod) < DateTime.Today);

        foreach (var module in Modules.Items)
        {
            // Qualifications is always enabled, while every other module is enabled only when no
            // qualification is blocking.
            module.IsEnabled = module == _qualifications || blocking == 0;
        }
        
        return await base.OnRefresh();
    }
}
