/*
 * Combo lookup editor built from a generator type and cloned entirely through the shared
 * combo-editor copy.
 */
using System;

namespace ObmeLor.Core;

public class ComboLookupEditor : BaseComboEditor
{
    public ComboLookupEditor(Type generator) : base(generator)
    {
        
    }

    protected override BaseEditor DoClone()
    {
        return CloneBaseComboEditor();
    }
}
