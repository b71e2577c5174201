using System.Collections.Generic;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using PropertyChanged;

namespace ObmeLor.Avalonia.Platform.Barcodes;

/// <summary>
/// Hosts the platform's native camera view (see <see cref="ICameraViewControl"/>), shown while
/// CameraEnabled is set. The platform control hands the barcodes it reads to
/// OnDetectionFinishedCommand as an <see cref="IReadOnlySet{BarcodeResult}"/>.
/// </summary>
[DoNotNotify]
public class CameraView : Decorator
{
    public static readonly StyledProperty<bool> CameraEnabledProperty =
        AvaloniaProperty.Register<CameraView, bool>(nameof(CameraEnabled));

    public static readonly StyledProperty<ICommand?> OnDetectionFinishedCommandProperty =
        AvaloniaProperty.Register<CameraView, ICommand?>(nameof(OnDetectionFinishedCommand));

    public bool CameraEnabled
    {
        get => GetValue(CameraEnabledProperty);
        set => SetValue(CameraEnabledProperty, value);
    }

    public ICommand? OnDetectionFinishedCommand
    {
        get => GetValue(OnDetectionFinishedCommandProperty);
        set => SetValue(OnDetectionFinishedCommandProperty, value);
    }

    public CameraView()
    {
        Child = new CameraViewControlHost { IsVisible = false };
    }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);
        if (change.Property == CameraEnabledProperty && Child is not null)
            Child.IsVisible = CameraEnabled;
    }
}

/// <summary>
/// One barcode read by the camera; RawValue is the text it holds.
/// </summary>
public record BarcodeResult(string RawValue);
