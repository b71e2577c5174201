using System;
using System.Threading.Tasks;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;

using ObmeLor.Avalonia;
using ObmeLor.Core;

using PRSClasses;

namespace PRS.Avalonia.Modules;

public partial class TaskEditView : UserControl
{
    private TaskEditViewModel? ViewModel;

    public TaskEditView()
    {
        InitializeComponent();
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);

        // The cast yields null for any other DataContext, and in that case the photo actions below
        // are left untouched.
        ViewModel = DataContext as TaskEditViewModel;
        
        if (ViewModel is not null)
        {
            // Both actions differ only in image source and options; each passes AddSource to
            // Documents.AddImage, so a shell handed to it is linked to this view's task shell.
            ViewModel.TakePhotoAction = async () =>
            {
                await Documents.AddImage<MobileDocumentCameraSource, MobileDocumentCameraOptions, KanbanDocumentShell>(PhotoUtils.CreateCameraOptions(), AddSource);
            };
            ViewModel.BrowseLibraryAction = async () =>
            {
                await Documents.AddImage<MobileDocumentPhotoLibrarySource, MobileDocumentPhotoLibraryOptions,
                    KanbanDocumentShell>(PhotoUtils.CreatePhotoLibraryOptions(), AddSource);
            };
        }
    }
    
    /// <summary>
    /// Returns an already completed true result; assigning ParentID is the only work done.
    /// </summary>
    private Task<bool> AddSource(KanbanDocumentShell shell)
    {
        // Falls back to Guid.Empty when no TaskEditViewModel is bound.
        shell.ParentID = ViewModel?.Shell.ID ?? Guid.Empty;
        return Task.FromResult(true);
    }
    
}
