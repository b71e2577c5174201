/*
 * Picks a default editor from a property's type, or returns null when no branch matches.
 */
using System;

namespace ObmeLor.Core
{
    public static class EditorUtils
    {
        public static BaseEditor? GetEditor(Type type)
        {
            BaseEditor? editor = null;
            // The tests run in this order and the first match wins. The floating-point and ordinal
            // tests come before the IPackable and enum tests, so a type passing an earlier test
            // never reaches the later ones.
            if (type == typeof(bool))
            {
                editor = new CheckBoxEditor();
            }
            else if (type == typeof(DateTime))
            {
                editor = new DateTimeEditor();
            }
            else if (type == typeof(TimeSpan))
            {
                editor = new DurationEditor();
            }
            else if (type == typeof(string))
            {
                editor = new TextBoxEditor();
            }
            else if (type.IsFloatingPoint())
            {
                editor = new DoubleEditor();
            }
            else if (type.IsOrdinal())
            {
                editor = new IntegerEditor();
            }
            else if (typeof(IPackable).IsAssignableFrom(type))
            {
                editor = new NullEditor();
            }
            else if (type.IsEnum)
            {
                editor = new EnumLookupEditor(type);
            }

            // Null for any unmatched type, so callers must handle a missing editor.
            return editor;
        }
    }
}
