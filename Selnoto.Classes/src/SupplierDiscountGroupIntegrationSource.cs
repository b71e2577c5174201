/*
 * An integration source for supplier discount groups, paired with SupplierDiscountGroupLink and
 * tied to the accounts payable license.
 */
using ObmeLor.Core;

namespace Selnoto.Classes;

[Caption("Integrations")]
public class SupplierDiscountGroupIntegrationSource : BaseIntegrationSource<SupplierDiscountGroup, SupplierDiscountGroupLink>, 
    ILicense<AccountsPayableLicense>
{
    private string FSupplier;

    [TextBoxEditor(Editable = Editable.Disabled, Visible = Visible.Default)]
    [DoNotPersist]
    public string Supplier
    {
        get => GetValue<string>(ref FSupplier, "Supplier");
        set => SetValue(ref FSupplier, "Supplier", value);
    }
    
    /// <summary>
    /// Discount is stored as a raw double with no range check in its setter; like Supplier, it is
    /// disabled in the editor and marked DoNotPersist.
    /// </summary>
    private double FDiscount;

    [DoubleEditor(Editable = Editable.Disabled, Visible = Visible.Default)]
    [DoNotPersist]
    public double Discount
    {
        get => GetValue<double>(ref FDiscount, "Discount");
        set => SetValue(ref FDiscount, "Discount", value);
    }
}
