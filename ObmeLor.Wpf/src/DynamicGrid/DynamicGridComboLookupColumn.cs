/*
 * Combo box column whose list comes from a ComboLookupEditor.
 */
using ObmeLor.Core;

#nullable enable

namespace ObmeLor.DynamicGrid;

public class DynamicGridComboLookupColumn : DynamicGridComboBoxColumn<ComboLookupEditor>
{
    public DynamicGridComboLookupColumn(DynamicGridColumn definition) : base(definition)
    {
    }
}
