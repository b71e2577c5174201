/*
 * Edits one data-entry document in a view model whose file and tag list load together on refresh.
 * Only non-PDF files become editable, with their bytes exposed through DocumentData. The save menu
 * item writes an edited image back with a fresh CRC, timestamp and 256x256 thumbnail, saves the
 * data-entry record and navigates back. DataEntryDocument must be set before activation, because
 * the document filter and cache name read its DocumentID.
 */
using Avalonia.Controls;
using Selnoto.Classes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.Avalonia;
using ObmeLor.Avalonia.Components;
using ObmeLor.Avalonia.Platform;
using PRS.Avalonia.Components;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace PRS.Avalonia.Modules;

partial class SubmitDocsEditorViewModel : ModuleViewModel
{
    public override string Title => "Document Editor";
    
    [ObservableProperty]
    private DataEntryDocumentShell? _dataEntryDocument;

    [ObservableProperty]
    public DocumentShell? _document;

    [ObservableProperty]
    private byte[]? _documentData;

    [ObservableProperty]
    private DocumentModel? _documentModel;

    [ObservableProperty]
    private Func<byte[]?>? _getImage;

    [ObservableProperty]
    private bool _imageChanged;

    [ObservableProperty]
    private bool _isEditing;

    [ObservableProperty]
    private DataEntryTagModel _tags;

    [RelayCommand]
    private async Task PickTag()
    {
        var tag = await SelectTag();
        // A null result means the popup returned no tag, so the record keeps its tag and nothing
        // is saved.
        if (tag == null)
        {
            return;
        }

        // The tag change is saved at once, without waiting for the Save menu item.
        DataEntryDocument.TagID = tag.ID;
        DataEntryDocument.TagName = tag.Name;
        await DataEntryDocument.SaveAsync("Updated from Mobile Device");
    }

    private AvaloniaMenuItem SaveButton;
    
    public SubmitDocsEditorViewModel()
    {
        SaveButton = new AvaloniaMenuItem(Images.save, Save);

        PrimaryMenu.Add(SaveButton);

        // Tags holds every DataEntryTag, since its filter is All.
        Tags = new DataEntryTagModel(DataAccess, () => new Filter<DataEntryTag>().All(), () => DefaultCacheFileName<DataEntryTagShell>());
    }

    protected override Task OnActivated()
    {
        // The filter and cache file name are evaluated from DataEntryDocument.DocumentID, which is
        // why this is built on activation rather than in the constructor.
        DocumentModel = new DocumentModel(DataAccess,
            () => FilterBuilder.IsEqualTo<Document, Guid>(Filter<Document>.Where(x => x.ID), DataEntryDocument.DocumentID),
            () => DefaultCacheFileName<DocumentShell>(DataEntryDocument.DocumentID));
           
        return Task.CompletedTask;
    }


    protected override async Task<TimeSpan> OnRefresh()
    {
        // Both models refresh concurrently, and the first document found is the one edited.
        await Task.WhenAll(DocumentModel.RefreshAsync(), Tags.RefreshAsync());

        Document = DocumentModel.FirstOrDefault();

        // The extension is uppercased, so "scan.jpg" gives ".JPG" and IsEditing is true, while
        // "form.Pdf" gives ".PDF" and false.
        IsEditing = Document != null && Path.GetExtension(Document.FileName).ToUpper() != ".PDF";

        DocumentData = IsEditing ? Document?.Data : null;
        return TimeSpan.Zero;
    }

    public override bool OnBackButtonPressed()
    {
        DataEntryDocument.Cancel();
        return base.OnBackButtonPressed();
    }

    private async Task<bool> Save()
    {
        ProgressVisible = true;
        // The file is rewritten only when editing, the image was marked changed and a getter is
        // set.
        if (IsEditing && ImageChanged && GetImage != null && Document != null)
        {
            var imgData = GetImage();
            Document.Data = imgData;
            Document.CRC = CoreUtils.CalculateCRC(imgData);
            Document.TimeStamp = DateTime.Now;
            await DocumentModel.SaveAsync("Updated from Mobile Device");

            // The thumbnail is stored on the data-entry record, so the save below persists it.
            DataEntryDocument.Thumbnail = PlatformTools.ImageTools.CreateThumbnail(imgData, 256, 256);
        }
        // This save runs every time, even when no image was rewritten.
        await DataEntryDocument.SaveAsync("Updated from Mobile Device");

        ProgressVisible = false;
        Navigation.Back();
        return true;
    }

    private async Task<DataEntryTagShell?> SelectTag()
    {
        DataEntryTagShell[]? tags = await SelectionViewModel.ExecutePopup<DataEntryTagShell>(model =>
        {
            model.CanRefresh = false;
            model.SelectionTitle = "Choose Tag";
            model.Columns.Add(new AvaloniaDataGridTextColumn<DataEntryTagShell>()
            {
                Column = x => x.Name,
                Caption = "Tag",
                Width = GridLength.Star
            });
        }, args => Tags, true);

        // Only the first selected tag is used, and a null or empty selection yields null.
        if (tags != null && tags.FirstOrDefault() is { } tag)
        {
            return tag;
        }
        return null;
    }
}
