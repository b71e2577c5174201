/*
 * Document editor limited to image files. Its height, width and file-size limits start at
 * int.MaxValue.
 */
namespace ObmeLor.Core;

public class EmbeddedImageEditor : BaseDocumentEditor
{
    public EmbeddedImageEditor(): base("Image Files (*.jpg;*.png;*.bmp)|*.png;*.jpg;*.jpeg;*.bmp")
    {
        MaximumHeight = int.MaxValue;
        MaximumWidth = int.MaxValue;
        MaximumFileSize = int.MaxValue;
    }
    public int MaximumHeight { get; set; }
    public int MaximumWidth { get; set; }
    public int MaximumFileSize { get; set; }

    protected override BaseEditor DoClone()
    {
        // The cast throws InvalidCastException if the base clone is not an EmbeddedImageEditor,
        // and the three limits are copied after it.
        var result = (EmbeddedImageEditor) CloneBaseDocumentEditor();
        result.MaximumHeight = MaximumHeight;
        result.MaximumWidth = MaximumWidth;
        result.MaximumFileSize = MaximumFileSize;
        return result;
    }
}
