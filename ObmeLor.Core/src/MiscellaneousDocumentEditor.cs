/*
 * Document editor that accepts all files, cloned through the shared document-editor copy.
 */
namespace ObmeLor.Core;

public class MiscellaneousDocumentEditor : BaseDocumentEditor
{
    public MiscellaneousDocumentEditor() : base("All Files (*.*)|*.*")
    {

    }

    protected override BaseEditor DoClone()
    {
        return CloneBaseDocumentEditor();
    }
}
