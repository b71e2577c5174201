/*
 * Editor that starts hidden and with editing hidden, with nothing extra to clone.
 */
namespace ObmeLor.Core;

public class NullEditor : BaseEditor
{
    public NullEditor()
    {
        Visible = Visible.Hidden;
        Editable = Editable.Hidden;
    }

    protected override BaseEditor DoClone()
    {
        return new NullEditor();
    }
}
