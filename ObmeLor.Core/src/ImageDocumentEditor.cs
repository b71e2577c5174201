/*
 * Document editor limited to image files, cloned through the shared document-editor copy.
 */
namespace ObmeLor.Core;

public class ImageDocumentEditor : BaseDocumentEditor
{
    public ImageDocumentEditor() : base("Image Files (*.jpg;*.png;*.bmp)|*.png;*.jpg;*.jpeg;*.bmp")
    {

    }

    protected override BaseEditor DoClone()
    {
        return CloneBaseDocumentEditor();
    }
}
