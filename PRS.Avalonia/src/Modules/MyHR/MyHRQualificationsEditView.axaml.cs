/*
 * Lets the user attach a camera or photo-library image to a qualification. A matching data context
 * gets its take-photo and browse-library actions wired to one generic AddImage routine. The
 * accordion's selected panel decides where the image goes: on the third panel it is handed to Docs
 * with its parent set to the current shell. Otherwise it is saved as a new document and linked as
 * the front or back photo. Capture or save failures are logged and shown as an error dialog.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

using ObmeLor.Avalonia;
using ObmeLor.Avalonia.Dialogs;
using ObmeLor.Avalonia.Platform;
using ObmeLor.Clients;
using ObmeLor.Core;

namespace PRS.Avalonia.Modules.MyHR;

public partial class MyHRQualificationsEditView : UserControl
{
    private MyHRQualificationsEditViewModel ViewModel;
    
    public MyHRQualificationsEditView()
    {
        this.InitializeComponent();
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        
        // A data context of any other type casts to null, so no actions are wired.
        ViewModel = DataContext as MyHRQualificationsEditViewModel;
        if (ViewModel != null)
        {
            ViewModel.TakePhotoAction = async () =>
            {
                await AddImage<MobileDocumentCameraSource, MobileDocumentCameraOptions, EmployeeQualificationDocumentShell>(PhotoUtils.CreateCameraOptions(), shell =>
                {
                    // Links the new document shell to the qualification being edited, or to
                    // Guid.Empty when there is no shell yet.
                    shell.ParentID = ViewModel?.Shell?.ID ?? Guid.Empty;
                    return Task.FromResult(true);
                });
            };
            ViewModel.BrowseLibraryAction = async () =>
            {
                await AddImage<MobileDocumentPhotoLibrarySource, MobileDocumentPhotoLibraryOptions, EmployeeQualificationDocumentShell>(PhotoUtils.CreatePhotoLibraryOptions(), shell =>
                {
                    shell.ParentID = ViewModel?.Shell?.ID ?? Guid.Empty;
                    return Task.FromResult(true);
                });
            };
        }
    }

    private async Task<bool> AddImage<T, TOptions, TShell>(TOptions options, Func<TShell, Task<bool>> customiseShell = null)
        where T : MobileDocumentSource
        where TOptions : MobileImageOptions<T>
        where TShell : class, IEntityDocumentShell
    {
        if (ViewModel == null)
            return false;

        // Index 0 is the front photo, 1 the back photo and 2 the document list.
        var index = Accordion.SelectedIndex;
        if (index == 2)
            return await Docs.AddImage<T, TOptions, TShell>(options, customiseShell);

        // The document stays null when capture throws, so the save block below is skipped and the
        // method returns false.
        MobileDocument document = null;
        try
        {
            document = await MobileDocument.From(App.TopLevel, options);
        }
        catch (Exception error)
        {
            PlatformTools.Logger.LogExceptionMessage(error, "");
            await MessageDialog.ShowError(error);
        }

        try
        {
            if (document?.Data != null && document.Data.Length > 0)
            {
                var extension = Path.GetExtension(document.FileName);
                // Only the extension of the picked file is kept, so a .jpg capture keeps .jpg
                // under a name built from the current local time.
                document.FileName = Path.ChangeExtension(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), extension);

                var doc = new Document()
                {
                    FileName = document.FileName,
                    Data = document.Data,
                    CRC = CoreUtils.CalculateCRC(document.Data),
                    TimeStamp = DateTime.Now
                };

                await ProgressDialog.Execute("Saving Image", () =>
                {

                    // The document is saved before its ID is copied onto the shell, so the link
                    // uses the ID it holds after saving.
                    Client.Save(doc, "Created on Mobile Device");

                    if (index == 0)
                    {
                        ViewModel.Shell.FrontPhotoID = doc.ID;
                        ViewModel.Shell.Save("Front Image Loaded from Mobile Device");

                        // Loads the saved document into a new photo row so the view model shows
                        // the image at once.
                        var photo = ViewModel.Photos.AddItem();
                        photo.Row = photo.Row.Table.LoadRow(doc);
                        ViewModel.FrontPhoto = photo;
                    }
                    else if (index == 1)
                    {
                        ViewModel.Shell.BackPhotoID = doc.ID;
                        ViewModel.Shell.Save("Back Image Loaded from Mobile Device");

                        var photo = ViewModel.Photos.AddItem();
                        photo.Row = photo.Row.Table.LoadRow(doc);
                        ViewModel.BackPhoto = photo;
                    }
                });
                return true;
            }
        }
        catch (Exception error)
        {
            PlatformTools.Logger.LogExceptionMessage(error, "");
            await MessageDialog.ShowError(error);
        }

        // Reached when the image is empty or missing, or after an error.
        return false;
    }
}
