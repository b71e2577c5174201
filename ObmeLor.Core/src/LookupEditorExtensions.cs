/*
 * Tells whether a lookup editor is an EnumLookupEditor or derives from one.
 */
namespace ObmeLor.Core;

public static class LookupEditorExtensions
{
    public static bool IsEnumEditor(this ILookupEditor editor) => editor is EnumLookupEditor;    
}
