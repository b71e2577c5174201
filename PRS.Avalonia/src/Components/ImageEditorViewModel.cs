/*
 * Loads one document by DocumentID when the view model is activated, then reads the first match on
 * refresh. The Save menu item writes back the image that the view supplies through GetImage,
 * setting the data, CRC and time stamp, and then hands the saved bytes to OnSave. OnActivated must
 * run before OnRefresh or Save, because both use DocumentModel.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using ObmeLor.Avalonia;
using ObmeLor.Core;
using PRS.Avalonia.Modules;

namespace PRS.Avalonia.Components;

public partial class ImageEditorViewModel : ModuleViewModel
{
    public override string Title => "Image Editor";
    [ObservableProperty] private Guid _documentID;
    [ObservableProperty] private Action<byte[]>? _onSave;
    
    [ObservableProperty] private DocumentShell? _document;
    
    [ObservableProperty] 
    [NotNull]
    private DocumentModel? _documentModel;
    
    [ObservableProperty] private Func<byte[]?>? _getImage;
    
    [ObservableProperty] private bool _imageChanged;
    
    public ImageEditorViewModel() : base()
    {
        PrimaryMenu.Add(new AvaloniaMenuItem(Images.save, Save));
    }

    protected override Task OnActivated()
    {
        // The filter and the cache file name are lambdas, so they read DocumentID when they are
        // evaluated, not when the model is built.
        DocumentModel = new DocumentModel(DataAccess, () => Filter<Document>.Where(x => x.ID).IsEqualTo(DocumentID), () => DefaultCacheFileName<DocumentShell>(DocumentID));
        return Task.CompletedTask;
    }

    protected override async Task<TimeSpan> OnRefresh()
    {
        await DocumentModel.RefreshAsync(false);
        // With no matching record a blank DocumentShell is used, so Document is never null after a
        // refresh.
        Document = DocumentModel.FirstOrDefault() ?? new DocumentShell();
        // Each refresh writes the loaded bytes to a file named after the document ID in the core
        // path, and Save overwrites that same file.
        File.WriteAllBytes(Path.Combine(CoreUtils.GetPath(), $"{Document.ID} - load.png"), Document.Data);
        return TimeSpan.Zero;
    }

    private async Task<bool> Save()
    {
        // Nothing is written unless the editor reported a change and the view has assigned the
        // export callback.
        if (ImageChanged && GetImage != null)
        {
            if (Document != null)
            {
                ProgressVisible = true;
                var data = GetImage.Invoke();
                
                Document.Data = data;
                Document.CRC = CoreUtils.CalculateCRC(data);
                Document.TimeStamp = DateTime.Now;
                
                await DocumentModel.SaveAsync("Updated from Mobile Device");
                File.WriteAllBytes(Path.Combine(CoreUtils.GetPath(), $"{Document.ID} - load.png"), Document.Data);
                OnSave?.Invoke(Document.Data);
                ProgressVisible = false;
            }
        }

        // This is reached whether or not anything was saved, so the page closes in both cases.
        Navigation.Back();
        return true;
    }
}
