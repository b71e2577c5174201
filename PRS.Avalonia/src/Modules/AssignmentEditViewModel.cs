using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Selnoto.Classes;
using DynamicData.Binding;
using ObmeLor.Avalonia;
using ObmeLor.Avalonia.Components;
using ObmeLor.Avalonia.Dialogs;
using ObmeLor.Core;
using PRS.Avalonia.Components;
using PRS.Avalonia.DigitalForms;

namespace PRS.Avalonia.Modules;

/// <summary>
/// Full page form view of a <see cref="AssignmentShell"/>, listing the assignment's
/// <see cref="AssignmentDocumentShell">documents</see>, <see cref="JobDocumentShell">job documents</see>
/// and <see cref="AssignmentFormShell">digital forms</see>.
/// </summary>
public partial class AssignmentEditViewModel : ModuleViewModel
{
    /// <summary>
    /// The <see cref="AssignmentShell"/> currently backing this view. Setting this value fires
    /// <see cref="AssignmentEditViewModel.OnShellChanged">OnShellChanged</see>.
    /// </summary>
    [ObservableProperty]
    public partial AssignmentShell Shell { get; set; }

    /// <summary>
    /// Collection of <see cref="AssignmentFormShell">digital forms</see> attached to this assignment.
    /// </summary>
    [ObservableProperty] public partial AssignmentFormModel Forms { get; set; }

    /// <summary>
    /// Collection of <see cref="AssignmentDocumentShell">documents</see> attached to this assignment.
    /// </summary>
    [ObservableProperty] public partial AssignmentDocumentModel Documents { get; set; }

    /// <summary>
    /// Collection of <see cref="JobDocumentShell">documents</see> related to this assignment (i.e., documents attached to the assignment's job).
    /// </summary>
    [ObservableProperty] public partial JobDocumentModel JobDocuments { get; set; }

    /// <summary>
    /// Collection of digital forms that may be attached to this assignment.
    /// </summary>
    [ObservableProperty] public partial DigitalFormModel DigitalForms { get; set; }

    /// <summary>
    /// Observable property reflecting whether the current <see cref="Shell">Assignment</see> may be completed or re-opened.
    /// This is true if the assignment has already been saved, and either has not yet been completed or the user may edit assignments.
    /// </summary>
    [ObservableProperty] [NotifyCanExecuteChangedFor(nameof(CompleteCommand))]
    public partial bool CanComplete { get; set; }

    /// <summary>
    /// Observable property reflecting whether the user may edit the bookings for the current assignment. This is true
    /// if the assignment has not been completed, and the user has the <see cref="CanEditAssignmentBookings"/>
    /// permission.
    /// </summary>
    [ObservableProperty]
    public partial bool CanEditBookings { get; set; }

    /// <summary>
    /// Observable property reflecting whether the user may edit the actuals for the current assignment. This is true
    /// if the assignment has not been completed, and the user has the <see cref="CanEditAssignmentActualTimes"/>
    /// permission.
    /// </summary>
    [ObservableProperty]
    public partial bool CanEditActual { get; set; }

    /// <summary>
    /// Observable property reflecting whether the current <see cref="Shell">Assignment</see> may be edited.
    /// This is true if the assignment has not been completed, and the user has <see cref="Assignment">edit permissions</see> for assignments.
    /// </summary>
    [ObservableProperty] [NotifyCanExecuteChangedFor(nameof(SelectJobCommand))] [NotifyCanExecuteChangedFor(nameof(SelectActivityCommand))] [NotifyCanExecuteChangedFor(nameof(SelectTaskCommand))]
    public partial bool CanEdit { get; set; }

    /// <summary>
    /// The completed or complete text, reflecting the current assignment status
    /// </summary>
    [ObservableProperty]
    public partial string CompletedText { get; set; } = "";

    /// <inheritdoc/>
    public override string Title => "Assignment Details";

    /// <summary>
    /// Observable property reflecting whether the current <see cref="AssignmentShell"/> has a valid map location and directions available
    /// </summary>
    [ObservableProperty]
    public partial bool HasMap { get; set; }

    /// <summary>
    /// Observable property holding a <see cref="Func{TResult}">callback</see> used to handle a request to take a photo for this assignment.
    /// </summary>
    [ObservableProperty]
    public partial Func<Task>? TakePhotoAction { get; set; }

