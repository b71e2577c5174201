/*
 * An integration source for product styles, paired with ProductStyleLink and tied to the product
 * management license, that exposes the style's Quaravel style type and a cost.
 */
using ObmeLor.Core;
using ObmeLor.Integration.Quaravel;

namespace Selnoto.Classes;

[Caption("Integrations")]
public class ProductStyleIntegrationSource : BaseIntegrationSource<ProductStyle, ProductStyleLink>,
    ILicense<ProductManagementLicense>
{

    private QuaravelStyleType FStyleType;

    /// <summary>
    /// Unlike Cost, StyleType has no DoNotPersist attribute; it is shown through an enum lookup
    /// editor that is disabled.
    /// </summary>
    [EnumLookupEditor(typeof(QuaravelStyleType), Editable = Editable.Disabled, Visible = Visible.Default)]
    public QuaravelStyleType StyleType
    {
        get => GetValue<QuaravelStyleType>(ref FStyleType, "StyleType");
        set => SetValue(ref FStyleType, "StyleType", value);
    }
    
    private double FCost;

    [DoubleEditor(Editable = Editable.Disabled, Visible = Visible.Default)]
    [DoNotPersist]
    public double Cost
    {
        get => GetValue<double>(ref FCost, "Cost");
        set => SetValue(ref FCost, "Cost", value);
    }
    
}
