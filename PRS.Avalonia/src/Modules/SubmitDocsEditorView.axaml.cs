/*
 * Links an image editor to its view model: when a SubmitDocsEditorViewModel becomes the data
 * context, it receives a delegate returning the editor's saved image bytes, and editor changes set
 * its ImageChanged flag.
 */
using System;
using Avalonia.Controls;

namespace PRS.Avalonia.Modules;

public partial class SubmitDocsEditorView : UserControl
{
    public SubmitDocsEditorView()
    {
        InitializeComponent();
    }

    private SubmitDocsEditorViewModel ViewModel;

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // Any other data context gives null, so the change handler then sets nothing.
        ViewModel = DataContext as SubmitDocsEditorViewModel;
        if (ViewModel != null)
        {
            ViewModel.GetImage = GetImage;
        }
    }

    private byte[] GetImage() => Editor.SaveImage();

    private void ImageEditor_Changed(object sender, EventArgs e)
    {
        if (ViewModel != null)
            ViewModel.ImageChanged = true;
    }
}
