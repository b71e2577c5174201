/*
 * Document editor limited to .wmf and .emf files; cloning goes through the base document clone.
 */
namespace ObmeLor.Core;

public class VectorDocumentEditor : BaseDocumentEditor
{
    public VectorDocumentEditor() : base("Vector Files (*.wmf;*.emf)|*.wmf;*.emf")
    {
    }

    protected override BaseEditor DoClone() => CloneBaseDocumentEditor()!;
}
