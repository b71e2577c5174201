/*
 * Backs a mobile screen for editing one picking list. It holds two models, one for the list's
 * items and one for its attached documents, and each is filtered by the current PickingList's ID.
 * Refresh reloads items and then documents. Save stores the list and its items and then navigates
 * back. The selected tab decides which extra menu button is shown. Photos from the camera or the
 * library are first saved as a standalone Document and then linked to the picking list through a
 * new document row.
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Selnoto.Classes;
using ObmeLor.Avalonia;
using ObmeLor.Avalonia.Components;
using ObmeLor.Avalonia.Dialogs;
using ObmeLor.Avalonia.Platform;
using ObmeLor.Clients;
using ObmeLor.Core;
using PRS.Avalonia.Components;

namespace PRS.Avalonia.Modules;

public partial class WarehousePickingListEditViewModel: ModuleViewModel
{
    public override string Title => "Edit Picking List";
    
    [ObservableProperty] 
    private PickingListItemModel _pickingListItems;

    [ObservableProperty] 
    private PickingListShell _pickingList;

    [ObservableProperty] 
    private PickingListDocumentModel _documents;

    [ObservableProperty] 
    private int _selectedTab;
    
    AvaloniaMenuItem AddNoteButton;
    AvaloniaMenuItem ImageMenuButton;

    public WarehousePickingListEditViewModel()
    {
        // The filter is a lambda, so PickingList.ID is read each time the model queries rather
        // than at construction, and PickingList has to be assigned before either model loads.
        PickingListItems = new PickingListItemModel(DataAccess,
            () => FilterBuilder.IsEqualTo(Filter<PickingListItem>.Where(x => x.PickingList.ID),
                PickingList.ID));

        Documents = new PickingListDocumentModel(DataAccess,
            () => FilterBuilder.IsEqualTo(Filter<PickingListDocument>.Where(x => x.Entity.ID),
                PickingList.ID));
        
        PrimaryMenu.Add(new AvaloniaMenuItem(Images.tick, Save));
        // Starts hidden and is shown only by OnSelectedTabChanged.
        AddNoteButton = new AvaloniaMenuItem(Images.plus, AddNote) { IsVisible = false };
        PrimaryMenu.Add(AddNoteButton);

        ImageMenuButton = new AvaloniaMenuItem(Images.plus, () =>
        {
            var menu = new CoreMenu<IImage>();
            menu.AddItem("Take Photo", TakePhoto);
            menu.AddItem("Browse Library", BrowseLibrary);
            return menu;
        })
        { IsVisible = false };
        PrimaryMenu.Add(ImageMenuButton);
    }

    protected override async Task<TimeSpan> OnRefresh()
    {
        // Items and documents load one after the other, not in parallel.
        await PickingListItems.RefreshAsync();
        await Documents.RefreshAsync();
        return TimeSpan.Zero;
    }

    void Save()
    {
        PickingList.Save("Saved on Mobile Device");
        PickingListItems.Save("Saved On Mobile Device");
        Navigation.Back();
    }

    void AddNote()
    {
        Navigation.Navigate<NotesPageViewModel>(model =>
        {
            // Confirming a note builds a new array holding the old notes plus the new one and
            // assigns it back to Notes.
            model.Confirm = note => PickingList.Notes = PickingList.Notes.Append(note).ToArray();
        });
    }

    public override bool OnBackButtonPressed()
    {
        // Whether back navigation goes ahead is decided by ConfirmChanges on the picking list
        // shell.
        return ConfirmChanges(PickingList);
    }

    [RelayCommand]
    private void ItemSelected(PickingListItemShell item)
    {
        Navigation.Navigate<SelectProductViewModel>(x =>
        {
            x.Item = item;
            x.Items = PickingListItems;
        });
    }

    async Task<bool> TakePhoto()
    {
        await AddImage<MobileDocumentCameraSource, MobileDocumentCameraOptions, KanbanDocumentShell>(PhotoUtils.CreateCameraOptions());
        return true;
    }

    async Task<bool> BrowseLibrary()
    {
        await AddImage<MobileDocumentPhotoLibrarySource, MobileDocumentPhotoLibraryOptions, KanbanDocumentShell>(PhotoUtils.CreatePhotoLibraryOptions());
        return true;
    }

    /// <summary>
    /// If capture throws, the error is logged and shown, document stays null, and the second block
    /// saves nothing. The method returns true in every case.
    /// </summary>
    private async Task<bool> AddImage<T, TOptions, TShell>(TOptions options)
        where T : MobileDocumentSource where TOptions : MobileImageOptions<T>
    {
        MobileDocument? document = null;
        try
        {
            document = await MobileDocument.From<T>(App.TopLevel, options);
        }
        catch (Exception exception)
        {
            PlatformTools.Logger.LogExceptionMessage(exception);
            await MessageDialog.ShowError(exception);
        }

        try
        {
            // A cancelled pick or empty data skips saving entirely.
            if (document?.Data != null && document.Data.Length != 0)
            {
                var extension = Path.GetExtension(document.FileName);
                // Replaces the name with the current local time in yyyy-MM-dd HH:mm:ss form and
                // keeps the original extension, so a ".jpg" file stays ".jpg".
                document.FileName = Path.ChangeExtension(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), extension);

                // The Document is saved before the link row is created because the link needs
                // doc.ID.
                var doc = new DocumentModel(DataAccess, () => Filter.None<Document>()).CreateItem();
                doc.FileName   = document.FileName;
                doc.Data       = document.Data;
                doc.CRC        = document.Data.CalculateCRC();
                doc.TimeStamp  = DateTime.Now;
                doc.Save("Created on Mobile Device");

                var vm = Documents.CreateItem();
                // Builds a 256 by 256 thumbnail from the raw image bytes for display in the list.
                vm.Thumbnail = PlatformTools.ImageTools.CreateThumbnail(document.Data, 256, 256);
                vm.DocumentID = doc.ID;
                vm.Entity.Entity.ID = PickingList.ID;
                vm.FileName = document.FileName;
                vm.Save("Created On Mobile Device");
            }
        }
        catch (Exception exception)
        {
            PlatformTools.Logger.LogExceptionMessage(exception);
            await MessageDialog.ShowError(exception);
        }

        return true;
    }

    [RelayCommand]
    private void RemoveImage(PickingListDocumentShell image)
    {
        // Removes the row from the local model and also deletes its entity through Client.
        Documents.DeleteItem(image);
        Client.Delete(image.Entity, "Deleted Purchase Order Item");
    }

    partial void OnSelectedTabChanged(int value)
    {
        // Any tab other than 1 or 3 hides both buttons.
        AddNoteButton.IsVisible = value == 1;
        ImageMenuButton.IsVisible = value == 3;
    }
}
