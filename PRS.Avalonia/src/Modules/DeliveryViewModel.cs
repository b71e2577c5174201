/*
 * Backs a screen for viewing and editing one delivery, with tabs for its items, attached photo
 * documents and digital forms. Each list model is built with a filter lambda, so the filter is
 * evaluated at refresh time against the current Delivery and document ID list. Delivery must
 * therefore be assigned before any refresh runs. Changing tabs rebuilds the toolbar and refreshes
 * the list for that tab. Edits to the delivery reveal a save button that stays visible until Save
 * runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Media;
using Selnoto.Classes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DynamicData.Binding;
using ObmeLor.Avalonia;
using ObmeLor.Avalonia.Components;
using ObmeLor.Avalonia.Dialogs;
using ObmeLor.Avalonia.Platform;
using ObmeLor.Core;
using PRS.Avalonia.Components;
using PRS.Avalonia.DigitalForms;

namespace PRS.Avalonia.Modules;

public partial class DeliveryViewModel : ModuleViewModel
{
    [ObservableProperty] private DeliveryShell _delivery;
    [ObservableProperty] private DeliveryDocumentModel _deliveryDocuments;

    [ObservableProperty] private DocumentModel _documents;
    [ObservableProperty] private DeliveryItemModel _deliveryItems;
    
    [ObservableProperty] private int _tabIndex;
    [ObservableProperty] private bool _hasMap;

    private AvaloniaMenuItem _addPhotoMenuItem;
    private AvaloniaMenuItem _saveButton;
    
    public override string Title => "Delivery Details";
    
    [ObservableProperty] private DigitalFormModel _digitalForms;
    [ObservableProperty] private DeliveryFormModel _forms;
    
    private AvaloniaMenuItem _addFormMenuItem;
    private readonly List<Guid> _documentIdList = new();

    /// <summary>
    /// Builds the photo and save toolbar items and the item and document list models; the save
    /// button starts hidden because nothing has been edited yet.
    /// </summary>
    public DeliveryViewModel()
    {
        // The plus button opens a small menu offering a camera capture or a library pick.
        _addPhotoMenuItem = new AvaloniaMenuItem(Images.plus, () =>
        {
            var menu = new CoreMenu<IImage>();
            menu.AddItem("Take Photo", TakePhoto);
            menu.AddItem("Browse Library", BrowseLibrary);
            return menu;
        });
        PrimaryMenu.Add(_addPhotoMenuItem);
        
        _saveButton = new AvaloniaMenuItem(Images.save, Save)
        {
            IsVisible = false
        };
        PrimaryMenu.Add(_saveButton);
        
        // Delivery links are matched by the delivery's ID, read when the model refreshes rather
        // than now.
        DeliveryDocuments = new DeliveryDocumentModel(DataAccess, () =>
        {
            return FilterBuilder
                .IsEqualTo(Filter<DeliveryDocument>.Where(x => x.Entity.ID), Delivery.ID);
        });
        // Documents are matched by the IDs gathered in _documentIdList, so this model is only
        // meaningful after RefreshDocsAsync has filled that list.
        Documents = new DocumentModel(DataAccess, () =>
        {
            return FilterBuilder
                .InList(Filter<ObmeLor.Core.Document>.Where(x => x.ID), _documentIdList.ToArray());
        });
        
        DeliveryItems = new DeliveryItemModel(DataAccess, () => 
        {
            return FilterBuilder
                .IsEqualTo(Filter<DeliveryItem>.Where(x => x.Delivery.ID), Delivery.ID);
        });
    }
    
    /// <summary>
    /// Saves the delivery and hides the save button again until the next property change shows it.
    /// </summary>
    private async Task<bool> Save()
    {
        await Delivery.SaveAsync("Saved On Mobile Device.");
        _saveButton.IsVisible = false;
        return true;
    }

    public override bool OnBackButtonPressed()
    {
        return ConfirmChanges(Delivery);
    }

    /// <summary>
    /// Any property change on the new shell reveals the save button.
    /// </summary>
    partial void OnDeliveryChanged(DeliveryShell value)
    {
        if (value != null)
            value.WhenAnyPropertyChanged()
                .Subscribe(shell => { ValueOnPropertyChanged(); });
        
        _addFormMenuItem = new AvaloniaMenuItem(Images.plus, AddForm); 
        // The forms model and its add button are rebuilt for each assigned delivery, and the forms
        // are loaded immediately rather than when the forms tab opens.
        Forms = new DeliveryFormModel(DataAccess, () =>
        {
            return FilterBuilder
                .IsEqualTo(Filter<DeliveryForm>.Where(x => x.Parent.ID), Delivery.ID);
        });
        Forms.Refresh(true);
        DigitalForms = Repositories.DigitalForms();
    }

    private void ValueOnPropertyChanged()
    {
        _saveButton.IsVisible = true;
    }
    
    protected override async Task<TimeSpan> OnRefresh()
    {
        return TimeSpan.Zero;
    }

    /// <summary>
    /// The photo button and form button are cleared first so items from the previous tab never
    /// linger; removing the form button before tab 4 re-adds it also keeps it from being added
    /// twice.
    /// </summary>
    partial void OnTabIndexChanged(int value)
    {
        _addPhotoMenuItem.IsVisible = false;
        PrimaryMenu.Items.Remove(_addFormMenuItem);
        
        switch (value)
        {
            case 0:
            case 1:
                break;
            case 2:
                DeliveryItems.Refresh(true);
                break;
            // The document refresh runs without being awaited here, and any failure is reported
            // through the error dialog.
            case 3:
                MessageDialog.ErrorIfFail(RefreshDocsAsync(), message: "Failed to refresh documents");
                // Photos can be added only while the delivery is undelivered, which is shown by
                // Delivered still holding DateTime.MinValue.
                if (Delivery.Delivered == DateTime.MinValue)
                    _addPhotoMenuItem.IsVisible = true;
                break;
            case 4:
            {
                PrimaryMenu.Add(_addFormMenuItem);
                break;
            }
        }
    }
    
    private bool RefreshDocs()
    {
        return RefreshDocsAsync().Result;
    }
    
    /// <summary>
    /// The order matters: delivery links are loaded first to collect document IDs, then Documents
    /// is refreshed with a filter that reads those IDs. An empty link list yields an empty ID list
    /// for the filter.
    /// </summary>
    private async Task<bool> RefreshDocsAsync()
    {
        await DeliveryDocuments.RefreshAsync(true);
        _documentIdList.Clear();
        foreach (DeliveryDocumentShell shell in DeliveryDocuments)
        {
            _documentIdList.Add(shell.DocumentID);
        }

        await Documents.RefreshAsync(true);
        return true;
    }

    /// <summary>
    /// Handles a null result or zero-length data by doing nothing. Any exception is logged and
    /// shown to the user, and the method returns true in every case.
    /// </summary>
    private async Task<bool> AddImage<T, TOptions>(TOptions options)
        where T : MobileDocumentSource
        where TOptions : MobileImageOptions<T>
    {
        try
        {
            MobileDocument? document =
                await MobileDocument.From(App.TopLevel, options);
            if (document?.Data != null && document.Data.Length > 0)
            {
                string extension = Path.GetExtension(document.FileName);
                // Renames the file to the current timestamp while keeping its extension; for
                // example, a picked file ending in .jpg becomes a year-month-day
                // hour:minute:second name followed by .jpg.
                document.FileName = Path.ChangeExtension(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), extension);

                // The Document record is saved first so its ID exists before the delivery link
                // that points to it is created.
                DocumentModel documentModel =
                    new DocumentModel(DataAccess, () => Filter.None<ObmeLor.Core.Document>());
                DocumentShell newDocument = documentModel.CreateItem();
                newDocument.FileName = document.FileName;
                newDocument.Data = document.Data;
                newDocument.CRC = CoreUtils.CalculateCRC(document.Data);
                newDocument.TimeStamp = DateTime.Now;
                await newDocument.SaveAsync("Created on Mobile Device");

                DeliveryDocumentShell deliveryDocument = DeliveryDocuments.CreateItem();
                // Stores a 256 by 256 thumbnail on the link record alongside the full document.
                deliveryDocument.Thumbnail = PlatformTools.ImageTools.CreateThumbnail(document.Data, 256, 256);
                deliveryDocument.DocumentID = newDocument.ID;
                deliveryDocument.Entity.Entity.ID = Delivery.ID;
                deliveryDocument.FileName = document.FileName;
                await deliveryDocument.SaveAsync("Created On Mobile Device");
            }
        }
        catch (Exception e)
        {
            PlatformTools.Logger.LogExceptionMessage(e, "");
            await MessageDialog.ShowError(e);
        }

        return true;
    }
    
    /// <summary>
    /// After adding a photo, the document lists are refreshed so the new image appears.
    /// </summary>
    private async Task<bool> TakePhoto()
    {
        await AddImage<MobileDocumentCameraSource, MobileDocumentCameraOptions>(PhotoUtils.CreateCameraOptions());
        await RefreshDocsAsync();
        return true;
    }

    private async Task<bool> BrowseLibrary()
    {
        await AddImage<MobileDocumentPhotoLibrarySource, MobileDocumentPhotoLibraryOptions>(PhotoUtils
            .CreatePhotoLibraryOptions());
        await RefreshDocsAsync();
        return true;
    }

    /// <summary>
    /// Cancelling the picker leaves the forms untouched. Otherwise a new link is filled from the
    /// chosen form's ID, code, description and description expression, then opened in the form
    /// editor without being saved here.
    /// </summary>
    private async Task<bool> AddForm()
    {
        DigitalFormShell? selected = await FormsList.SelectForm<DeliveryForm, Delivery, DeliveryLink>(DigitalForms);
        if (selected == null)
            return true;
        DeliveryFormShell link = Forms.CreateItem();
        link.ParentID = Delivery.ID;
        link.FormID = selected.ID;
        link.FormCode = selected.Code;
        link.FormDescription = selected.Description;
        link.FormDescriptionExpression = selected.DescriptionExpression;

        DigitalFormsHostViewModel<DeliveryFormModel, DeliveryFormShell, Delivery, DeliveryLink, DeliveryForm>.EditForm(
            Forms, link,
            Delivery);
        return true;
    }

    [RelayCommand]
    private void FormClicked(DeliveryFormShell shell)
    {
        DigitalFormsHostViewModel<DeliveryFormModel, DeliveryFormShell, Delivery, DeliveryLink, DeliveryForm>.EditForm(
            Forms, shell,
            Delivery);
    }
    
    [RelayCommand]
    private void ViewImage(DocumentShell shell)
    {
        // The viewer receives the document's raw bytes through its initialisation callback.
        Navigation.Navigate<ImageViewerViewModel>(model => { model.Data = shell.Data; });
    }
    
    [RelayCommand]
    private async Task SelectDeliveryType()
    {
        DeliveryTypeShell? value = await SelectionViewModel.SelectDeliveryType();
        if(value == null)
            return;
        
        Delivery.TypeDescription = value.Description;
        Delivery.TypeID = value.ID;
    }
    
    [RelayCommand]
    private async Task SelectDeliveryJob()
    {
        // Copies the job's ID, name and number so the delivery shows the job without a further
        // lookup.
        JobShell? value = await SelectionViewModel.SelectJob();
        if(value == null)
            return;
        
        Delivery.JobID = value.ID;
        Delivery.JobName = value.Name;
        Delivery.JobNumber = value.JobNumber;
    }
    
    [RelayCommand]
    private async Task SelectDeliveryContact()
    {
        ContactShell? value = await SelectionViewModel.SelectContact();
        if(value == null)
            return;
        
        Delivery.ContactID = value.ID;
        Delivery.ContactName = value.Name;
    }
    
    [RelayCommand]
    private async Task CompleteDelivery()
    {
        Delivery.Delivered = Delivery.Delivered == DateTime.MinValue ? DateTime.Now : DateTime.MinValue;
        await Delivery.SaveAsync("Completed Delivery on Mobile Device");
        Navigation.Back();
    }
}