    /// <summary>
    /// Observable property holding a <see cref="Func{TResult}">callback</see> used to handle a request to browse the image library to select a photo
    /// to attach to this assignment
    /// </summary>
    [ObservableProperty]
    public partial Func<Task>? BrowseLibraryAction { get; set; }

    /// <summary>
    /// Observable property holding the index of the currently selected tab, which controls which menu buttons are visible.
    /// </summary>
    [ObservableProperty]
    public partial int SelectedTab { get; set; }
    
    /// <summary>
    /// Managed <see cref="AvaloniaMenuItem"/> for handling saving the current <see cref="Shell">assignment shell</see>
    /// </summary>
    private AvaloniaMenuItem SaveButton;
    /// <summary>
    /// Managed <see cref="AvaloniaMenuItem"/> for handling navigation to the <see cref="AssignmentShell">assignment site's</see> location
    /// </summary>
    private AvaloniaMenuItem DirectionsButton;
    /// <summary>
    /// Managed <see cref="AvaloniaMenuItem"/> for selecting how an image is to be added to the <see cref="AssignmentShell">assignment</see>
    /// </summary>
    private AvaloniaMenuItem ImageMenuButton;
    /// <summary>
    /// Managed <see cref="AvaloniaMenuItem"/> for adding a <see cref="DigitalFormShell">digital form</see> to the <see cref="AssignmentShell">assignment</see>
    /// </summary>
    private AvaloniaMenuItem NewFormButton;

    /// <summary>
    /// Instantiates a model for <see cref="AssignmentShell"/>. Sets up the menu buttons and the document and form models.
    /// </summary>
    public AssignmentEditViewModel()
    {
        // Initialise menu items and subview models

        SaveButton = new AvaloniaMenuItem(Images.save, Save) { IsVisible = false };
        DirectionsButton = new AvaloniaMenuItem(Images.map, Directions) { IsVisible = false };
        ImageMenuButton = new AvaloniaMenuItem(Images.plus, () =>
            {
                // The image menu is built each time the button is pressed.
                var menu = new CoreMenu<IImage>();
                menu.AddItem("Take Photo", TakePhoto, null);
                menu.AddItem("Browse Library", BrowseLibrary, null);
                return menu;
            }, null)
            { IsVisible = false};
        NewFormButton = new AvaloniaMenuItem(Images.plus, NewForm) { IsVisible = false };

        // The buttons are added once here. Their IsVisible flags are then driven entirely by
        // UpdateEnabled.
        PrimaryMenu.Add(SaveButton);
        PrimaryMenu.Add(DirectionsButton);
        PrimaryMenu.Add(ImageMenuButton);
        PrimaryMenu.Add(NewFormButton);

        // The filter and cache-name lambdas are evaluated on each refresh, so they follow whatever
        // Shell is current. With no shell, the filter compares against CoreUtils.FullGuid instead
        // of a null ID.
        Documents = new AssignmentDocumentModel(DataAccess, () => FilterBuilder.IsEqualTo<AssignmentDocument, Guid>(Filter<AssignmentDocument>.Where(x => x.Entity.ID), Shell?.ID ?? CoreUtils.FullGuid), () => DefaultCacheFileName<AssignmentDocumentShell>(Shell?.ID));
        Forms = new AssignmentFormModel(DataAccess, () => FilterBuilder.IsEqualTo<AssignmentForm, Guid>(Filter<AssignmentForm>.Where(x => x.Parent.ID), Shell?.ID ?? CoreUtils.FullGuid), () => DefaultCacheFileName<AssignmentFormShell>(Shell?.ID));
        // Job documents are keyed on the assignment's JobID, so a new job selection shows up only
        // after the next refresh.
        JobDocuments = new JobDocumentModel(DataAccess, () => FilterBuilder.IsEqualTo<JobDocument, Guid>(Filter<JobDocument>.Where(x => x.Entity.ID), Shell?.JobID ?? CoreUtils.FullGuid), () => DefaultCacheFileName<JobDocumentShell>(Shell?.JobID));
        DigitalForms = Repositories.DigitalForms();
    }

    /// <summary>
    /// Updates the title and starts watching the new <see cref="AssignmentShell"/> for changes.
    /// </summary>
    partial void OnShellChanged(AssignmentShell value)
    {
        // An empty ID marks a shell that has not been saved yet, so it is titled as new instead of
        // by number.
        UpdateTitle(value.ID == Guid.Empty ? "New Assignment" : $"Assignment {value.Number}");
        if (value != null)
            value.WhenAnyPropertyChanged().Subscribe(shell => Changed());
        Changed();
    }

