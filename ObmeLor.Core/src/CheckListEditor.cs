/*
 * Combo-based editor that adds a column width and a height, 100 and 300 by default.
 */
namespace ObmeLor.Core;

public class CheckListEditor : BaseComboEditor
{
    public CheckListEditor(Type generator) : base(generator)
    {
        ColumnWidth = 100.0;
        Height = 300.0;
    }

    public double ColumnWidth { get; set; }
    public double Height { get; set; }

    protected override BaseEditor DoClone()
    {
        var result = CloneBaseComboEditor();
        // The base clone is typed as BaseEditor, so the two dimensions are copied only when it is
        // a CheckListEditor.
        if (result is CheckListEditor listEditor)
        {
            listEditor.ColumnWidth = ColumnWidth;
            listEditor.Height = Height;
        }
        return result;
    }
}
