/*
 * An integration source for products, paired with ProductLink and tied to the product management
 * license. It adds a set of display values, each disabled in the editor and marked DoNotPersist.
 * It also adds a map of treatment parameters keyed by style type, which has a NullEditor. Every
 * property reads and writes its backing field through the base class's GetValue and SetValue,
 * passing a name string that matches the property name.
 */
using System.Collections.Generic;

using ObmeLor.Core;
using ObmeLor.Integration.Quaravel;

namespace Selnoto.Classes;

[Caption("Integrations")]
public class ProductIntegrationSource : BaseIntegrationSource<Product, ProductLink>, 
    ILicense<ProductManagementLicense>
{
    
    private string FGroup;

    [TextBoxEditor(Editable = Editable.Disabled, Visible = Visible.Default)]
    [DoNotPersist]
    public string Group
    {
        get => GetValue<string>(ref FGroup, "Group");
        set => SetValue(ref FGroup, "Group", value);
    }

    private StockDimensions FDimensions;

    /// <summary>
    /// DimensionsEditor is given StockDimensions as its type, which matches the property's own
    /// type.
    /// </summary>
    [DimensionsEditor(typeof(StockDimensions), Editable = Editable.Disabled, Visible = Visible.Default)]
    [DoNotPersist]
    public StockDimensions Dimensions
    {
        get => GetValue<StockDimensions>(ref FDimensions, "Dimensions");
        set => SetValue(ref FDimensions, "Dimensions", value);
    }

    private string FStyle;

    [TextBoxEditor(Editable = Editable.Disabled, Visible = Visible.Default)]
    [DoNotPersist]
    public string Style
    {
        get => GetValue<string>(ref FStyle, "Style");
        set => SetValue(ref FStyle, "Style", value);
    }

    /// <summary>
    /// A Dictionary keyed by QuaravelStyleType holds at most one double for each style type;
    /// setting an existing key overwrites that value instead of adding a second one.
    /// </summary>
    private Dictionary<QuaravelStyleType, double> FTreatmentParameters;

    /// <summary>
    /// This member has a NullEditor, where every other property in this class has a disabled
    /// display editor.
    /// </summary>
    [NullEditor]
    [DoNotPersist]
    public Dictionary<QuaravelStyleType, double> TreatmentParameters
    {
        get => GetValue<Dictionary<QuaravelStyleType, double>>(ref FTreatmentParameters, "TreatmentParameters");
        set => SetValue(ref FTreatmentParameters, "TreatmentParameters", value);
    }
    
    private string FSupplier;

    [TextBoxEditor(Editable = Editable.Disabled, Visible = Visible.Default)]
    [DoNotPersist]
    public string Supplier
    {
        get => GetValue<string>(ref FSupplier, "Supplier");
        set => SetValue(ref FSupplier, "Supplier", value);
    }
    
    /// <summary>
    /// Cost, MillCost and Quantity are plain doubles; the setters apply no range or sign check
    /// before passing the value to SetValue.
    /// </summary>
    private double FCost;

    [DoubleEditor(Editable = Editable.Disabled, Visible = Visible.Default)]
    [DoNotPersist]
    public double Cost
    {
        get => GetValue<double>(ref FCost, "Cost");
        set => SetValue(ref FCost, "Cost", value);
    }
    
    private double FMillCost;

    [DoubleEditor(Editable = Editable.Disabled, Visible = Visible.Default)]
    [DoNotPersist]
    public double MillCost
    {
        get => GetValue<double>(ref FMillCost, "MillCost");
        set => SetValue(ref FMillCost, "MillCost", value);
    }
    
    private double FQuantity;

    [DoubleEditor(Editable = Editable.Disabled, Visible = Visible.Default)]
    [DoNotPersist]
    public double Quantity
    {
        get => GetValue<double>(ref FQuantity, "Quantity");
        set => SetValue(ref FQuantity, "Quantity", value);
    }
    

    /// <summary>
    /// The constructor creates the dictionary so the backing field starts as an empty map rather
    /// than null, and entries can be added without first assigning one; a later set can still
    /// replace it with any value, including null.
    /// </summary>
    public ProductIntegrationSource()
    {
        FTreatmentParameters = new Dictionary<QuaravelStyleType, double>();
    }
}