    partial void OnHasMapChanged(bool value)
    {
        // Directions visibility depends on HasMap, so the button state is recomputed when it
        // changes.
        Changed();
    }

    partial void OnSelectedTabChanged(int value)
    {
        Changed();
    }

    /// <summary>
    /// Opens driving directions to the current <see cref="AssignmentShell">assignment's</see> location in the external mapping application of the operating system. Always returns true.
    /// </summary>
    /// <returns>true</returns>
    private async Task<bool> Directions()
    {
        // Directions are built from the shell's stored latitude and longitude.
        var location = new Microsoft.Maui.Devices.Sensors.Location(Shell.Latitude, Shell.Longitude);
        var options = new Microsoft.Maui.ApplicationModel.MapLaunchOptions { NavigationMode = Microsoft.Maui.ApplicationModel.NavigationMode.Driving };

        // The menu handler always reports success, whatever the map launch does.
        await Microsoft.Maui.ApplicationModel.Map.OpenAsync(location, options);
        return true;
    }

    /// <inheritdoc/>
    protected override async Task<TimeSpan> OnRefresh()
    {
        // All three lists are refreshed in parallel with force set to true, and the button state
        // is recomputed only after every refresh has finished.
        await Task.WhenAll(Documents.RefreshAsync(true), JobDocuments.RefreshAsync(true), Forms.RefreshAsync(true));
        // UpdateEnabled sets bound properties and menu visibility, so it is marshalled back to the
        // UI thread after the background refreshes.
        await Dispatcher.UIThread.InvokeAsync(() => UpdateEnabled());
        return TimeSpan.Zero;
    }

    /// <summary>
    /// Sets the values of the properties declared in the UI thread:
    /// <list type="bullet">
    ///     <item><description><see cref="CompletedText"/>;</description></item>
    ///     <item><description><see cref="CanEdit"/>;</description></item>
    ///     <item><description><see cref="CanEditBookings"/>;</description></item>
    ///     <item><description><see cref="CanEditActual"/>;</description></item>
    ///     <item><description><see cref="CanComplete"/>.</description></item>
    /// </list>
    /// </summary>
    private void UpdateEnabled()
    {
        // True while the assignment is still open, i.e. its completed date is unset
        var isCompleted = Shell.Completed == DateTime.MinValue;
        // An open assignment shows "Complete". A completed one shows "Re-open" to users who may
        // edit assignments, and otherwise shows the completion date, e.g. "Completed 05/03/24".
        CompletedText = isCompleted ? "Complete" :
            Security.CanEdit<Assignment>() ? "Re-open" : $"Completed {Shell.Completed:dd/MM/yy}";
        
        // Edit allowed if the assignment is open and the user is allowed to edit assignments
        CanEdit = isCompleted && Security.CanEdit<Assignment>();
        
        // Can only edit bookings if the assignment is open and the user is allowed to edit bookings
        CanEditBookings = isCompleted && Security.IsAllowed<CanEditAssignmentBookings>();
        // Can only edit actuals if the assignment is open and the user is allowed to edit actuals
        CanEditActual = isCompleted && Security.IsAllowed<CanEditAssignmentActualTimes>();
        
        // Can only complete (or re-open) the assignment if it is open or the user may edit it, and it already exists on the server
        CanComplete = (isCompleted || Security.CanEdit<Assignment>()) && Shell.ID != Guid.Empty;

        // A shell with an empty ID has never been saved, so it counts as changed just like a shell
        // with pending edits.
        var changed = Shell.ID == Guid.Empty || Shell.IsChanged();
        
        // Save shows only while there are unsaved changes. Every other action button stays hidden
        // until the shell is saved.
        SaveButton.IsVisible = changed;
        // Each action button belongs to one tab index (1 = directions, 3 = images, 4 = forms). The
        // SelectedTab change handler re-runs this method when the user switches tabs.
        DirectionsButton.IsVisible = HasMap && !changed && SelectedTab == 1;
        // Images and forms can only be added while the assignment is open.
        ImageMenuButton.IsVisible = isCompleted && !changed && SelectedTab == 3;
        NewFormButton.IsVisible = isCompleted && !changed && SelectedTab == 4;
    }

    /// <inheritdoc/>
    public override bool OnBackButtonPressed()
    {
        // Leaving the view goes through ConfirmChanges for the current shell, and its result
        // decides whether the back navigation proceeds.
        return ConfirmChanges(Shell);
    }

