/*
 * Runs a Forms module that lists the current user's kanban forms and opens them in the digital
 * form editor. The constructor builds three models: tasks from Repositories, a form model filtered
 * by employee and completion date, and the digital form catalogue. Adding a form takes a form
 * picked from that catalogue, creates a new kanban and form shell for it, and passes both to the
 * editor. Clicking an existing form first looks for its parent kanban among the loaded tasks and
 * queries the server only if it is not there.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ObmeLor.Avalonia;
using ObmeLor.Avalonia.Components;
using ObmeLor.Avalonia.Dialogs;
using ObmeLor.Clients;
using Selnoto.Classes;
using ObmeLor.Core;
using Avalonia.Controls;
using Avalonia.Media;
using ObmeLor.Avalonia.Platform;
using PRS.Avalonia.Components;
using PRS.Avalonia.DigitalForms;

namespace PRS.Avalonia.Modules;

public partial class FormsViewModel : ModuleViewModel
{
    
    public override string Title => "Forms";

    [ObservableProperty] private KanbanModel _kanbans;
    [ObservableProperty] private KanbanFormModel _forms;
    [ObservableProperty] private DigitalFormModel _digitalForms;
    [ObservableProperty] private int _selectedTab = 0;
    public FormsViewModel()
    {
        Kanbans = Repositories.TaskModel();
        Forms = new KanbanFormModel(DataAccess, () =>
        {
            // The filter keeps forms whose parent kanban belongs to the current user, combined
            // with a FormCompleted condition that uses DateTime.MinValue and a cutoff of seven
            // days before today.
            return FilterBuilder.IsEqualTo(Filter<KanbanForm>.Where(x => x.Parent.Employee.ID), Repositories.Me.ID).And(
                FilterBuilder.IsGreaterThanOrEqualTo(
                    FilterBuilder.IsEqualTo(Filter<KanbanForm>.Where(x => x.FormCompleted), DateTime.MinValue).Or(x => x.FormCompleted),
                    DateTime.Today.AddDays(-7))
                );
        },() => DefaultCacheFileName<KanbanFormShell>());
        DigitalForms = Repositories.DigitalForms();

        PrimaryMenu.Add(new AvaloniaMenuItem(Images.plus, AddForm));
    }

    private async Task<bool> AddForm()
    {
        // If no form is chosen, nothing is created.
        if (await FormsList.SelectForm<KanbanForm, Kanban, KanbanLink>(DigitalForms) is not { } form) return true;

        // The new kanban is assigned to the current user as both employee and manager and is
        // titled after the chosen form.
        var kanban = Kanbans.CreateItem();
        kanban.EmployeeID = Repositories.Me.ID;
        kanban.ManagerID = Repositories.Me.ID;
        kanban.Title = form.Description;
        
        // The shell copies the chosen form's ID, code and description fields so it refers to that
        // form.
        var formShell = Forms.CreateItem();
        formShell.FormID = form.ID;
        formShell.FormCode = form.Code;
        formShell.FormDescription = form.Description;
        formShell.FormDescriptionExpression = form.DescriptionExpression;

        DigitalFormsHostViewModel<KanbanFormModel, KanbanFormShell, Kanban, KanbanLink, KanbanForm>.EditForm(Forms, formShell, kanban);
        
        return true;
    }
    
    
    /// <summary>
    /// Only the forms model is refreshed here; tasks and the form catalogue are left as they are.
    /// </summary>
    protected override async Task<TimeSpan> OnRefresh()
    {
        await Forms.RefreshAsync();
        return TimeSpan.Zero;
    }

    [RelayCommand]
    private async Task FormClicked(KanbanFormShell shell)
    {
        // This is null when the parent kanban is not among the loaded tasks.
        var kanbanShell =
            Kanbans.FirstOrDefault(x => x.ID == shell.ParentID);

        var kanban = kanbanShell?.Entity;

        if (kanban == null)
        {
            ProgressVisible = true;
            // Loads the kanban by ID using the columns of KanbanShell and takes the first match.
            kanban = (await Client.QueryAsync(
                    FilterBuilder.IsEqualTo(Filter<Kanban>.Where(x => x.ID), shell.ParentID), new KanbanShell().Columns.Columns))
                .ToObjects<Kanban>().FirstOrDefault();
            ProgressVisible = false;
            // If the kanban is not found, the error is logged, the user is told, and no editor
            // opens.
            if (kanban == null)
            {
                PlatformTools.Logger.LogError($"ERROR: Could not find kanban with ID {shell.ParentID} for editing form.");
                await MessageDialog.ShowMessage("Sorry, but we could not load this form.");
                return;
            }
        }

        // A kanban loaded from the server has no shell, so the entity is passed instead; otherwise
        // the loaded shell is passed.
        if (kanbanShell == null)
        {
            DigitalFormsHostViewModel<KanbanFormModel, KanbanFormShell, Kanban, KanbanLink, KanbanForm>.EditForm(Forms, shell, kanban);   
        }
        else
        {
            DigitalFormsHostViewModel<KanbanFormModel, KanbanFormShell, Kanban, KanbanLink, KanbanForm>.EditForm(Forms, shell, kanbanShell); 
            
        }
    }
}
