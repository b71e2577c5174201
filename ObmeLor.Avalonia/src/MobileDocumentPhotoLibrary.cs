/*
 * Supplies photo library picking as a document source, either one image through the base capture
 * path or several through FromMany. Both paths check permission before any picker opens, and this
 * source gives its own permission name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using ObmeLor.Avalonia.Dialogs;
using ObmeLor.Avalonia.Platform;

namespace ObmeLor.Avalonia;

public class
    MobileDocumentPhotoLibraryOptions : MobileImageOptions<MobileDocumentPhotoLibrarySource>
{
}

public class
    MobileDocumentPhotoLibrarySource : MobileImageSource<MobileDocumentPhotoLibrarySource,
    MobileDocumentPhotoLibraryOptions>
{
    public MobileDocumentPhotoLibrarySource(MobileDocumentPhotoLibraryOptions options) : base(options)
    {
    }

    protected override string PermissionName => "Photo library";

    protected override async Task<bool> IsEnabled()
    {
        return await PlatformTools.Permissions.IsPermitted(Permission.PhotoLibrary);
    }

    protected override async Task<ImageFile?> Capture(TopLevel window)
    {
        return await PlatformTools.ImageTools.PickPhotoAsync(window,
            Options.Compression,
            Options.Constraints);
    }

    /// <summary>
    /// Returns an empty array rather than throwing when permission is refused or picking fails;
    /// failures are logged and reported in a message dialog. The limit is passed straight to the
    /// picker.
    /// </summary>
    public async Task<MobileDocument[]> FromMany(TopLevel window, int limit)
    {
        if (!await EnsurePermitted()) return Array.Empty<MobileDocument>();

        try
        {
            var images = await PlatformTools.ImageTools.PickPhotosAsync(window,
                Options.Compression,
                Options.Constraints,
                limit);

            var documents = new List<MobileDocument>();

            foreach (var image in images)
            {
                // A picked image may already carry its bytes; otherwise they are read from its
                // path. Only the bare file name is kept, e.g. a/b/c.jpg becomes c.jpg.
                var bytes = image.Data ??
                            await File.ReadAllBytesAsync(image.FileName, CancellationToken.None);
                documents.Add(new MobileDocument(Path.GetFileName(image.FileName), bytes));
            }

            return documents.ToArray();
        }
        catch (Exception ex)
        {
            PlatformTools.Logger.LogExceptionMessage(ex, "FromMany(ERR)");
            await MessageDialog.ShowMessage("Oops! Something went wrong!\n" + ex.Message);
            return Array.Empty<MobileDocument>();
        }
    }
}
