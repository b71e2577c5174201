/*
 * Typed lookups of a form's editor controls. The generic TryFindEditor narrows the form's own
 * lookup to one control type, and the FindEditor overloads turn the try result into a nullable
 * return.
 */
using System.Diagnostics.CodeAnalysis;

namespace ObmeLor.DynamicGrid;
/// <summary>
/// Adds new extensions methods on <see cref="IDynamicEditorForm"/> for UI related operations
/// </summary>
public static class DynamicEditorFormExtensions
{
    public static bool TryFindEditor<TEditor>(this IDynamicEditorForm form, string columnname, [NotNullWhen(true)] out TEditor? editor) 
        where TEditor : BaseDynamicEditorControl
    {
        // A control found under the column that is not a TEditor counts as not found, so the
        // method returns false instead of failing a cast.
        if (form.TryFindEditor(columnname, out var e) && e is TEditor te)
        {
            editor = te;
            return true;
        }

        editor = default;
        return false;
    }

    public static IDynamicEditorControl? FindEditor(this IDynamicEditorForm form, string columnName)
    {
        // The boolean result is ignored; a missing editor gives null.
        form.TryFindEditor(columnName, out var editor);
        return editor;
    }

    public static TEditor? FindEditor<TEditor>(this IDynamicEditorForm form, string columnName) 
        where TEditor : BaseDynamicEditorControl
    {
        form.TryFindEditor<TEditor>(columnName, out var editor);
        return editor;
    }
}
