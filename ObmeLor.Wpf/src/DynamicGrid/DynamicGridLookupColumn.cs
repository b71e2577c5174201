/*
 * Combo box column for LookupEditor that adds nothing beyond the base class.
 */
using ObmeLor.Core;
using Syncfusion.UI.Xaml.Grid;

namespace ObmeLor.DynamicGrid;

public class DynamicGridLookupColumn : DynamicGridComboBoxColumn<LookupEditor>
{
    public DynamicGridLookupColumn(DynamicGridColumn definition) : base(definition) { }

}
