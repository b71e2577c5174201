using Avalonia;
using Avalonia.Layout;
using DialogHostAvalonia.Positioners;

namespace ObmeLor.Avalonia.Dialogs;

/// <summary>
///     Positioner that aligns a popup within the placement target.
/// </summary>
/// <remarks>
///     The popup is aligned according to the alignment of its content when the content is an
///     <see cref="IAlignedPopup"/>; otherwise it is centered.
/// </remarks>
public class PopupPositioner : AvaloniaObject, IDialogPopupPositioner, IDialogPopupPositionerConstrainable
{
    /// <summary>
    ///     Defines the <see cref="Margin"/> property.
    /// </summary>
    public static readonly StyledProperty<Thickness> MarginProperty =
        Layoutable.MarginProperty.AddOwner<AlignmentDialogPopupPositioner>();
    
    public static readonly StyledProperty<object?> ContentProperty =
        AvaloniaProperty.Register<PopupPositioner, object?>(nameof(Content));
    
    /// <summary>
    ///     Gets or sets the margin around the popup.
    /// </summary>
    /// <remarks>
    ///     Modifying the margin can be used to move the popup so that it does not exactly align to the edge of the
    ///     placement target.
    /// </remarks>
    public Thickness Margin
    {
        get => GetValue(MarginProperty);
        set => SetValue(MarginProperty, value);
    }

    /// <summary>
    ///     Gets or sets the content whose alignment determines where the popup is placed.
    /// </summary>
    public object? Content
    {
        get => GetValue(ContentProperty);
        set => SetValue(ContentProperty, value);
    }
    
    private HorizontalAlignment GetHorizontalAlignment() => Content is IAlignedPopup popup ? popup.HorizontalAlignment : HorizontalAlignment.Center;
    private VerticalAlignment GetVerticalAlignment() => Content is IAlignedPopup popup ? popup.VerticalAlignment : VerticalAlignment.Center;

    /// <inheritdoc />
    public Rect Update(Size anchorRectangle, Size size)
    {
        // The anchor is shrunk by the margin before alignment, and the margin's left and top are
        // added back afterwards.
        Thickness margin = GetValue(MarginProperty);

        Rect anchor = new Rect(anchorRectangle).Deflate(margin);
        Rect popup = new Rect(size);

        HorizontalAlignment horizontalAlignment = GetHorizontalAlignment();
        VerticalAlignment verticalAlignment = GetVerticalAlignment();

        // A zero width on stretch lets Align size the popup to the anchor's full width instead of
        // keeping the measured width.
        if (horizontalAlignment == HorizontalAlignment.Stretch)
            popup = popup.WithWidth(0);
        if (verticalAlignment == VerticalAlignment.Stretch)
            popup = popup.WithHeight(0);

        // Alignment falls back to center when Content is not an IAlignedPopup, so a null Content
        // is centered.
        Rect aligned = popup.Align(anchor, horizontalAlignment, verticalAlignment);
        return new Rect(
            margin.Left + aligned.Left,
            margin.Top + aligned.Top,
            aligned.Width,
            aligned.Height);
    }

    /// <inheritdoc />
    public Size Constrain(Size availableSize) => availableSize.Deflate(Margin);
}
