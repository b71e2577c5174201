/*
 * A mostly read-only view of a cell style. CellAlignment uses one set of positions for both axes,
 * with Left and Top aliasing Start and Right and Bottom aliasing End.
 */
using System.Drawing;

namespace ObmeLor.Scripting;

public enum CellAlignment
{
    Start,
    Middle,
    End,
    Justify,
    Left = Start, Top = Start, Centre = Middle, Right = End, Bottom = End
}

public interface ICellStyle
{
    ISpreadsheet Spreadsheet { get; }
    IDataFormat DataFormat { get; set; }
    IFont Font { get; }
    Color Background { get; }
    Color Foreground { get; }
    CellAlignment VerticalAlignment { get; }
    CellAlignment HorizontalAlignment { get; }
    bool WrapText { get; }
}
