/*
 * Shows an image and sizes the Image control to match its source. When the DataContext becomes an
 * ImageViewerViewModel, the view gives it a callback that exports the Editor's image as bytes and
 * a getter for the Editor control. Editor change events set the view model's ImageChanged flag.
 */
using System;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using ObmeLor.Avalonia;
using Avalonia;
using ObmeLor.Avalonia.Components;

namespace PRS.Avalonia.Components;

public partial class ImageViewerView : UserControl
{
    private ImageViewerViewModel? ViewModel;
    public ImageViewerView()
    {
        InitializeComponent();
        // This runs on every Source change, and a null source leaves the previous width and height
        // in place.
        Image.GetPropertyChangedObservable(Image.SourceProperty).Subscribe(x =>
        {
            if (Image.Source != null)
            {
                Image.Width = Image.Source.Size.Width;
                Image.Height = Image.Source.Size.Height;
            }
        });
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        ViewModel = DataContext as ImageViewerViewModel;
        if (ViewModel != null)
        {
            ViewModel.GetImage = GetImage;
            ViewModel.GetEditor = () => Editor;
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
