/*
 * Numeric editor with zero digits, for whole numbers.
 */
namespace ObmeLor.Core;

public class IntegerEditor : NumericEditor
{
    public IntegerEditor() : base(0)
    {
    }

    protected override BaseEditor DoClone()
    {
        return new IntegerEditor();
    }
}