    /// <summary>
    /// While false, Changed does nothing. It is only cleared around the re-open assignment in
    /// Complete.
    /// </summary>
    private bool _observing = true;

    /// <summary>
    /// Called when something changes
    /// </summary>
    public void Changed()
    {
        if (_observing == false)
            return;
        
        UpdateEnabled();
    }
    
    /// <summary>
    /// Handles a request to take a photo for this assignment by calling the <see cref="TakePhotoAction"/> <see cref="Func{TResult}">callback</see>, if set.
    /// </summary>
    /// <returns>true</returns>
    private async Task<bool> TakePhoto()
    {
        // When no callback has been assigned, the menu item does nothing and still returns true.
        if (TakePhotoAction != null)
        {
            await TakePhotoAction();
        }
        return true;
    }
    
    /// <summary>
    /// Handles a request to pick an image from the library by calling the <see cref="BrowseLibraryAction"/> <see cref="Func{TResult}">callback</see>, if set.
    /// </summary>
    /// <returns>true</returns>
    private async Task<bool> BrowseLibrary()
    {
        // When no callback has been assigned, the menu item does nothing and still returns true.
        if (BrowseLibraryAction != null)
        {
            await BrowseLibraryAction();
        }
        return true;
    }
    
    /// <summary>
    /// Asks the user to select a form to add to this assignment, creates a new <see cref="AssignmentFormShell"/> for it
    /// and opens it for editing.
    /// </summary>
    /// <returns>true</returns>
    private async Task<bool> NewForm()
    {
        // A cancelled selection returns null and nothing is created.
        var model = await FormsList.SelectForm<AssignmentForm, Assignment, AssignmentLink>(DigitalForms);
        if (model == null)
            return true;
        // Forms.CreateItem supplies the new form shell, which is filled in with the chosen form's
        // details before it is opened for editing.
        var shell = Forms.CreateItem();
        
        shell.FormID = model.ID;
        shell.FormCode = model.Code;
        shell.FormDescription = model.Description;
        shell.FormDescriptionExpression = model.DescriptionExpression;
            
        // The new form is opened through the same editor that FormClicked uses.
        DigitalFormsHostViewModel<AssignmentFormModel, AssignmentFormShell, Assignment, AssignmentLink, AssignmentForm>.EditForm(
            Forms, shell, Shell, null);

        return true;
    }

    /// <summary>
    /// Save the current <see cref="AssignmentShell">assignment</see>
    /// </summary>
    /// <returns>true</returns>
    private async Task<bool> Save()
    {
        Shell.Save("Saved on Mobile Device");
        // Only the forms are force-refreshed after saving. Documents and job documents use a
        // non-forced refresh.
        await Task.WhenAll(Documents.RefreshAsync(false), JobDocuments.RefreshAsync(false), Forms.RefreshAsync(true));
        Changed();
        return true;
    }
    
