/*
 * Shows the current user's notifications in two lists, lets the user dismiss or add notifications,
 * and opens the record a notification points to. The unread list holds notifications whose Closed
 * value equals DateTime.MinValue, and the history list holds all of them; both are filtered by the
 * employee ID of Repositories.Me. Changing the selected tab reloads only that tab's list, while a
 * module refresh reloads both. Dismissing stamps Closed, saves the shell, and then drops it from
 * the unread list. Clicking a notification looks up the target entity by loading every record of
 * its type and matching on ID. It then opens an editor page, or for form entities it also loads
 * the form's parent and hands both to the digital forms host.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Selnoto.Classes;
using ObmeLor.Avalonia;
using ObmeLor.Avalonia.Components;
using static ObmeLor.Avalonia.Navigation;
using ObmeLor.Core;
using PRS.Avalonia.DigitalForms;
using PRS.Avalonia.Modules.MyHR;

namespace PRS.Avalonia.Modules;

public partial class NotificationsViewModel : ModuleViewModel
{
    public override string Title => "Notifications";

    /// <summary>
    /// List backing the first tab (SelectedTab 0); it is also the model that AddNotification asks
    /// for a new shell.
    /// </summary>
    [ObservableProperty] 
    private NotificationModel _notificationsUnread;
    
    /// <summary>
    /// List backing the second tab (SelectedTab 1); Dismiss does not touch it, so it changes only
    /// when it is refreshed.
    /// </summary>
    [ObservableProperty]
    private NotificationModel _notificationsHistory;

    /// <summary>
    /// Tab index bound to the view; only 0 and 1 trigger a reload, and any other value changes
    /// nothing.
    /// </summary>
    [ObservableProperty] private int _selectedTab;
    
    /// <summary>
    /// Generated-property hook that the toolkit calls after the value is stored, so SelectedTab
    /// already holds the new index here and equals value.
    /// </summary>
    partial void OnSelectedTabChanged(int value)
    {
        if(SelectedTab == 0){
            NotificationsUnread.Refresh(true);
        } else if(SelectedTab == 1){
            NotificationsHistory.Refresh(true);
        }
    }

    public NotificationsViewModel()
    {
        // Filters are passed as delegates, so Repositories.Me.ID is read each time the model
        // builds its filter, not once here. The unread filter ANDs the employee match with Closed
        // == DateTime.MinValue, which means never closed.
        NotificationsUnread = new NotificationModel(DataAccess, () => FilterBuilder.IsEqualTo<Notification, DateTime>(
            FilterBuilder.IsEqualTo<Notification, Guid>(Filter<Notification>.Where(x => x.Employee.ID), Repositories.Me.ID)
                .And(x => x.Closed), DateTime.MinValue));
        // History uses only the employee match, so it includes both closed and unclosed
        // notifications.
        NotificationsHistory = new NotificationModel(DataAccess, () => FilterBuilder.IsEqualTo<Notification, Guid>(Filter<Notification>.Where(x => x.Employee.ID), Repositories.Me.ID));

        // Adds a plus button to the module's primary menu that runs AddNotification.
        PrimaryMenu.Add(new AvaloniaMenuItem(Images.plus, AddNotification));
    }

    private void AddNotification()
    {
        // The new shell is created by the unread model and is not saved here; it is handed to the
        // add page through its Shell property.
        var shell = NotificationsUnread.CreateItem();
        Navigate<AddNotificationsViewModel>(x => x.Shell = shell);
    }

    /// <summary>
    /// The awaits run in sequence, so the history reload starts only after the unread reload
    /// completes.
    /// </summary>
    protected override async Task<TimeSpan> OnRefresh()
    {
        await NotificationsUnread.RefreshAsync(true);
        await NotificationsHistory.RefreshAsync(true);
        return TimeSpan.Zero;
    }

    /// <summary>
    /// The toolkit generates an async DismissCommand from this method; the view passes the clicked
    /// shell as the parameter.
    /// </summary>
    [RelayCommand]
    private async Task Dismiss(NotificationShell shell)
    {
        // Uses local time, and any value other than DateTime.MinValue takes the notification out
        // of the unread filter on its next reload.
        shell.Closed = DateTime.Now;
        // Saved before the list is changed, so if SaveAsync throws, the item stays in the unread
        // list.
        await shell.SaveAsync("Closed On Mobile Device");
        // Removes the item from the unread list in place rather than reloading it, so it vanishes
        // at once without a server round trip.
        NotificationsUnread.DeleteItem(shell);
    }

    [RelayCommand]
    private async Task NotificationClicked(NotificationShell shell)
    {
        // Shows the progress indicator while the target record is fetched, since each branch of
        // NavigateToPage awaits one or two full reloads.
        ProgressVisible = true;
        await NavigateToPage(shell);
        ProgressVisible = false;
    }

    /// <summary>
    /// Dispatches on shell.EntityType by comparing it with CoreUtils.EntityName of each supported
    /// type in turn. A type that matches no branch does nothing, and a record that is not found
    /// ends the method without navigating or any message.
    /// </summary>
    private async Task NavigateToPage(NotificationShell shell)
    {
        if (shell.EntityType == CoreUtils.EntityName(typeof(Kanban)))
        {
            // Kanban Notification
            var model = new KanbanModel(DataAccess, () => new Filter<Kanban>().All());
            // Loads every Kanban, because the filter is All(), and then searches the results in
            // memory for the notification's EntityID.
            await model.RefreshAsync(true);
            var kanban = model.FirstOrDefault(x => x.ID == shell.EntityID);
            if (kanban == null)
                return;
            // TaskEditViewModel receives the loaded shell through its Shell property.
            Navigate<TaskEditViewModel>(x => x.Shell = kanban);
        }
        else if (shell.EntityType == CoreUtils.EntityName(typeof(Delivery)))
        {
            // Delivery Notification
            var model = new DeliveryModel(DataAccess, () => new Filter<Delivery>().All());
            await model.RefreshAsync(true);
            var delivery = model.FirstOrDefault(x => x.ID == shell.EntityID);
            if (delivery == null)
                return;
            // DeliveryViewModel takes the shell through a Delivery property rather than Shell.
            Navigate<DeliveryViewModel>(x => x.Delivery = delivery);
        }
        else if (shell.EntityType == CoreUtils.EntityName(typeof(LeaveRequest)))
        {
            // Leave Request Notification
            var model = new LeaveRequestModel(DataAccess, () => new Filter<LeaveRequest>().All());
            await model.RefreshAsync(true);
            var leaveRequest = model.FirstOrDefault(x => x.ID == shell.EntityID);
            if (leaveRequest == null)
                return;
            // Opens the MyHR leave request editor with the matched leave request shell.
            Navigate<MyHRLeaveRequestsEditViewModel>(x => x.Shell = leaveRequest);
        }
        else if (shell.EntityType == CoreUtils.EntityName(typeof(AssignmentForm)))
        {
            // Form branches do two lookups: first the form by the notification's EntityID, then
            // the form's parent by the form's ParentID. If either is missing, the method returns.
            var model = new AssignmentFormModel(DataAccess, () => new Filter<AssignmentForm>().All());
            await model.RefreshAsync(true);
            var assignmentForm = model.FirstOrDefault(x => x.ID == shell.EntityID);
            if (assignmentForm == null)
                return;
            var assignmentModel = new AssignmentModel(DataAccess, () => new Filter<Assignment>().All());
            await assignmentModel.RefreshAsync(true);
            // The assignment is matched on assignmentForm.ParentID, not on the notification's ID.
            var assignment = assignmentModel.FirstOrDefault(x => x.ID == assignmentForm.ParentID);
            if (assignment == null)
                return;
            // EditForm is called statically with the form model, the form shell and the parent.
            // The type arguments are the form model, form shell, parent, link and form entity.
            DigitalFormsHostViewModel<AssignmentFormModel, AssignmentFormShell, Assignment, AssignmentLink, AssignmentForm>.EditForm(model, assignmentForm, assignment);
        }
        else if (shell.EntityType == CoreUtils.EntityName(typeof(DeliveryForm)))
        {
            // Same two-step lookup as the assignment form branch, with a delivery as the parent.
            var model = new DeliveryFormModel(DataAccess, () => new Filter<DeliveryForm>().All());
            await model.RefreshAsync(true);
            var deliveryForm = model.FirstOrDefault(x => x.ID == shell.EntityID);
            if (deliveryForm == null)
                return;
            var deliveryModel = new DeliveryModel(DataAccess, () => new Filter<Delivery>().All());
            await deliveryModel.RefreshAsync(true);
            var delivery = deliveryModel.FirstOrDefault(x => x.ID == deliveryForm.ParentID);
            if (delivery == null)
                return;
            // The form model that was just loaded is passed to the host together with the form and
            // its parent delivery.
            DigitalFormsHostViewModel<DeliveryFormModel, DeliveryFormShell, Delivery, DeliveryLink, DeliveryForm>.EditForm(model, deliveryForm, delivery);
        }
        else if (shell.EntityType == CoreUtils.EntityName(typeof(EmployeeForm)))
        {
            // Employee form: the parent is the employee found by the form's ParentID.
            var model = new EmployeeFormModel(DataAccess, () => new Filter<EmployeeForm>().All());
            await model.RefreshAsync(true);
            var employeeForm = model.FirstOrDefault(x => x.ID == shell.EntityID);
            if (employeeForm == null)
                return;
            var employeeModel = new EmployeeModel(DataAccess, () => new Filter<Employee>().All());
            await employeeModel.RefreshAsync(true);
            var employee = employeeModel.FirstOrDefault(x => x.ID == employeeForm.ParentID);
            if (employee == null)
                return;
            DigitalFormsHostViewModel<EmployeeFormModel, EmployeeFormShell, Employee, EmployeeLink, EmployeeForm>.EditForm(model, employeeForm, employee);
        }
        else if (shell.EntityType == CoreUtils.EntityName(typeof(JobForm)))
        {
            // Job form: the parent is the job found by the form's ParentID.
            var model = new JobFormModel(DataAccess, () => new Filter<JobForm>().All());
            await model.RefreshAsync(true);
            var jobForm = model.FirstOrDefault(x => x.ID == shell.EntityID);
            if (jobForm == null)
                return;
            var jobModel = new JobModel(DataAccess, () => new Filter<Job>().All());
            await jobModel.RefreshAsync(true);
            var job = jobModel.FirstOrDefault(x => x.ID == jobForm.ParentID);
            if (job == null)
                return;
            DigitalFormsHostViewModel<JobFormModel, JobFormShell, Job, JobLink, JobForm>.EditForm(model, jobForm, job);
        }
        else if (shell.EntityType == CoreUtils.EntityName(typeof(KanbanForm)))
        {
            // Kanban form: the parent is looked up with a second KanbanModel, separate from the
            // one in the Kanban branch.
            var model = new KanbanFormModel(DataAccess, () => new Filter<KanbanForm>().All());
            await model.RefreshAsync(true);
            var kanbanForm = model.FirstOrDefault(x => x.ID == shell.EntityID);
            if (kanbanForm == null)
                return;
            var kanbanModel = new KanbanModel(DataAccess, () => new Filter<Kanban>().All());
            await kanbanModel.RefreshAsync(true);
            var kanban = kanbanModel.FirstOrDefault(x => x.ID == kanbanForm.ParentID);
            if (kanban == null)
                return;
            DigitalFormsHostViewModel<KanbanFormModel, KanbanFormShell, Kanban, KanbanLink, KanbanForm>.EditForm(model, kanbanForm, kanban);
        }
        else if (shell.EntityType == CoreUtils.EntityName(typeof(LeaveRequestForm)))
        {
            // Leave request form: the parent leave request is found by ParentID rather than by
            // EntityID.
            var model = new LeaveRequestFormModel(DataAccess, () => new Filter<LeaveRequestForm>().All());
            await model.RefreshAsync(true);
            var leaveRequestForm = model.FirstOrDefault(x => x.ID == shell.EntityID);
            if (leaveRequestForm == null)
                return;
            var leaveRequestModel = new LeaveRequestModel(DataAccess, () => new Filter<LeaveRequest>().All());
            await leaveRequestModel.RefreshAsync(true);
            var leaveRequest = leaveRequestModel.FirstOrDefault(x => x.ID == leaveRequestForm.ParentID);
            if (leaveRequest == null)
                return;
            DigitalFormsHostViewModel<LeaveRequestFormModel, LeaveRequestFormShell, LeaveRequest, LeaveRequestLink, LeaveRequestForm>.EditForm(model, leaveRequestForm, leaveRequest);
        }
        else if (shell.EntityType == CoreUtils.EntityName(typeof(PurchaseOrderItemForm)))
        {
            // Purchase order item form: the parent is the purchase order item found by the form's
            // ParentID.
            var model = new PurchaseOrderItemFormModel(DataAccess, () => new Filter<PurchaseOrderItemForm>().All());
            await model.RefreshAsync(true);
            var purchaseOrderItemForm = model.FirstOrDefault(x => x.ID == shell.EntityID);
            if (purchaseOrderItemForm == null)
                return;
            var purchaseOrderItemModel = new PurchaseOrderItemModel(DataAccess, () => new Filter<PurchaseOrderItem>().All());
            await purchaseOrderItemModel.RefreshAsync(true);
            var purchaseOrderItem = purchaseOrderItemModel.FirstOrDefault(x => x.ID == purchaseOrderItemForm.ParentID);
            if (purchaseOrderItem == null)
                return;
            DigitalFormsHostViewModel<PurchaseOrderItemFormModel, PurchaseOrderItemFormShell, PurchaseOrderItem, PurchaseOrderItemLink, PurchaseOrderItemForm>.EditForm(model, purchaseOrderItemForm, purchaseOrderItem);
        }
        else if (shell.EntityType == CoreUtils.EntityName(typeof(QuoteForm)))
        {
            // Quote form: the parent is the quote found by the form's ParentID.
            var model = new QuoteFormModel(DataAccess, () => new Filter<QuoteForm>().All());
            await model.RefreshAsync(true);
            var quoteForm = model.FirstOrDefault(x => x.ID == shell.EntityID);
            if (quoteForm == null)
                return;
            var quoteModel = new QuoteModel(DataAccess, () => new Filter<Quote>().All());
            await quoteModel.RefreshAsync(true);
            var quote = quoteModel.FirstOrDefault(x => x.ID == quoteForm.ParentID);
            if (quote == null)
                return;
            DigitalFormsHostViewModel<QuoteFormModel, QuoteFormShell, Quote, QuoteLink, QuoteForm>.EditForm(model, quoteForm, quote);
        }
        else if (shell.EntityType == CoreUtils.EntityName(typeof(SetoutForm)))
        {
            // Setout form: the parent is the setout found by the form's ParentID.
            var model = new SetoutFormModel(DataAccess, () => new Filter<SetoutForm>().All());
            await model.RefreshAsync(true);
            var setoutForm = model.FirstOrDefault(x => x.ID == shell.EntityID);
            if (setoutForm == null)
                return;
            var setoutModel = new SetoutModel(DataAccess, () => new Filter<Setout>().All());
            await setoutModel.RefreshAsync(true);
            var setout = setoutModel.FirstOrDefault(x => x.ID == setoutForm.ParentID);
            if (setout == null)
                return;
            DigitalFormsHostViewModel<SetoutFormModel, SetoutFormShell, Setout, SetoutLink, SetoutForm>.EditForm(model, setoutForm, setout);
        }
        else if (shell.EntityType == CoreUtils.EntityName(typeof(StagingSetoutForm)))
        {
            // Staging setout form is the last supported type; an EntityType after this branch
            // falls through with no effect.
            var model = new StagingSetoutFormModel(DataAccess, () => new Filter<StagingSetoutForm>().All());
            await model.RefreshAsync(true);
            var stagingSetoutForm = model.FirstOrDefault(x => x.ID == shell.EntityID);
            if (stagingSetoutForm == null)
                return;
            var stagingSetoutModel = new StagingSetoutModel(DataAccess, () => new Filter<StagingSetout>().All());
            await stagingSetoutModel.RefreshAsync(true);
            var stagingSetout = stagingSetoutModel.FirstOrDefault(x => x.ID == stagingSetoutForm.ParentID);
            if (stagingSetout == null)
                return;
            // Opens the staging setout form in the digital forms host, with the staging setout as
            // its parent.
            DigitalFormsHostViewModel<StagingSetoutFormModel, StagingSetoutFormShell, StagingSetout, StagingSetoutLink, StagingSetoutForm>.EditForm(model, stagingSetoutForm, stagingSetout);
        }
    }
}
