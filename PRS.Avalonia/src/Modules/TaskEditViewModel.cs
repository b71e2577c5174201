/*
 * Drives the editing page for one task shell. It keeps a plain-text copy of the shell's
 * description, loads document and form lists filtered by the shell's ID, and puts four
 * primary-menu buttons on the page whose visibility Changed recomputes. Assigning Shell subscribes
 * to its property changes, so every edit, like every tab switch, re-runs Changed. Select commands
 * open popups and write the picked job, type, employee, manager or status onto Shell. Save writes
 * the description back, saves the shell, then reloads the lists and description. Shell has to be
 * set before refresh, save or the commands run, since they dereference it.
 */
using System;
using System.ComponentModel;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Media;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using Selnoto.Classes;
using DynamicData.Binding;
using ObmeLor.Avalonia;
using ObmeLor.Avalonia.Components;
using ObmeLor.Core;
using ObmeLor.Avalonia.Dialogs;
using Avalonia.Layout;
using PRS.Avalonia.Components;
using PRS.Avalonia.DigitalForms;

namespace PRS.Avalonia.Modules;

internal partial class TaskEditViewModel : ModuleViewModel
{
    public override string Title => "Task Details";

    #region Observable Properties

    [ObservableProperty]
    private IKanbanShell _shell;
    [ObservableProperty]
    private string _kanbanDescription;
    [ObservableProperty]
    private KanbanTypeModel _kanbanTypes;
    [ObservableProperty]
    private EmployeeModel _employees;
    [ObservableProperty]
    private KanbanDocumentModel _documents;
    [ObservableProperty]
    private KanbanFormModel _forms;
    [ObservableProperty]
    private bool _canEditKanban;
    [ObservableProperty]
    private DigitalFormModel _digitalForms;
    [ObservableProperty]
    private Func<Task> _takePhotoAction;
    [ObservableProperty]
    private Func<Task> _browseLibraryAction;
    /// <summary>
    /// Chooses which add button shows in Changed: 1 shows notes, 2 images and 3 forms, and any
    /// other value such as 0 hides all three.
    /// </summary>
    [ObservableProperty]
    private int _selectedTab;
    #endregion
    
    #region Menu Buttons
    
    /// <summary>
    /// All four start hidden; Changed is the only place that makes them visible.
    /// </summary>
    private AvaloniaMenuItem SaveButton;
    private AvaloniaMenuItem AddNoteButton;
    private AvaloniaMenuItem ImageMenuButton;
    private AvaloniaMenuItem NewFormButton;
    
    #endregion

    #region Constructor

    public TaskEditViewModel() : base()
    {
        // Read once at construction, whereas each selection command asks Security again on every
        // call.
        CanEditKanban = Security.CanEdit<Selnoto.Classes.Kanban>();
        
        SaveButton = new AvaloniaMenuItem(Images.save, Save){IsVisible = false};
        AddNoteButton = new AvaloniaMenuItem(Images.plus, AddNote){IsVisible = false};
        // This button opens a popup menu instead of acting directly, and both entries only forward
        // to externally assigned actions.
        ImageMenuButton = new AvaloniaMenuItem(Images.plus,
            () =>
            {
                var popupMenu = new CoreMenu<IImage>();
                popupMenu.AddItem("Take Photo", TakePhoto);
                popupMenu.AddItem("Browse Library", BrowseLibrary);
                return popupMenu;
            })
            {IsVisible = false};

        NewFormButton = new AvaloniaMenuItem(Images.plus, NewForm){IsVisible = false};
        
        PrimaryMenu.Add(SaveButton);
        PrimaryMenu.Add(AddNoteButton);
        PrimaryMenu.Add(ImageMenuButton);
        PrimaryMenu.Add(NewFormButton);
        
        KanbanTypes = new KanbanTypeModel(DataAccess,
            () => new Filter<KanbanType>().All(),
            () => DefaultCacheFileName<KanbanTypeShell>());

        Employees = Repositories.Employees();
        
        // Filter and cache name are lambdas, so each refresh uses the Shell current at that
        // moment; with no Shell the filter compares against CoreUtils.FullGuid and the cache name
        // gets a null ID.
        Documents = new KanbanDocumentModel(DataAccess, () => Filter<KanbanDocument>.Where(x => x.Entity.ID).IsEqualTo(Shell?.ID ?? CoreUtils.FullGuid),
            () => DefaultCacheFileName<KanbanDocumentShell>(Shell?.ID));

        Forms = new KanbanFormModel(DataAccess, () => Filter<KanbanForm>.Where(x => x.Parent.ID).IsEqualTo(Shell?.ID ?? CoreUtils.FullGuid),
            () => DefaultCacheFileName<KanbanFormShell>(Shell?.ID));

        DigitalForms = Repositories.DigitalForms();

    }
    #endregion