    /// <summary>
    /// Function to handle selecting a job for the assignment, if available
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanEdit))]
    private async Task SelectJob()
    {
        var selectedJob = await SelectionViewModel.SelectJob();
        if (selectedJob == null)
            return;
        
        Shell.JobID = selectedJob.ID;
        Shell.JobNumber = selectedJob.JobNumber;
        Shell.JobName = selectedJob.Name;
        // The job's location is copied onto the assignment, so directions point to the newly
        // selected job's site.
        Shell.Latitude = selectedJob.Location.Latitude;
        Shell.Longitude = selectedJob.Location.Longitude;
    }

    /// <summary>
    /// Handles selecting a task to associate with the current <see cref="AssignmentShell">assignment</see>, chosen from the open
    /// tasks subscribed to by the assignment's <see cref="AssignmentShell.EmployeeID">employee</see>.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanEdit))]
    private async Task SelectTask()
    {
        // Lists tasks whose Closed date equals DateTime.MinValue, i.e. tasks still open, and whose
        // ID appears in a KanbanSubscriber row for the assignment's employee. The filter lambda
        // reads Shell.EmployeeID each time the model refreshes.
        var taskModel = new KanbanModel(DataAccess, () => FilterBuilder.IsEqualTo<Kanban, DateTime>(Filter<Kanban>.Where(x => x.ID).InQuery<Kanban, Guid, KanbanSubscriber>(FilterBuilder.IsEqualTo<KanbanSubscriber, Guid>(Filter<KanbanSubscriber>.Where(x => x.Employee.ID), Shell.EmployeeID), x => x.Kanban.ID).And(x=>x.Closed), DateTime.MinValue));
        var selected = await SelectionViewModel.ExecutePopup<KanbanShell>(model =>
        {
            model.Columns.BeginUpdate()
                .Add(new AvaloniaDataGridIntegerColumn<KanbanShell>()
                {
                    Column = x => x.Number,
                    Caption = "#",
                    Width = GridLength.Auto,
                    Format = "D"
                })
                .Add(new AvaloniaDataGridTextColumn<KanbanShell>
                {
                    Column = x => x.Title,
                    Caption = "Task",
                    Width = GridLength.Star,
                    Alignment = TextAlignment.Start
                })
                .EndUpdate();

            // The popup offers the same named filters that the task model exposes, skipping any
            // without a name.
            model.AddFilters(taskModel.AvailableFilters.Select(x => x.Name).NotNull());
        }, 
            (args) =>
            {
                // The filter picked in the popup is applied to the task model before it reloads.
                // The Force flag is passed through unchanged.
                taskModel.SelectFilter(args.Filter);
                return taskModel.Refresh(args.Force);
            }, true);
        // The popup may return several rows, but only the first selected task is used. A cancelled
        // or empty selection leaves the shell unchanged.
        var taskShell = selected?.FirstOrDefault();
        if (taskShell == null)
            return;
        
        Shell.TaskID = taskShell.ID;
        Shell.TaskNumber = taskShell.Number;
        Shell.TaskName = taskShell.Title;
    }
    
    /// <summary>
    /// Handles selecting a non-leave <see cref="ActivityShell">activity</see> for the assignment. Sets the <see cref="AssignmentShell.ActivityID"/>,
    /// <see cref="AssignmentShell.ActivityCode"/>, and <see cref="AssignmentShell.ActivityDescription"/> properties.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanEdit))]
    private async Task SelectActivity()
    {
        // Leave activities are excluded from the choices.
        var selectedActivity = await SelectionViewModel.SelectActivity(x => !x.IsLeave);
        if (selectedActivity == null)
            return;
        
        Shell.ActivityID = selectedActivity.ID;
        Shell.ActivityCode = selectedActivity.Code;
        Shell.ActivityDescription = selectedActivity.Description;
    }
    
    /// <summary>
    /// Handle completing or re-opening the selected assignment. A completed assignment is re-opened and saved. Otherwise,
    /// all forms must be finished; after confirmation the <see cref="AssignmentShell.Completed"/> field is set to now,
    /// the assignment is saved and the view navigates back.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanComplete))]
    private async Task Complete()
    {
        if (Shell.IsCompleted)
        {
            // Suppress Changed while the completed date is cleared, so UpdateEnabled does not
            // react before the re-open has been saved. Changed is called once the save finishes.
            _observing = false;
            Shell.Completed = DateTime.MinValue;
            _observing = true;
            // The shell is saved after _observing is restored, and Changed then recomputes the
            // buttons for the re-opened state.
            await Shell.SaveAsync("Re-opened on mobile device");
            Changed();
        }
        else
        {
            // Completion is blocked while any attached form has an empty Completed value.
            if (Forms.Items.Any(x => x.Completed.IsEmpty()))
            {
                // require all forms be finished to complete the task
                await MessageDialog.ShowMessage(
                    "Please finish all open forms before completing this assignment.");
                return;
            }

            // The assignment is left untouched if the user answers no.
            if (await MessageDialog.ShowYesNo($"Complete Assignment?"))
            {
                // Completing sets the completed date to the device's local time. After saving, the
                // view closes and no further state update is made here.
                Shell.Completed = DateTime.Now;
                await Shell.SaveAsync("Completed on Mobile Device");
                Navigation.Back();
            }
        }
    }

    /// <summary>
    /// Handle opening a form from the <see cref="AssignmentShell">assignment</see> for editing.
    /// </summary>
    /// <param name="shell">The <see cref="AssignmentFormShell"/> on which the user has clicked</param>
    [RelayCommand]
    private void FormClicked(AssignmentFormShell shell)
    {
        DigitalFormsHostViewModel<AssignmentFormModel, AssignmentFormShell, Assignment, AssignmentLink, AssignmentForm>.EditForm(
            Forms, shell, Shell, null);
    }
}
