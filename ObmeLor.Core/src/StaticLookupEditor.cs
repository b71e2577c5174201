/*
 * Base for lookup editors whose values come from code rather than a data query. It holds the
 * lookup type, the width and the empty-choice flag.
 */
using System;

namespace ObmeLor.Core
{
    public abstract class StaticLookupEditor : BaseEditor, ILookupEditor, IButtonEditor
    {
        public abstract CoreTable Values(string columnname, BaseObject[]? items = null);
        public abstract void Clear();
        public virtual bool AllowEmpty { get; set; } = true;

        public StaticLookupEditor(Type type)
        {
            Type = type;
            LookupWidth = int.MaxValue;
        }

        public Type? Type { get; set; }
        public int LookupWidth { get; set; }

        public EditorButton[]? Buttons { get; set; }

        public StaticLookupEditor? CloneStaticLookupEditor()
        {
            // Requires a constructor on the runtime type that takes one Type. Only the width and
            // the empty-choice flag are copied; buttons are not.
            var editor = Activator.CreateInstance(GetType(), Type) as StaticLookupEditor;
            editor!.LookupWidth = LookupWidth;
            editor.AllowEmpty = AllowEmpty;

            return editor;
        }

    }
}
