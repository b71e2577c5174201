/*
 * Holds a read-only scale factor set at construction.
 */
namespace ObmeLor.Avalonia.Components;

public class ImageEditorState
{
    public ImageEditorState(double scaleFactor)
    {
        ScaleFactor = scaleFactor;
    }
    
    public double ScaleFactor { get; }
}
