/*
 * When the DataContext becomes an ImageEditorViewModel, the view gives it a callback that exports
 * the Editor control's image as bytes. The view also sets the view model's ImageChanged flag
 * whenever the editor raises its change event.
 */
using System;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using ObmeLor.Avalonia;
using Avalonia;
using ObmeLor.Avalonia.Components;

namespace PRS.Avalonia.Components;

public partial class ImageEditorView : UserControl
{
    private ImageEditorViewModel? ViewModel;
    public ImageEditorView()
    {
        InitializeComponent();
    }
    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // The as-cast leaves ViewModel null for any other DataContext, so the change handler then
        // does nothing.
        ViewModel = DataContext as ImageEditorViewModel;
        if (ViewModel != null)
        {
            ViewModel.GetImage = GetImage;
        }
    }

    private byte[]? GetImage()
    {
        return Editor.SaveImage();
    }

    private void ImageEditor_Changed(object? sender, EventArgs e)
    {
        if(ViewModel != null)
            ViewModel.ImageChanged = true;
    }
}
