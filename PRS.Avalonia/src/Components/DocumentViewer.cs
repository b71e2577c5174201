using System;
using System.IO;
using Avalonia;
using Avalonia.Controls;
using ObmeLor.Avalonia.Converters;
using ObmeLor.Avalonia.Platform;

namespace PRS.Avalonia.Components;

/// <summary>
/// Shows a document's Data: each page of a PDF (a FileName ending in .pdf) as rendered by the
/// platform's PDF renderer, anything else as one image, stacked in a scroll viewer.
/// </summary>
public class DocumentViewer : UserControl
{
    public static readonly StyledProperty<byte[]?> DataProperty =
        AvaloniaProperty.Register<DocumentViewer, byte[]?>(nameof(Data));

    public static readonly StyledProperty<string?> FileNameProperty =
        AvaloniaProperty.Register<DocumentViewer, string?>(nameof(FileName));

    public byte[]? Data
    {
        get => GetValue(DataProperty);
        set => SetValue(DataProperty, value);
    }

    public string? FileName
    {
        get => GetValue(FileNameProperty);
        set => SetValue(FileNameProperty, value);
    }

    private readonly StackPanel _pages = new() { Spacing = 5 };

    public DocumentViewer()
    {
        Content = new ScrollViewer { Content = _pages };
    }

    protected override async void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);
        if (change.Property != DataProperty && change.Property != FileNameProperty)
            return;
        var (data, fileName) = (Data, FileName);
        try
        {
            var pages = data is not { Length: > 0 }
                ? []
                : string.Equals(Path.GetExtension(fileName), ".pdf", StringComparison.OrdinalIgnoreCase)
                    ? await PlatformTools.PdfRenderer.PdfToImagesAsync(data, 150)
                    : [data];
            // A newer document may have arrived while the pages were rendered.
            if (data != Data || fileName != FileName)
                return;
            _pages.Children.Clear();
            foreach (var page in pages)
                _pages.Children.Add(new Image { Source = ByteArrayToImageSourceConverter.Instance.Convert(page) });
        }
        catch (Exception e)
        {
            PlatformTools.Logger.LogExceptionMessage(e);
        }
    }
}
