/*
 * Combo-based editor built from a generator type, cloned through the shared combo-editor copy.
 */
using System;

namespace ObmeLor.Core;

public class MultiLookupEditor : BaseComboEditor
{
    public MultiLookupEditor(Type generator) : base(generator)
    {
    }

    protected override BaseEditor DoClone()
    {
        return CloneBaseComboEditor();
    }
}
