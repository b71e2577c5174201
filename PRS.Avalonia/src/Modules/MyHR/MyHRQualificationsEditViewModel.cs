/*
 * Backs the edit screen for one employee qualification. It holds the shell being edited, loads its
 * front and back photos and its attached documents, and shows or hides the save and camera menu
 * buttons. Assigning Shell updates the title and subscribes to the shell's property changes, so
 * that every edit, and every tab switch, runs Changed to recompute which buttons are visible. A
 * refresh reloads both document models in parallel and then picks out the photos that match the
 * shell's two photo IDs.
 */
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Selnoto.Classes;
using CommunityToolkit.Mvvm.ComponentModel;
using DynamicData.Binding;
using ObmeLor.Avalonia;
using ObmeLor.Avalonia.Components;
using ObmeLor.Core;
using System;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;

namespace PRS.Avalonia.Modules.MyHR;

internal partial class MyHRQualificationsEditViewModel : ModuleViewModel
{
    [ObservableProperty] private EmployeeQualificationShell? _shell;
    
    [ObservableProperty] private EmployeeQualificationDocumentModel _documents;
    [ObservableProperty] private DocumentModel _photos;
    [ObservableProperty] private DocumentShell? _frontPhoto;
    [ObservableProperty] private DocumentShell? _backPhoto;
    
    [ObservableProperty] private int _selectedTab = 0;
    
    [ObservableProperty] private int _selectedImageButton = 0;
    
    /// <summary>
    /// Supplied from outside; while it is null, the Take Photo menu item completes without doing
    /// anything.
    /// </summary>
    [ObservableProperty] private Func<Task>? _takePhotoAction;
    [ObservableProperty] private Func<Task>? _browseLibraryAction;

    public override string? Title => "Edit Qualification";

    private readonly AvaloniaMenuItem SaveButton;
    private readonly AvaloniaMenuItem ImageMenuButton;
    
    public MyHRQualificationsEditViewModel()
    {
        // Both buttons start hidden and only Changed makes them visible.
        SaveButton = new AvaloniaMenuItem(Images.save, Save) { IsVisible = false};
        ImageMenuButton = new AvaloniaMenuItem(Images.camera, () =>
        {
            var menu = new CoreMenu<IImage>();
            menu.AddItem("Take Photo", TakePhoto);
            menu.AddItem("Browse Library", BrowseLibrary);
            return menu;
        }){ IsVisible = false};
        
        PrimaryMenu.Add(SaveButton);
        PrimaryMenu.Add(ImageMenuButton);
        
        // The filters and cache names are lambdas, so they read Shell when a refresh runs, not at
        // construction.
        Photos = new DocumentModel(DataAccess,
            () => FilterBuilder.InList(Filter<Document>.Where(x => x.ID), FilterID(Shell?.FrontPhotoID), FilterID(Shell?.BackPhotoID)),
            () => DefaultCacheFileName<DocumentShell>(Shell?.ID ?? Guid.Empty, "QualificationPhotos"));
        Documents = new EmployeeQualificationDocumentModel(DataAccess,
            () => FilterBuilder.IsEqualTo(Filter<EmployeeQualificationDocument>.Where(x => x.Entity.ID), FilterID(Shell?.ID)),
            () => DefaultCacheFileName<EmployeeQualificationDocumentShell>(Shell?.ID ?? Guid.Empty));
    }

    /// <summary>
    /// A null or empty ID becomes CoreUtils.FullGuid, so no filter is ever built on Guid.Empty. For
    /// example, FilterID(null) and FilterID(Guid.Empty) both return FullGuid, and any other ID
    /// passes through unchanged.
    /// </summary>
    internal static Guid FilterID(Guid? id)
    {
        if (id.HasValue && id.Value != Guid.Empty)
            return id.Value;
        return CoreUtils.FullGuid;
    }
    
    private async Task<bool> TakePhoto()
    {
        if (TakePhotoAction != null)
        {
            await TakePhotoAction();
        }
        
        // Returns true whether or not an action was set.
        return true;
    }

    private async Task<bool> BrowseLibrary()
    {
        if (BrowseLibraryAction != null)
        {
            await BrowseLibraryAction();
        }
        
        return true;
    }

    private async Task<bool> Save()
    {
        if (Shell == null)
            return true;
        
        await Shell.SaveAsync("Saved on Mobile Device");
        
        // Re-evaluates the buttons so the save button reflects the shell's state after saving.
        Changed();
        return true;
    }

    public void Changed()
    {
        if (Shell == null)
            return;
        
        // A new record, whose ID is empty, always shows Save even before any edit; an existing
        // record shows it only when IsChanged reports edits.
        SaveButton.IsVisible = Shell.ID == Guid.Empty || Shell.IsChanged();
        ImageMenuButton.IsVisible = SelectedTab == 1;
    }
    
    protected override async Task<TimeSpan> OnRefresh()
    {
        // Both refreshes must finish before the lookups below, because the lookups read Photos.
        await Task.WhenAll(
            Photos.RefreshAsync(true),
            Documents.RefreshAsync(true)
        );
        
        // If no loaded document matches a photo ID, the property becomes null.
        FrontPhoto = Photos.FirstOrDefault(x => x.ID == Shell?.FrontPhotoID);
        BackPhoto = Photos.FirstOrDefault(x => x.ID == Shell?.BackPhotoID);
        
        return TimeSpan.Zero;
    }

    partial void OnShellChanged(EmployeeQualificationShell? value)
    {
        UpdateTitle(Shell?.Description ?? "Edit Qualification");

        // Each new shell gets its own subscription, so any property edit on it re-runs Changed.
        value?.WhenAnyPropertyChanged().Subscribe(shell =>
        {
            Changed();
        });
        
        // Runs once right away so the buttons match the new shell before any edit happens.
        Changed();
    }

    partial void OnSelectedTabChanged(int value)
    {
        Changed();
    }
}
