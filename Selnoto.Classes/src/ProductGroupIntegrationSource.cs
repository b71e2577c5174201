/*
 * An integration source for product groups, paired with ProductGroupLink and tied to the product
 * management license, that adds one display-only field to the base class.
 */
using ObmeLor.Core;
using ObmeLor.Integration.Quaravel;

namespace Selnoto.Classes;

[Caption("Integrations")]
public class ProductGroupIntegrationSource : BaseIntegrationSource<ProductGroup, ProductGroupLink>,
    ILicense<ProductManagementLicense>
{
    private string FParent;

    /// <summary>
    /// Parent is disabled in the editor and marked DoNotPersist; like every property here it passes
    /// its backing field and the name "Parent" to the base GetValue and SetValue.
    /// </summary>
    [TextBoxEditor(Editable = Editable.Disabled, Visible = Visible.Default)]
    [DoNotPersist]
    public string Parent
    {
        get => GetValue<string>(ref FParent, "Parent");
        set => SetValue(ref FParent, "Parent", value);
    }
}
