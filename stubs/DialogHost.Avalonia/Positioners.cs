// Stand-in for the DialogHost.Avalonia package's positioner types, which are not served here: the
// interfaces a popup positioner implements, and the alignment positioner's type, of which only the
// name is used (as an owner of the margin property).
using Avalonia;

namespace DialogHostAvalonia.Positioners;

public interface IDialogPopupPositioner
{
    /// <summary>
    /// Where the popup of the given size goes within the anchor.
    /// </summary>
    Rect Update(Size anchorRectangle, Size size);
}

public interface IDialogPopupPositionerConstrainable
{
    /// <summary>
    /// The size the popup may take out of the available size.
    /// </summary>
    Size Constrain(Size availableSize);
}

public class AlignmentDialogPopupPositioner : AvaloniaObject
{
}