    #region Change Handling
    
    /// <summary>
    /// The subscription makes every later edit on the shell re-evaluate the Save button; the
    /// trailing call updates the buttons for the newly assigned shell itself.
    /// </summary>
    partial void OnShellChanged(IKanbanShell? value)
    {
        if (value != null)
        {
            value.WhenAnyPropertyChanged().Subscribe(shell =>
            {
                Changed();
            });
        }

        Changed();
    }

    /// <summary>
    /// Comparing with the stripped stored text means the assignment made in OnRefresh writes
    /// nothing back, so a formatted description stays as stored; only text the user actually
    /// changed replaces Shell.Description.
    /// </summary>
    partial void OnKanbanDescriptionChanged(string? value)
    {
        if (value != CoreUtils.StripHTML(Shell.Description))
        {
            Shell.Description = KanbanDescription;
        }
    }

    partial void OnSelectedTabChanged(int value)
    {
        Changed();
    }
    #endregion

    #region Menu Handling
    /// <summary>
    /// Returns true whether or not an action was supplied; with no action set the menu entry does
    /// nothing.
    /// </summary>
    private async Task<bool> TakePhoto()
    {
        if (TakePhotoAction != null)
            await TakePhotoAction();
        
        return true;
    }

    private async Task<bool> BrowseLibrary()
    {
        if (BrowseLibraryAction != null)
            await BrowseLibraryAction();

        return true;
    }

    /// <summary>
    /// A cancelled form picker returns early, so no item is created. Otherwise the new item takes
    /// the chosen form's ID, code and description fields before the editor opens with the shell as
    /// parent.
    /// </summary>
    private async Task<bool> NewForm()
    {
        var forms = await FormsList.SelectForm<KanbanForm, Selnoto.Classes.Kanban, KanbanLink>(DigitalForms);
        if (forms == null)
            return true;

        var newitem = Forms.CreateItem();
        newitem.FormID = forms.ID;
        newitem.FormCode = forms.Code;
        newitem.FormDescription = forms.Description;
        newitem.FormDescriptionExpression = forms.DescriptionExpression;
        
        DigitalFormsHostViewModel<KanbanFormModel, KanbanFormShell, Selnoto.Classes.Kanban, KanbanLink, KanbanForm>.EditForm(Forms, newitem, Shell);
        
        return true;
    }

    /// <summary>
    /// The note reaches the shell only if the notes page invokes Confirm; Notes is replaced by a
    /// new, longer array, and Changed is called directly so Save shows at once.
    /// </summary>
    private void AddNote()
    {
        Navigation.Navigate<NotesPageViewModel>(model =>
        {
            model.Confirm = note =>
            {
                Shell.Notes = Shell.Notes.Append(note).ToArray();
                Changed();
            };
        });

    }

    private async Task<bool> SendEmail()
    {
        await MessageDialog.ShowMessage("Unimplemented");
        return true;
    }

    private async Task<bool> Save()
    {
        // Copies the edited text back first, only when it differs from the stripped stored value,
        // so an unedited formatted description is kept as stored.
        if (KanbanDescription != CoreUtils.StripHTML(Shell.Description))
            Shell.Description = KanbanDescription;
        // Saving first, then OnRefresh, reloads documents and forms and resets KanbanDescription
        // from the saved value; Changed then hides Save once the shell no longer reports changes.
        Shell.Save("Saved on Mobile Device");

        await OnRefresh();
        Changed();
        return true;
    }

    #endregion

    #region Refresh

    protected override async Task<TimeSpan> OnRefresh()
    {
        // Documents and forms load concurrently, and the description is only reset after both
        // finish.
        await Task.WhenAll(Documents.RefreshAsync(), Forms.RefreshAsync());
        KanbanDescription = CoreUtils.StripHTML(Shell.Description);
        return TimeSpan.Zero;
    }
    public override bool OnBackButtonPressed()
    {
        return ConfirmChanges(Shell);
    }

