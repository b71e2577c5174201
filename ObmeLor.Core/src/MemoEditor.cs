/*
 * Memo editor with a height that starts at zero and immediate updates that are on by default.
 */
namespace ObmeLor.Core;

public class MemoEditor : BaseEditor
{
    public double Height { get; set; }

    protected override BaseEditor DoClone()
    {
        return new MemoEditor(){ Height = Height, ImmediateUpdates = ImmediateUpdates };
    }

    public bool ImmediateUpdates { get; set; } = true;
}
