/*
 * Base for number editors, shown by default as a right-aligned column 70 wide, with an overridable
 * digit count.
 */
namespace ObmeLor.Core;

public abstract class NumericEditor : BaseEditor
{
    protected NumericEditor(int digits) : base()
    {
        Visible = Visible.Default;
        Width = 70;
        Alignment = Alignment.MiddleRight;
        Digits = digits;
    }

    public virtual int Digits { get; set; }
}