    public void Changed()
    {
        // Save shows for a shell never saved (empty ID) or one with pending changes; tab selection
        // has no effect on it.
        SaveButton.IsVisible = Shell!.ID == Guid.Empty || Shell.IsChanged();
        
        AddNoteButton.IsVisible = SelectedTab == 1;
        ImageMenuButton.IsVisible = SelectedTab == 2;
        NewFormButton.IsVisible = SelectedTab == 3;
    }
    #endregion
    
    #region Select

    [RelayCommand]
    private async Task SelectJob()
    {
        // Permission is checked before the popup and again after a job is chosen, so a denied user
        // never writes to the shell.
        if (!Security.CanEdit<Selnoto.Classes.Kanban>())
            return;
        var shell = await SelectionViewModel.SelectJob();
        if (shell != null && Security.CanEdit<Selnoto.Classes.Kanban>())
        {
            Shell!.JobID = shell.ID;
            Shell!.JobNumber = shell.JobNumber;
            Shell!.JobName = shell.Name;
            Changed();
        }
    }

    [RelayCommand]
    private async Task SelectType()
    {
        if (!Security.CanEdit<Selnoto.Classes.Kanban>())
            return;
        // The popup has one Description column; its refresh passes the Force flag to KanbanTypes,
        // and FirstOrDefault yields the first selected type or null when nothing is chosen.
        var shell = (await SelectionViewModel.ExecutePopup<KanbanTypeShell>(
            model => model.Columns.BeginUpdate().Add(new AvaloniaDataGridTextColumn<KanbanTypeShell>()
            {
                Column = x => x.Description, Caption = "Type", Width = GridLength.Star
            }).EndUpdate(), args => KanbanTypes.Refresh(args.Force), true))?.FirstOrDefault();
        if (shell != null)
        {
            Shell!.TypeID = shell.ID;
            Shell!.TypeName = shell.Description;
            Changed();
        }
    }

    [RelayCommand]
    private async Task SelectEmployee()
    {
        if (!Security.CanEdit<Selnoto.Classes.Kanban>())
            return;
        // Employee and manager popups both load from the shared Employees repository and differ
        // only in caption and in which shell fields they set.
        var shell = (await SelectionViewModel.ExecutePopup<EmployeeShell>(
            model => model.Columns.BeginUpdate().Add(new AvaloniaDataGridTextColumn<EmployeeShell>()
            {
                Column = x => x.Name, Caption = "Employee", Width = GridLength.Star
            }).EndUpdate(), args => Employees.Refresh(args.Force), true))?.FirstOrDefault();
        if (shell != null)
        {
            Shell.EmployeeID = shell.ID;
            Shell.EmployeeName = shell.Name;
            Changed();
        }
    }

    [RelayCommand]
    private async Task SelectManager()
    {
        if (!Security.CanEdit<Selnoto.Classes.Kanban>())
            return;
        var shell = (await SelectionViewModel.ExecutePopup<EmployeeShell>(
            model => model.Columns.BeginUpdate().Add(new AvaloniaDataGridTextColumn<EmployeeShell>()
            {
                Column = x => x.Name, Caption = "Assigned To:", Width = GridLength.Star
            }).EndUpdate(), args => Employees.Refresh(args.Force), true))?.FirstOrDefault();
        if (shell != null)
        {
            Shell.ManagerID = shell.ID;
            Shell.ManagerName = shell.Name;
            Changed();
        }
    }

    [RelayCommand]
    private async Task ChangeStatus()
    {
        // Column "." binds the status value itself, and the rows come from Enum.GetValues, so
        // every KanbanStatus value is offered; unlike the other select commands this one checks no
        // edit permission.
        var shell = (await SelectionViewModel.ExecutePopup<KanbanStatus>(
            model => model.Columns.BeginUpdate().Add(new AvaloniaDataGridTextColumn<KanbanStatus>()
            {
                ColumnName = ".", Caption = "Status", Width = GridLength.Star
            }).EndUpdate(), args => Enum.GetValues<KanbanStatus>(), true))?.FirstOrDefault();
        if (shell != null)
        {
            // The popup result is nullable here, so Value unwraps the picked status after the null
            // check.
            Shell.Status = shell.Value;
            Changed();
        }
    }
    #endregion
    
    [RelayCommand]
    private void FormClicked(KanbanFormShell shell)
    {
        // Opens an existing form in the same editor NewForm uses, with this task shell as parent.
        DigitalFormsHostViewModel<KanbanFormModel, KanbanFormShell, Selnoto.Classes.Kanban, KanbanLink, KanbanForm>.EditForm(Forms, shell, Shell);
    }

}
