/*
 * Edits one picking list on a mobile device. The picking list shell sits alongside three data
 * models: items, attached documents and destinations. The item and document filters read
 * PickingList.ID each time they are evaluated, so PickingList must be set before those models
 * refresh. SelectedTab decides which add buttons show in the primary menu. The single Due value is
 * exposed as separate DueDate and DueTime, with DateTime.MinValue meaning not set. Destinations
 * are reloaded under the _loading flag so that restoring the selection does not write back into
 * the picking list. Save stores the list, then its items, then navigates back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Selnoto.Classes;
using Guid = System.Guid;
using ObmeLor.Avalonia;
using ObmeLor.Avalonia.Components;
using ObmeLor.Avalonia.Dialogs;
using ObmeLor.Avalonia.Platform;
using PRS.Avalonia.Components;
using ObmeLor.Core;
using ObmeLor.Clients;

namespace PRS.Avalonia.Modules;

public partial class EditPickingListViewModel : ModuleViewModel
{
    public override string Title => "Edit Picking List";

    /// <summary>
    /// Assigning a new shell raises OnPickingListChanged, which refreshes both due properties and
    /// reloads the destination selection.
    /// </summary>
    [ObservableProperty] private PickingListShell? _pickingList;
    [ObservableProperty] private PickingListItemModel _pickingListItems;
    /// <summary>
    /// Tab 1 shows the add-item button, tab 2 the add-note button and tab 3 the image menu; any
    /// other index hides all three.
    /// </summary>
    [ObservableProperty] private int _selectedTab;
    [ObservableProperty] private PickingListDocumentModel _documents;
    [ObservableProperty] private RequisitionDestinationModel _destinations;
    [ObservableProperty] private RequisitionDestinationShell? _selectedDestination;


    public EditPickingListViewModel()
    {
        PrimaryMenu.Add(new AvaloniaMenuItem(Images.save, Save));

        AddPickingListItemButton = new AvaloniaMenuItem(Images.plus, AddPickingListItem){ IsVisible = false };
        PrimaryMenu.Add(AddPickingListItemButton);
        
        AddNoteButton = new AvaloniaMenuItem(Images.plus, AddNote) { IsVisible = false };
        PrimaryMenu.Add(AddNoteButton);
        
        ImageMenuButton = new AvaloniaMenuItem(Images.plus, () =>
        {
            var menu = new CoreMenu<IImage>();
            menu.AddItem("Take Photo", TakePhoto);
            menu.AddItem("Browse Library", BrowseLibrary);
            return menu;
        }) { IsVisible = false };
        PrimaryMenu.Add(ImageMenuButton);

        // The filter lambdas are evaluated when a model refreshes, not here, so they pick up
        // whichever PickingList is current at that time.
        PickingListItems = new PickingListItemModel(DataAccess, () => FilterBuilder.IsEqualTo<PickingListItem, Guid>(Filter<PickingListItem>.Where(x => x.PickingList.ID), PickingList.ID));
        Documents = new PickingListDocumentModel(DataAccess, () => FilterBuilder.IsEqualTo<PickingListDocument, Guid>(Filter<PickingListDocument>.Where(x => x.Entity.ID), PickingList.ID));
        Destinations = new RequisitionDestinationModel(DataAccess, () => Filter.All<PickingListDestination>());
    }

    /// <summary>
    /// A Due of DateTime.MinValue reads as null for both date and time, so an unset due shows as
    /// empty pickers.
    /// </summary>
    public DateTime? DueDate {
        get {
            if (PickingList == null) return null;
            if (PickingList.Due == DateTime.MinValue) return null;
            return PickingList.Due.Date;
        }
        set {
            if (PickingList == null) return;
            if (value == null || value == DateTime.MinValue)
                PickingList.Due = DateTime.MinValue;
            else {
                // Keeps the existing time of day. If Due is 14:30 on one day and another date is
                // chosen, Due becomes the new date at 14:30. If Due was unset, it becomes the new
                // date at midnight.
                var time = PickingList.Due == DateTime.MinValue ? TimeSpan.Zero : PickingList.Due.TimeOfDay;
                PickingList.Due = value.Value.Date.Add(time);
            }
            
            // Both properties are raised because each setter rewrites the same Due value that the
            // other getter reads.
            OnPropertyChanged(nameof(DueDate));
            OnPropertyChanged(nameof(DueTime)); 
        }
    }
    
    public TimeSpan? DueTime {
        get {
            if (PickingList == null) return null;
            if (PickingList.Due == DateTime.MinValue) return null;
            return PickingList.Due.TimeOfDay;
        }
        set {
            if (PickingList == null) return;
            // With no due set, choosing a time alone falls back to today's date. For example,
            // 09:00 gives today at 09:00.
            var date = PickingList.Due == DateTime.MinValue ? DateTime.Today : PickingList.Due.Date;
            // A null time keeps the date at midnight rather than clearing Due, so the time picker
            // then reads 00:00, not null.
            if (value == null)
                PickingList.Due = date;
            else 
                PickingList.Due = date.Add(value.Value);
            OnPropertyChanged(nameof(DueDate));
            OnPropertyChanged(nameof(DueTime)); 
        }
    }

    /// <summary>
    /// While true, OnSelectedDestinationChanged ignores changes, so setting SelectedDestination
    /// during a reload leaves DestinationID and DestinationDescription untouched.
    /// </summary>
    private bool _loading;
    private void LoadDestinations()
    {
        // Load destinations then wire SelectedDestination from the shell's DestinationID,
        // using _loading to avoid triggering OnSelectedDestinationChanged during load.
        if (Destinations == null || PickingList == null) return;
        _loading = true;
        try
        {
            Destinations.Refresh(false);
            // FirstOrDefault yields null when no destination has the stored ID. Because _loading
            // is set, that null only clears the picker and not the stored destination.
            SelectedDestination = Destinations.Items.FirstOrDefault(x => x.ID == PickingList.DestinationID);
        }
        finally
        {
            _loading = false;
        }
    }

    partial void OnPickingListChanged(PickingListShell? value)
    {
        OnPropertyChanged(nameof(DueDate));
        OnPropertyChanged(nameof(DueTime));
        LoadDestinations();
    }

    partial void OnSelectedTabChanged(int value)
    {
        AddPickingListItemButton.IsVisible = value == 1;
        AddNoteButton.IsVisible = value == 2;
        ImageMenuButton.IsVisible = value == 3;
        
        // Switching to tab 2 reloads the item list from its data source.
        if (value == 2)
        {
            PickingListItems.Refresh(true);
        }
    }

    partial void OnSelectedDestinationChanged(RequisitionDestinationShell? value)
    {
        if (_loading || PickingList is null) return;
        // Clearing the selection stores Guid.Empty and an empty description rather than leaving
        // the old values.
        PickingList.DestinationID          = value?.ID          ?? Guid.Empty;
        PickingList.DestinationDescription = value?.Description ?? string.Empty;
    }

    /// <summary>
    /// Refreshes documents, then items, then destinations in sequence. Destinations reuse the
    /// _loading guard so the restored selection is not written back. The zero TimeSpan is returned
    /// to the base class.
    /// </summary>
    protected override async Task<TimeSpan> OnRefresh()
    {
        await Documents.RefreshAsync(false);
        await PickingListItems.RefreshAsync(false);

        _loading = true;
        try
        {
            await Destinations.RefreshAsync(false);
            SelectedDestination = Destinations.Items.FirstOrDefault(x => x.ID == PickingList.DestinationID);
        }
        finally
        {
            _loading = false;
        }

        return TimeSpan.Zero;
    }

    private async Task<bool> Save()
    {
        ProgressVisible = true;
        // The picking list is saved before its items, and navigation back happens only after both
        // awaits finish.
        await PickingList.SaveAsync("Saved on Mobile Device");
        await PickingListItems.SaveAsync("Saved on Mobile Device");
        ProgressVisible = false;
        Navigation.Back();
        return true;
    }

    
    private AvaloniaMenuItem AddNoteButton;
    private AvaloniaMenuItem ImageMenuButton;
    private AvaloniaMenuItem AddPickingListItemButton;
    

    private async Task<bool> AddPickingListItem()
    {
        // The new item is created in the model and linked to this picking list through
        // RequisitionID before the add page opens.
        var item = PickingListItems.AddItem();
        item.RequisitionID = PickingList.ID;

        // Handed to the add page; when invoked, it saves the whole item model, not just the new
        // item.
        void Confirm()
        {
            PickingListItems.Save("Saved on Mobile Device");
        }

        Navigation.Navigate<AddPickingListItemViewModel>(x =>
        {
            x.Item = item;
            x.SavePickingListItems = Confirm;
        });
        return true;
    }
    private void AddNote()
    {
        Navigation.Navigate<NotesPageViewModel>(model =>
        {
            // Append builds a new array that replaces Notes, so each confirmed note is added to
            // the end of the existing notes.
            model.Confirm = note => { PickingList.Notes = PickingList.Notes.Append(note).ToArray(); };
        });
    }

    public override bool OnBackButtonPressed()
    {
        return ConfirmChanges(PickingList);
    }

    [RelayCommand]
    private async Task ChangeRequestedBy()
    {
        var employee = await SelectionViewModel.SelectEmployee();
        // A cancelled selection returns null and leaves the requester unchanged.
        if (employee == null) return;
        PickingList.RequestedByID   = employee.ID;
        PickingList.RequestedByName = employee.Name;
    }

    [RelayCommand]
    private async Task ChangeJob()
    {
        var job = await SelectionViewModel.SelectJob();
        if (job == null) return;
        PickingList.JobID     = job.ID;
        PickingList.JobName   = job.Name;
        PickingList.JobNumber = job.JobNumber;
    }
    
    [RelayCommand]
    private async Task Hold(PickingListItemShell item )
    {
         // Only the first button deletes the item; Cancel just closes the dialog.
         await MessageDialogBuilder.Display(
             MessageDialogBuilder
                 .Message(new MessageDialogViewModel(), "Confirm Delete")
                 .AddButton(new MessageDialogButton("Yes, Delete", (window, button) =>
                 {
                     DeletePickingListItem(item);
                     window.Close(MessageDialogResult.Yes);
                 }))
                 .AddButton(new MessageDialogButton("Cancel", (window, button) => { window.Close(MessageDialogResult.Yes); }))
         );
    }

    /// <summary>
    /// Removes the shell from the model, deletes its entity through the client, then saves the
    /// model.
    /// </summary>
    void DeletePickingListItem(PickingListItemShell item)
    {
        PickingListItems.DeleteItem(item);
        Client.Delete(item.Entity, "Deleted Picking List Item");
        PickingListItems.Save("Deleted on Mobile Device");
    }

    /// <summary>
    /// Camera and library capture share AddImage and differ only in the source and options types.
    /// </summary>
    private async Task<bool> TakePhoto() => await AddImage<MobileDocumentCameraSource, MobileDocumentCameraOptions, KanbanDocumentShell>(PhotoUtils.CreateCameraOptions());

    private async Task<bool> BrowseLibrary() => await AddImage<MobileDocumentPhotoLibrarySource, MobileDocumentPhotoLibraryOptions, KanbanDocumentShell>(PhotoUtils.CreatePhotoLibraryOptions());

    private async Task<bool> AddImage<T, TOptions, TShell>(TOptions options)
        where T: MobileDocumentSource
        where TOptions: MobileImageOptions<T>
    {
        // If acquisition throws, the error is logged and shown, doc stays null and the storing
        // block below is skipped.
        MobileDocument? doc = null;
        try
        {
            doc = await MobileDocument.From(App.TopLevel, options);

        }
        catch (Exception e)
        {
            PlatformTools.Logger.LogExceptionMessage(e);
            await MessageDialog.ShowError(e);
        }

        try
        {
            // Missing or zero-length data is ignored, so cancelling capture stores nothing.
            if (doc?.Data != null && doc.Data.Length > 0)
            {
                var ext = Path.GetExtension(doc.FileName);
                // The file is renamed to the current timestamp while keeping its original
                // extension. For example, a .jpg source keeps .jpg with a timestamp stem.
                doc.FileName = Path.ChangeExtension(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), ext);

                // A model with Filter.None is used only to create and save the document record,
                // not to load any rows.
                var model = new DocumentModel(DataAccess, () => Filter.None<Document>(), null);
                var file = model.CreateItem();
                file.FileName = doc.FileName;
                file.Data = doc.Data;
                file.CRC = file.Data.CalculateCRC();
                file.TimeStamp = DateTime.Now;
                // The file is saved before its ID is copied into the link record below.
                file.Save("Created on Mobile Device");

                var vm = Documents.CreateItem();
                // The link record stores a 256 by 256 thumbnail, the saved file's ID and this
                // picking list's ID as its owning entity.
                vm.Thumbnail = PlatformTools.ImageTools.CreateThumbnail(doc.Data, 256, 256);
                vm.DocumentID = file.ID;
                vm.Entity.Entity.ID = PickingList.ID;
                vm.FileName = doc.FileName;

                vm.Save("Created On Mobile Device");
            }
        }
        catch (Exception e)
        {
            PlatformTools.Logger.LogExceptionMessage(e);
            await MessageDialog.ShowError(e);
        }
        // Returns true whether or not an error was shown.
        return true;
    }

    [RelayCommand]
    private void RemoveImage(PickingListDocumentShell image) {
        // Removes the shell from the document model and deletes its entity through the client.
        Documents.DeleteItem(image);
        Client.Delete(image.Entity, "Deleted Purchase Order Item");
    }
}
