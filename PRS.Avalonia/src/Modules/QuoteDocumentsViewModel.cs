/*
 * Shows the documents attached to a quote and lets the user add photos from the camera or the
 * photo library, or remove them. Both menu entries lead to AddImage. AddImage gets the image,
 * saves it as a Document, then saves a QuoteDocument row that links that document's ID to the
 * quote. The list filter reads Quote when it runs, so Quote must be assigned before the list
 * loads.
 */
namespace PRS.Avalonia.Modules;

using System;
using System.Threading.Tasks;
using global::Avalonia.Controls;
using global::Avalonia.Media;
using global::Avalonia.Media.Imaging;
using Selnoto.Classes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ObmeLor.Avalonia;
using ObmeLor.Avalonia.Components;
using ObmeLor.Avalonia.Dialogs;
using ObmeLor.Avalonia.Platform;
using ObmeLor.Clients;
using ObmeLor.Core;

public partial class QuoteDocumentsViewModel : ModuleViewModel
{
    /// <summary>
    /// Not assigned here. It is read each time the Documents filter runs and when a new link row is
    /// saved.
    /// </summary>
    public QuoteShell Quote;

    public override string Title => "Quote Documents";

    [ObservableProperty] private QuoteDocumentModel _documents;

    public QuoteDocumentsViewModel()
    {
        // The filter is a lambda, so Quote.ID is read at query time rather than here. Rows are
        // limited to QuoteDocument entries whose Entity ID equals the quote's ID.
        Documents = new QuoteDocumentModel(DataAccess, () => Filter<QuoteDocument>.Where(x => x.Entity.ID).IsEqualTo(Quote.ID));

        // The plus button opens a menu with two entries, which call AddImage with camera or
        // photo-library options.
        ImageMenuButton = new AvaloniaMenuItem(Images.plus, () => 
            new CoreMenu<IImage>().AddItem("Take Photo", TakePhoto)
                .AddItem("Browse Library", BrowseLibrary));
        
        PrimaryMenu.Add(ImageMenuButton);        
    }

    private async Task<bool> TakePhoto()
    {
        await AddImage<MobileDocumentCameraSource, MobileDocumentCameraOptions, KanbanDocumentShell>(PhotoUtils.CreateCameraOptions());
        
        return true;
    }
    
    private async Task<bool> BrowseLibrary()
    {
        await AddImage<MobileDocumentPhotoLibrarySource, MobileDocumentPhotoLibraryOptions, KanbanDocumentShell>(PhotoUtils.CreatePhotoLibraryOptions());
        
        return true;
    }
    
    private async Task<bool> AddImage<T, TOptions, TShell>(TOptions options)
        where T: MobileDocumentSource
        where TOptions: MobileImageOptions<T>
    {
        MobileDocument? document = null;

        try
        {
            // If getting the image fails, the error is logged and shown. The document then stays
            // null, so the save block below does nothing.
            document = await MobileDocument.From<T>(App.TopLevel, options);
        }
        catch (Exception ex)
        {
            PlatformTools.Logger.LogExceptionMessage(ex);
            await MessageDialog.ShowError(ex);
        }

        try
        {
            // Null or zero-length data, such as from a capture that returned no image, skips
            // saving entirely.
            if (document?.Data != null && document.Data.Length != 0)
            {
                var ext = System.IO.Path.GetExtension(document.FileName);
                // The name becomes the current local time in yyyy-MM-dd HH:mm:ss form with the old
                // extension kept. For example, a file named photo.jpg becomes that timestamp
                // followed by .jpg.
                document.FileName = System.IO.Path.ChangeExtension(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), ext);

                var doc = new DocumentModel(DataAccess, () => Filter.None<Document>(), null).CreateItem();
                
                doc.FileName = document.FileName;
                doc.Data = document.Data;
                doc.CRC = CoreUtils.CalculateCRC(document.Data);
                doc.TimeStamp = DateTime.Now;
                // The Document is saved before the link row is built because the link stores
                // doc.ID.
                doc.Save("Created on Mobile Device");
                
                var vm = Documents.CreateItem();
                
                // Builds a 256 by 256 thumbnail from the raw image bytes for the list.
                vm.Thumbnail = PlatformTools.ImageTools.CreateThumbnail(document.Data, 256, 256);
                vm.DocumentID = doc.ID;
                vm.Entity.Entity.ID = Quote.ID;
                vm.FileName = document.FileName;

                vm.Save("Created On Mobile Device");
            }
        }
        catch (Exception ex)
        {
            // Errors while saving are logged and shown, and the method still returns true.
            PlatformTools.Logger.LogExceptionMessage(ex);
            await MessageDialog.ShowError(ex);
        }
        
        return true;
    }

    private AvaloniaMenuItem ImageMenuButton;
    [RelayCommand]
    private void RemoveImage(QuoteDocumentShell image)
    {
        Documents.DeleteItem(image);
        Client.Delete(image.Entity, "Deleted Purchase Order Item");
    }
}
