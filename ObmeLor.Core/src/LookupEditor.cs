/*
 * Data lookup editor over a type and extra fields, cloned through the shared lookup-editor copy.
 */
using System;

namespace ObmeLor.Core;

public class LookupEditor : DataLookupEditor
{
    public LookupEditor(Type type, params string[] otherfields) : base(type, otherfields)
    {
    }

    protected override BaseEditor DoClone()
    {
        return CloneDataLookupEditor();
    }

}
