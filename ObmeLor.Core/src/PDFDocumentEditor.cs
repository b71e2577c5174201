/*
 * Document editor whose file filter allows only PDF files, cloned through the shared
 * document-editor copy.
 */
namespace ObmeLor.Core;

public class PDFDocumentEditor : BaseDocumentEditor
{
    public PDFDocumentEditor() : base("PDF Files (*.pdf)|*.PDF")
    {

    }

    protected override BaseEditor DoClone()
    {
        return CloneBaseDocumentEditor();
    }
}
