using System;

namespace ObmeLor.Core;

/// <summary>
/// BaseEditor defines the behaviour of a column editor - how it should be rendered (e.g. column sequence),
/// and behaviours such as whether the column is editable or whether it is visible. 
/// </summary>
public interface IBaseEditor
{
    /// <summary>
    /// Visible and Editable are separate settings, so a column can be shown without being editable.
    /// </summary>
    Visible Visible { get; set; }
    Editable Editable { get; set; }

    string ToolTip { get; set; } // A hint as to the purpose of the column.
    Alignment Alignment { get; set; } // How the text in the column should be aligned.
    int Width { get; set; } // The width of the column.
    string Format { get; set; } // How the value should be formatted.

    /// <summary>
    /// The grid order and the card order are kept apart, so the same column may sit in different
    /// places in each.
    /// </summary>
    int ColumnSequence { get; set; } // Where the column should be rendered in the grid (left to right).
    int EditorSequence { get; set; } // Where the column editor should be rendered in the card, relative to other fields in the set.

    string Caption { get; set; }
    /// <summary>
    /// Name of the card page on which the editor is grouped.
    /// </summary>
    string Page { get; set; }
    Summary Summary { get; set; } // Whether a summary calculator should be accumulated for this column.

    /// <summary>
    /// Every attribute listed here is checked before access to the column is given.
    /// </summary>
    SecurityAttribute[] Security { get; set; } // A list of IAttributeSecurity, that will be checked to determine security.

    Type Information { get; set; } // A type that can provide additional information about the value. E.g. provide a logo, or a security status, etc.

    /// <summary>
    /// Returns a typed copy, so changing it leaves the shared editor as it was.
    /// </summary>
    BaseEditor CloneEditor();

    /// <summary>
    /// Untyped copy, for callers that only know the editor as an object.
    /// </summary>
    object Clone();

}

public interface ILookupEditor : IButtonEditor, IBaseEditor
{
    /// <summary>
    /// Entity type that the lookup draws its values from.
    /// </summary>
    Type Type { get; }
    /// <summary>
    /// When true, no value is a valid selection for the lookup.
    /// </summary>
    bool AllowEmpty { get; set; }
    int LookupWidth { get; set; }

    /// <summary>
    /// Return a CoreTable of lookup values - primarily ID, and a second column (the one passed in columnname)
    /// Used to look up the value of a lookup column.
    /// </summary>
    /// <param name="columnname"></param>
    /// <returns></returns>
    CoreTable Values(string columnname, BaseObject[] items = null);

    /// <summary>
    /// Drops the loaded lookup values so the next call to Values loads them again.
    /// </summary>
    void Clear();
}
