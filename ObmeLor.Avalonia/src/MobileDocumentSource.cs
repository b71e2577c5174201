/*
 * Base types for sources that produce a MobileDocument, such as camera or library captures. From
 * runs a fixed sequence: a permission check through IsEnabled, then Capture, then copying the
 * returned file into a new document, then ApplyOptions. Subclasses supply those three steps.
 * Failures are logged and shown to the user, and the caller still gets a document back, left empty
 * when permission is denied.
 */
using System;
using System.IO;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using ObmeLor.Avalonia.Dialogs;
using ObmeLor.Avalonia.Platform;

namespace ObmeLor.Avalonia;

public abstract class MobileDocumentSource
{
    public abstract Task<MobileDocument> From(TopLevel window);
}

public abstract class MobileDocumentSource<TOptions> : MobileDocumentSource
    where TOptions : class, IMobileDocumentOptions, new()
{
    protected MobileDocumentSource(TOptions options)
    {
        Options = options;
    }

    public TOptions Options { get; set; }

    /// <summary>
    /// Used only in the Settings prompt text; subclasses override it to name the access they need.
    /// </summary>
    protected virtual string PermissionName => "Camera";

    /// <summary>
    /// Returns true only when IsEnabled reports access. Otherwise it offers to open the platform
    /// settings and returns false whether or not the user accepts.
    /// </summary>
    protected async Task<bool> EnsurePermitted()
    {
        if (await IsEnabled())
        {
            return true;
        }

        if (await MessageDialog.ShowYesNo(
            $"{PermissionName} access is turned off for this app.\n\nWould you like to open Settings to allow it?"))
        {
            PlatformTools.Permissions.OpenSettings();
        }

        return false;
    }

    public override async Task<MobileDocument> From(TopLevel window)
    {
        var result = new MobileDocument();

        if (!await EnsurePermitted())
        {
            return result;
        }

        try
        {
            var file = await Capture(window);
            if (file != null)
            {
                // Without in-memory data, FileName is treated as a path: the bytes are read from
                // it and the full path is kept. With data present, only the file-name part is
                // kept.
                if (file.Data == null)
                {
                    result.FileName = file.FileName;
                    result.Data = await File.ReadAllBytesAsync(file.FileName);
                }
                else
                {
                    result.FileName = Path.GetFileName(file.FileName);
                    result.Data = file.Data;
                }
            }

            // This also runs when Capture returned null, so the options then apply to an empty
            // document.
            ApplyOptions(result);

            return result;
        }
        catch (Exception ex)
        {
            // If reading the file fails after FileName was set, the returned document has a name
            // but no data.
            PlatformTools.Logger.LogExceptionMessage(ex, "Capture(ERR)");
            await MessageDialog.ShowMessage("Oops! Something went wrong!\n" + ex.Message);
        }

        return result;
    }

    protected abstract Task<bool> IsEnabled();

    protected abstract Task<ImageFile> Capture(TopLevel window);

    protected abstract void ApplyOptions(MobileDocument document);
}
