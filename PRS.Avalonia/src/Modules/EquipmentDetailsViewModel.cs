/*
 * Backs the details screen for one piece of equipment, held in Shell, with three data models: its
 * documents, its specification sheet and its kanban tasks. Each model's filter and cache file name
 * are lambdas that read Shell only when they run, so Shell must be set before a refresh to load
 * the right records. Activation starts a kanban search, and a refresh reloads all three models at
 * once. Commands open the task screens or show the equipment's unlock code after writing an audit
 * record.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Selnoto.Classes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ObmeLor.Avalonia;
using ObmeLor.Clients;
using ObmeLor.Core;
using PRS.Avalonia.Components;

namespace PRS.Avalonia.Modules;

public partial class EquipmentDetailsViewModel : ModuleViewModel
{
    public override string Title => "Equipment Details";


    [ObservableProperty]
    public partial EquipmentShell? Shell { get; set; }

    [ObservableProperty] 
    public partial EquipmentDocumentModel Documents { get; set; }
    
    [ObservableProperty]
    public partial DocumentModel SpecificationSheet { get; set; }
    
    [ObservableProperty]
    public partial EquipmentKanbanModel Kanbans { get; set; }
    
    [ObservableProperty]
    public partial CoreObservableCollection<EquipmentKanbanShell> OpenKanbans { get; set; }
    
    [ObservableProperty]
    public partial bool HasDocument { get; set; }
    
    [ObservableProperty]
    public partial DocumentShell? SpecSheet { get; set; }
    
    public bool CanDisplayUnlockCode => Security.IsAllowed<Selnoto.Classes.SecurityDescriptors.UnlockMobileEquipmentDigitalKeys>();
    
    [ObservableProperty]
    public partial int SelectedTab { get; set; }

    [ObservableProperty]
    public partial bool HasMap { get; set; }

    public EquipmentDetailsViewModel()
    {
        // Shell is read when the lambda runs, not here; with no Shell the filter falls back to
        // CoreUtils.FullGuid instead of a null ID.
        Documents = new EquipmentDocumentModel(DataAccess, () =>
            FilterBuilder.IsEqualTo<EquipmentDocument, Guid>(
                Filter<EquipmentDocument>.Where(x => x.Entity.ID), Shell?.ID ?? CoreUtils.FullGuid),
            () => this.DefaultCacheFileName<EquipmentDocumentShell>(Shell?.ID));

        // Matches on the equipment's SpecificationSheetID rather than its own ID, so this model
        // loads at most the one linked document.
        SpecificationSheet = new DocumentModel(DataAccess,
            () => FilterBuilder.IsEqualTo<Document, Guid>(Filter<Document>.Where(x => x.ID), 
                Shell?.SpecificationSheetID ?? CoreUtils.FullGuid),
            () => this.DefaultCacheFileName<DocumentShell>(Shell?.SpecificationSheetID ?? CoreUtils.FullGuid));
        
        Kanbans = new EquipmentKanbanModel(DataAccess,
            () => FilterBuilder.IsEqualTo<Kanban, Guid>(Filter<Kanban>.Where(x => x.Equipment.ID), Shell?.ID ?? CoreUtils.FullGuid),
            () => this.DefaultCacheFileName<EquipmentKanbanShell>(Shell?.ID, "Equipment"));
        // Rebuilds OpenKanbans on every change, keeping only kanbans whose Completed is empty.
        Kanbans.Changed += (_, _) => OpenKanbans.ReplaceRange(Kanbans.Where(x => x.Completed.IsEmpty()));
        // Stamps each newly added kanban with the current equipment; with no Shell it gets
        // Guid.Empty and an empty description.
        Kanbans.ItemAdded += (_, args) =>
        {
            args.Item.EquipmentID = Shell?.ID ?? Guid.Empty;
            args.Item.EquipmentDescription = Shell?.Description ?? "";
        };
        OpenKanbans = new ();
    }
    
    protected override Task OnActivated()
    {
        Kanbans.Search(null);
        return base.OnActivated();
    }

    protected override async Task<TimeSpan> OnRefresh()
    {
        // The three models refresh concurrently, and SpecSheet is set only after all of them
        // finish.
        await Task.WhenAll(Documents.RefreshAsync(true), SpecificationSheet.RefreshAsync(true), Kanbans.RefreshAsync(true));
        SpecSheet = SpecificationSheet.FirstOrDefault();
        
        return TimeSpan.Zero;
    }

    [RelayCommand]
    private void ViewTasks()
    {
        if(Shell is null) return;
        
        Navigation.Navigate<MyTasksViewModel>(model =>
        {
            // Hands over this screen's own Kanbans model, so the task list shares the data already
            // loaded here.
            model.Model = Kanbans;
            model.TasksTitle = $"Tasks: {Shell.Description}";
        });
    }
    
    [RelayCommand]
    private void EditOpenTask(EquipmentKanbanShell task)
    {
        Navigation.Navigate<TaskEditViewModel>(model =>
        {
            model.Shell = task;
        });
    }
    
    [RelayCommand]
    private async Task DisplayUnlockCode()
    {
        if(Shell is null) return;
        
        // Records the user, the time and the equipment before the code is shown.
        var auditTrail = new AuditTrail()
        {
            Timestamp = DateTime.Now,
            EntityID = Shell.ID,
            User = CurrentDatabase.UserID,
            Note = "Displayed Digital Key Unlock Code"
        };
        new Client<AuditTrail>().Save(auditTrail, "");
        // Shows "Not Available" when the equipment has no TwoFactorCode.
        await ObmeLor.Avalonia.Dialogs.MessageDialog.ShowMessage($"Please ensure that the person requesting this code is qualified and authorised to operate this device.\n\nUnlock Code is: {Shell?.TwoFactorCode ?? "Not Available"}");
        
    }
}
