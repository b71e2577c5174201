/*
 * Rich text editor whose visible buttons default to Simple and are kept when it is cloned.
 */
namespace ObmeLor.Core;

public class RichTextEditor : BaseEditor
{
    protected override BaseEditor DoClone()
    {
        return new RichTextEditor() { VisibleButtons = VisibleButtons };
    }

    public RichTextEditorButtons VisibleButtons { get; set; } = RichTextEditorButtons.Simple;
}
