/*
 * A view model that lists the current user's leave requests, using Repositories.Me as the
 * employee. It also loads the digital forms attached to those requests and the forms that apply to
 * them. Model holds the requests and Forms holds the filled-in forms. DigitalForms and
 * Repositories.MyActivities supply the choices for the add menu. Each request's OpenForms count is
 * kept in step when a form is created or its completion changes, and FilterShell uses that count
 * to split requests between the open tab and the other tabs.
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Selnoto.Classes;
using ObmeLor.Avalonia;
using ObmeLor.Avalonia.Components;
using ObmeLor.Core;
using PRS.Avalonia.DigitalForms;

namespace PRS.Avalonia.Modules.MyHR;

public partial class MyHRLeaveRequestsViewModel : ModuleViewModel
{
    public override string Title => "Leave Requests";

    [ObservableProperty] private LeaveRequestModel _model;

    [ObservableProperty] private LeaveRequestFormModel _forms;

    [ObservableProperty] private DigitalFormModel _digitalForms;

    [ObservableProperty] private int _selectedTab;

    /// <summary>
    /// Re-runs the search so the list reflects the new tab, since FilterShell depends on
    /// SelectedTab.
    /// </summary>
    partial void OnSelectedTabChanged(int value)
    {
        Model.Search();
    }

    public MyHRLeaveRequestsViewModel()
    {
        PrimaryMenu.Add(new AvaloniaMenuItem(Images.plus, AddMenu, null));
        // Only requests for this employee whose PublicHoliday ID is Guid.Empty are loaded.
        Model = new LeaveRequestModel(DataAccess, () => FilterBuilder
                .IsEqualTo(FilterBuilder.IsEqualTo(Filter<LeaveRequest>.Where(x => x.Employee.ID), Repositories.Me.ID)
                    .And(x => x.PublicHoliday.ID), Guid.Empty), () => DefaultCacheFileName<LeaveRequestShell>())
        {
        };
        // Forms are filtered through their parent request's employee, so only this user's forms
        // are loaded.
        Forms = new LeaveRequestFormModel(DataAccess,
            () => FilterBuilder.IsEqualTo(Filter<LeaveRequestForm>.Where(x => x.Parent.Employee.ID)!, Repositories.Me.ID),
            () => DefaultCacheFileName<LeaveRequestFormShell>());
        DigitalForms = Repositories.DigitalForms();
    }

    protected override async Task<TimeSpan> OnRefresh()
    {
        // All four sources are refreshed concurrently, and the refresh finishes only when every
        // one has completed.
        await Task.WhenAll(
            Model.RefreshAsync(),
            Forms.RefreshAsync(),
            DigitalForms.RefreshAsync(),
            Repositories.MyActivities.RefreshAsync()
        );
        return TimeSpan.Zero;
    }

    private CoreMenu<IImage> AddMenu()
    {
        var menu = new CoreMenu<IImage>();
        // Digital forms for LeaveRequest take priority: if any exist, the menu lists only those.
        // Otherwise it lists leave activities that have forms. If there are no activities at all,
        // it returns null.
        var forms = DigitalForms!.Where(x => x.AppliesTo == nameof(LeaveRequest)).ToArray();
        if (forms.Length != 0)
        {
            foreach (var form in forms)
            {
                menu.AddItem(
                    form.Description,
                    () => AddForm(form),
                    null
                );
            }

            return menu;
        }

        if (Repositories.MyActivities.Any())
        {
            foreach (var activity in Repositories.MyActivities.Items)
                if (activity.IsLeave && activity.Forms.Any())
                {
                    menu.AddItem(
                        activity.Description,
                        () => AddLeave(activity),
                        null
                    );
                }

            return menu;
        }


        return null!;
    }

    public bool FilterShell(IShell shell)
    {
        if (shell is not LeaveRequestShell leaveRequestShell)
            return false;
        // A request is open while it has uncompleted forms or its end has not passed. For example,
        // To is today and ToTime is 23:59:59, so the request stays open until midnight.
        var isOpen = leaveRequestShell.OpenForms != 0 ||
                     leaveRequestShell.To + leaveRequestShell.ToTime >= DateTime.Now;
        // Tab 0 shows open requests, and any other tab shows closed ones.
        return (SelectedTab == 0) == isOpen;
    }

    private Task<bool> AddForm(DigitalFormShell digitalForm)
    {
        var request = Model.CreateItem();
        request.Entity.Employee.CopyFrom(Repositories.Me.Entity);
        var form = Forms.CreateItem();
        form.FormID = digitalForm.ID;
        form.FormCode = digitalForm.Code;
        form.FormDescription = digitalForm.Description;
        form.FormDescriptionExpression = digitalForm.DescriptionExpression;
        DigitalFormsHostViewModel<LeaveRequestFormModel, LeaveRequestFormShell, LeaveRequest, LeaveRequestLink,
            LeaveRequestForm>.EditForm(Forms, form, request, () =>
        {
            // A new form counts as open unless it was already completed when the editor closed.
            request.Entity.OpenForms += form.Completed == DateTime.MinValue ? 1 : 0;
            request.SyncRow();
        });
        return Task.FromResult(true);
    }

    private Task<bool> AddLeave(ActivityShell activity)
    {
        var request = Model.CreateItem();
        request.From = DateTime.Today;
        request.FromTime = TimeSpan.Zero;
        request.To = DateTime.Today;
        // 24 hours minus one second gives 23:59:59, so the default request covers the whole day.
        request.ToTime = TimeSpan.FromDays(1).Subtract(TimeSpan.FromSeconds(1));
        request.EmployeeID = Repositories.Me.ID;
        request.TypeID = activity.ID;
        request.TypeDescription = activity.Description;
        Navigation.Navigate<MyHRLeaveRequestsEditViewModel>(model => { model.Shell = request; });
        return Task.FromResult(true);
    }

    [RelayCommand]
    private void LeaveRequestClicked(LeaveRequestShell shell)
    {
        // Only the first form linked to the request is opened, if it has any.
        var form = Forms.FirstOrDefault(x => x.ParentID == shell.ID);
        if (form is not null)
        {
            // Completion is recorded before editing so the callback can tell whether it changed.
            // OpenForms then moves by exactly one in the matching direction, or not at all.
            var completed = form.Completed != DateTime.MinValue;
            DigitalFormsHostViewModel<LeaveRequestFormModel, LeaveRequestFormShell, LeaveRequest, LeaveRequestLink,
                LeaveRequestForm>.EditForm(Forms, form, shell, () =>
            {
                var newCompleted = form.Completed != DateTime.MinValue;
                if (newCompleted && !completed)
                {
                    shell.Entity.OpenForms--;
                    shell.SyncRow();
                }
                else if (!newCompleted && completed)
                {
                    shell.Entity.OpenForms++;
                    shell.SyncRow();
                }
            });
        }
        else
        {
            // A request without a form opens the plain edit view instead.
            Navigation.Navigate<MyHRLeaveRequestsEditViewModel>(model => { model.Shell = shell; });
        }
    }
}
