/*
 * Defines a product reference whose fields all live in a string-keyed store inherited from
 * EntityLink<Product>, read with GetValue and written with SetValue under the property's own name.
 * Every setter follows the same order: compare with the current value and stop if equal, capture
 * the old value, store the new one, then call OnPropertyChanged with the old value and a fresh
 * read of the stored one. A redundant assignment therefore raises no notification. Attributes on
 * each property choose the editor and visibility used elsewhere, and several retired fields stay
 * readable through their keys while marked Obsolete.
 */
using System;
using ObmeLor.Core;

namespace Selnoto.Classes;
/// <summary>
/// The IProduct members are satisfied by the stored properties below; no property computes a value
/// from another, so derived-sounding figures such as FreeStock are kept only as assigned.
/// </summary>
public class ProductLink : EntityLink<Product>, IProduct
{
    /// <summary>
    /// The two dotted paths passed to the popup editor name fields reachable from this class
    /// through its TaxCode and PurchaseGL properties, so renaming either property breaks those
    /// strings silently.
    /// </summary>
    [CodePopupEditor(typeof(Product), "TaxCode.ID", "PurchaseGL.ID")]
    public override Guid ID
    {
        get { return GetValue<Guid>("ID"); }
        set
        {
            // Guid equality compares all sixteen bytes, so assigning an equal Guid from another
            // source still counts as unchanged and raises nothing.
            if (ID == value) return;
            // The old value is read before SetValue and the new one re-read after it, so the
            // notification carries whatever the store actually holds rather than the raw argument.
            var oldValue = ID;
            SetValue("ID", value);
            OnPropertyChanged("ID", oldValue, ID);
        }
    }
    [CodeEditor(Visible = Visible.Hide)]
    public string Code
    {
        get { return GetValue<String>("Code"); }
        set
        {
            // Ordinal comparison makes a case-only edit such as "abc" to "ABC" a real change; null
            // versus null counts as equal, but null versus an empty string does not.
            if (String.Equals(Code, value, StringComparison.Ordinal)) return;
            var oldValue = this.Code;
            SetValue("Code", value);
            OnPropertyChanged("Code", oldValue, this.Code);
        }
    }
    [TextBoxEditor(Visible = Visible.Show, Editable = Editable.Edit)]
    public string Name
    {
        get { return GetValue<String>("Name"); }
        set
        {
            // Same ordinal rule as Code: whitespace or case differences always produce a change
            // notification.
            if (String.Equals(Name, value, StringComparison.Ordinal)) return;
            var oldValue = this.Name;
            SetValue("Name", value);
            OnPropertyChanged("Name", oldValue, this.Name);
        }
    }
    /// <summary>
    /// Obsolete with true turns any use from non-obsolete code into a compile error; this
    /// property's own accessors may still refer to it because they sit inside the obsolete member.
    /// </summary>
    [NullEditor]
    [Obsolete("Replaced with Dimensions", true)]
    public double UnitSize
    {
        get { return GetValue<Double>("UnitSize"); }
        set
        {
            // Double comparison with == treats NaN as unequal to itself, so assigning NaN
            // repeatedly passes this check and notifies every time, while assigning -0.0 over 0.0
            // is ignored as equal.
            if (UnitSize == value) return;
            var oldValue = this.UnitSize;
            SetValue("UnitSize", value);
            OnPropertyChanged("UnitSize", oldValue, this.UnitSize);
        }
    }
    /// <summary>
    /// Retired the same way as UnitSize, so other code referring to Weight fails to compile.
    /// </summary>
    [NullEditor]
    [Obsolete("Replaced with Dimensions", true)]
    public double Weight
    {
        get { return GetValue<Double>("Weight"); }
        set
        {
            if (Weight == value) return;
            var oldValue = this.Weight;
            SetValue("Weight", value);
            OnPropertyChanged("Weight", oldValue, this.Weight);
        }
    }
    /// <summary>
    /// Obsolete with false only warns, so existing callers of Units still build and keep working.
    /// </summary>
    [NullEditor]
    [Obsolete("Replaced with Dimensions", false)]
    public ProductUOMLink Units
    {
        get { return GetValue<ProductUOMLink>("Units"); }
        set
        {
            // Link-typed properties compare with the link type's == operator; unless that type
            // defines one, this is reference equality, so a different instance with the same
            // contents is treated as a change.
            if (Units == value) return;
            var oldValue = this.Units;
            SetValue("Units", value);
            OnPropertyChanged("Units", oldValue, this.Units);
        }
    }
    public ProductGroupLink Group
    {
        get { return GetValue<ProductGroupLink>("Group"); }
        set
        {
            if (Group == value) return;
            var oldValue = this.Group;
            SetValue("Group", value);
            OnPropertyChanged("Group", oldValue, this.Group);
        }
    }
    /// <summary>
    /// The supplier link is stored under the key "Supplier" and follows the same set-and-notify
    /// pattern as the other links.
    /// </summary>
    [RequiredColumn]
    public ProductSupplierLink Supplier
    {
        get { return GetValue<ProductSupplierLink>("Supplier"); }
        set
        {
            if (Supplier == value) return;
            var oldValue = this.Supplier;
            SetValue("Supplier", value);
            OnPropertyChanged("Supplier", oldValue, this.Supplier);
        }
    }
    [NullEditor]
    [RequiredColumn]
    public ProductInstanceLink DefaultInstance
    {
        get { return GetValue<ProductInstanceLink>("DefaultInstance"); }
        set
        {
            if (DefaultInstance == value) return;
            var oldValue = this.DefaultInstance;
            SetValue("DefaultInstance", value);
            OnPropertyChanged("DefaultInstance", oldValue, this.DefaultInstance);
        }
    }
    public ProductDimensionUnitLink UnitOfMeasure
    {
        get { return GetValue<ProductDimensionUnitLink>("UnitOfMeasure"); }
        set
        {
            if (UnitOfMeasure == value) return;
            var oldValue = this.UnitOfMeasure;
            SetValue("UnitOfMeasure", value);
            OnPropertyChanged("UnitOfMeasure", oldValue, this.UnitOfMeasure);
        }
    }
    [NullEditor]
    [RequiredColumn]
    public StockLocationLink DefaultLocation
    {
        get { return GetValue<StockLocationLink>("DefaultLocation"); }
        set
        {
            if (DefaultLocation == value) return;
            var oldValue = this.DefaultLocation;
            SetValue("DefaultLocation", value);
            OnPropertyChanged("DefaultLocation", oldValue, this.DefaultLocation);
        }
    }
    [NullEditor]
    public StockWarehouseLink Warehouse
    {
        get { return GetValue<StockWarehouseLink>("Warehouse"); }
        set
        {
            if (Warehouse == value) return;
            var oldValue = this.Warehouse;
            SetValue("Warehouse", value);
            OnPropertyChanged("Warehouse", oldValue, this.Warehouse);
        }
    }
    /// <summary>
    /// Costs are plain doubles; a value that differs only by rounding noise, such as 0.1 + 0.2
    /// against 0.3, counts as a change.
    /// </summary>
    [CurrencyEditor(Visible = Visible.Show, Editable = Editable.Edit)]
    public double BaseCost
    {
        get { return GetValue<Double>("BaseCost"); }
        set
        {
            if (BaseCost == value) return;
            var oldValue = this.BaseCost;
            SetValue("BaseCost", value);
            OnPropertyChanged("BaseCost", oldValue, this.BaseCost);
        }
    }
    [CurrencyEditor(Visible = Visible.Show, Editable = Editable.Edit)]
    public double NettCost
    {
        get { return GetValue<Double>("NettCost"); }
        set
        {
            // NettCost is stored independently of BaseCost; changing one never recalculates the
            // other here.
            if (NettCost == value) return;
            var oldValue = this.NettCost;
            SetValue("NettCost", value);
            OnPropertyChanged("NettCost", oldValue, this.NettCost);
        }
    }
    /// <summary>
    /// Use of AverageCost outside obsolete code is a compile error, so the stored value is
    /// reachable only through this member's own accessors or its string key.
    /// </summary>
    [Obsolete("Replaced with ProductInstance.AverageCost", true)]
    [CurrencyEditor(Visible = Visible.Show, Editable = Editable.Edit)]
    public double AverageCost
    {
        get { return GetValue<Double>("AverageCost"); }
        set
        {
            if (AverageCost == value) return;
            var oldValue = this.AverageCost;
            SetValue("AverageCost", value);
            OnPropertyChanged("AverageCost", oldValue, this.AverageCost);
        }
    }
    [NullEditor]
    [RequiredColumn]
    public TaxCodeLink TaxCode
    {
        get { return GetValue<TaxCodeLink>("TaxCode"); }
        set
        {
            if (TaxCode == value) return;
            var oldValue = this.TaxCode;
            SetValue("TaxCode", value);
            OnPropertyChanged("TaxCode", oldValue, this.TaxCode);
        }
    }
    [NullEditor]
    [RequiredColumn]
    public PurchaseGLCodeLink PurchaseGL
    {
        get { return GetValue<PurchaseGLCodeLink>("PurchaseGL"); }
        set
        {
            if (PurchaseGL == value) return;
            var oldValue = this.PurchaseGL;
            SetValue("PurchaseGL", value);
            OnPropertyChanged("PurchaseGL", oldValue, this.PurchaseGL);
        }
    }
    [NullEditor]
    [RequiredColumn]
    public SalesGLCodeLink SellGL
    {
        get { return GetValue<SalesGLCodeLink>("SellGL"); }
        set
        {
            if (SellGL == value) return;
            var oldValue = this.SellGL;
            SetValue("SellGL", value);
            OnPropertyChanged("SellGL", oldValue, this.SellGL);
        }
    }
    [NullEditor]
    public Boolean NonStock
    {
        get { return GetValue<Boolean>("NonStock"); }
        set
        {
            // Booleans compare by value, so setting true on a property already true is silently
            // skipped.
            if (NonStock == value) return;
            var oldValue = this.NonStock;
            SetValue("NonStock", value);
            OnPropertyChanged("NonStock", oldValue, this.NonStock);
        }
    }
    [NullEditor]
    public ImageDocumentLink Image
    {
        get { return GetValue<ImageDocumentLink>("Image"); }
        set
        {
            if (Image == value) return;
            var oldValue = this.Image;
            SetValue("Image", value);
            OnPropertyChanged("Image", oldValue, this.Image);
        }
    }
    /// <summary>
    /// Shown and editable as a check box; the flag is stored only and is not consulted by any other
    /// member of this class.
    /// </summary>
    [CheckBoxEditor(Visible = Visible.Show, Editable = Editable.Edit)]
    public Boolean UseDefaultSupplierPricing
    {
        get { return GetValue<Boolean>("UseDefaultSupplierPricing"); }
        set
        {
            if (UseDefaultSupplierPricing == value) return;
            var oldValue = this.UseDefaultSupplierPricing;
            SetValue("UseDefaultSupplierPricing", value);
            OnPropertyChanged("UseDefaultSupplierPricing", oldValue, this.UseDefaultSupplierPricing);
        }
    }
    [EnumLookupEditor(typeof(ProductPricingStrategy), Visible = Visible.Show, Editable = Editable.Edit)]
    public ProductPricingStrategy PricingStrategy
    {
        get { return GetValue<ProductPricingStrategy>("PricingStrategy"); }
        set
        {
            // Enum comparison is by underlying number, so a cast integer with no named member is
            // stored and compared like any other value.
            if (PricingStrategy == value) return;
            var oldValue = this.PricingStrategy;
            SetValue("PricingStrategy", value);
            OnPropertyChanged("PricingStrategy", oldValue, this.PricingStrategy);
        }
    }
    [EnumLookupEditor(typeof(SupplierProductOrderStrategy), Visible = Visible.Show, Editable = Editable.Edit)]
    public SupplierProductOrderStrategy OrderStrategy
    {
        get { return GetValue<SupplierProductOrderStrategy>("OrderStrategy"); }
        set
        {
            // OrderStrategy uses the same numeric enum comparison as PricingStrategy and is stored
            // under the key "OrderStrategy".
            if (OrderStrategy == value) return;
            var oldValue = this.OrderStrategy;
            SetValue("OrderStrategy", value);
            OnPropertyChanged("OrderStrategy", oldValue, this.OrderStrategy);
        }
    }
    [NullEditor]
    [RequiredColumn]
    public CostCentreLink CostCentre
    {
        get { return GetValue<CostCentreLink>("CostCentre"); }
        set
        {
            if (CostCentre == value) return;
            var oldValue = this.CostCentre;
            SetValue("CostCentre", value);
            OnPropertyChanged("CostCentre", oldValue, this.CostCentre);
        }
    }
    /// <summary>
    /// This Obsolete carries no error flag, so callers get a warning and Charge stays fully usable.
    /// </summary>
    [NullEditor]
    [Obsolete("Replaced with ProductInstance.Charge")]
    public ProductCharge Charge
    {
        get { return GetValue<ProductCharge>("Charge"); }
        set
        {
            if (Charge == value) return;
            var oldValue = this.Charge;
            SetValue("Charge", value);
            OnPropertyChanged("Charge", oldValue, this.Charge);
        }
    }
    public Boolean Chargeable
    {
        get { return GetValue<Boolean>("Chargeable"); }
        set
        {
            if (Chargeable == value) return;
            var oldValue = this.Chargeable;
            SetValue("Chargeable", value);
            OnPropertyChanged("Chargeable", oldValue, this.Chargeable);
        }
    }
    /// <summary>
    /// DefaultMarkUp is a stored double with no range check; zero, negative and NaN values are all
    /// accepted.
    /// </summary>
    public Double DefaultMarkUp
    {
        get { return GetValue<Double>("DefaultMarkUp"); }
        set
        {
            if (DefaultMarkUp == value) return;
            var oldValue = this.DefaultMarkUp;
            SetValue("DefaultMarkUp", value);
            OnPropertyChanged("DefaultMarkUp", oldValue, this.DefaultMarkUp);
        }
    }
    [NullEditor]
    public DigitalFormLink DigitalForm
    {
        get { return GetValue<DigitalFormLink>("DigitalForm"); }
        set
        {
            if (DigitalForm == value) return;
            var oldValue = this.DigitalForm;
            SetValue("DigitalForm", value);
            OnPropertyChanged("DigitalForm", oldValue, this.DigitalForm);
        }
    }
    public ProductPurchasingFormStrategy PurchasingFormStrategy
    {
        get { return GetValue<ProductPurchasingFormStrategy>("PurchasingFormStrategy"); }
        set
        {
            // PurchasingFormStrategy and PurchasingFormValue are stored separately; setting one
            // never adjusts or validates the other.
            if (PurchasingFormStrategy == value) return;
            var oldValue = this.PurchasingFormStrategy;
            SetValue("PurchasingFormStrategy", value);
            OnPropertyChanged("PurchasingFormStrategy", oldValue, this.PurchasingFormStrategy);
        }
    }
    public Int32 PurchasingFormValue
    {
        get { return GetValue<Int32>("PurchasingFormValue"); }
        set
        {
            // Integer comparison is exact, so every differing value, including negatives, is
            // stored and notified.
            if (PurchasingFormValue == value) return;
            var oldValue = this.PurchasingFormValue;
            SetValue("PurchasingFormValue", value);
            OnPropertyChanged("PurchasingFormValue", oldValue, this.PurchasingFormValue);
        }
    }
    [DoubleEditor(Visible = Visible.Show, Editable = Editable.Edit, Summary = Summary.Hide)]
    public Double UnitQty
    {
        get { return GetValue<Double>("UnitQty"); }
        set
        {
            // UnitQty and RemnantQty are independent stored doubles; neither is derived from or
            // checked against the other.
            if (UnitQty == value) return;
            var oldValue = this.UnitQty;
            SetValue("UnitQty", value);
            OnPropertyChanged("UnitQty", oldValue, this.UnitQty);
        }
    }
    [DoubleEditor(Visible = Visible.Show, Editable = Editable.Edit, Summary = Summary.Hide)]
    public Double RemnantQty
    {
        get { return GetValue<Double>("RemnantQty"); }
        set
        {
            if (RemnantQty == value) return;
            var oldValue = this.RemnantQty;
            SetValue("RemnantQty", value);
            OnPropertyChanged("RemnantQty", oldValue, this.RemnantQty);
        }
    }
    [DoubleEditor(Visible = Visible.Show, Editable = Editable.Edit, Summary = Summary.Hide)]
    public Double OnOrder
    {
        get { return GetValue<Double>("OnOrder"); }
        set
        {
            if (OnOrder == value) return;
            var oldValue = this.OnOrder;
            SetValue("OnOrder", value);
            OnPropertyChanged("OnOrder", oldValue, this.OnOrder);
        }
    }
    /// <summary>
    /// TotalStock, ReservedStock and FreeStock are each set directly; assigning TotalStock does not
    /// update FreeStock, so callers must keep the three consistent themselves.
    /// </summary>
    [DoubleEditor(Visible = Visible.Show, Editable = Editable.Edit, Summary = Summary.Hide)]
    public Double TotalStock
    {
        get { return GetValue<Double>("TotalStock"); }
        set
        {
            if (TotalStock == value) return;
            var oldValue = this.TotalStock;
            SetValue("TotalStock", value);
            OnPropertyChanged("TotalStock", oldValue, this.TotalStock);
        }
    }
    [DoubleEditor(Visible = Visible.Show, Editable = Editable.Edit, Summary = Summary.Hide)]
    public Double ReservedStock
    {
        get { return GetValue<Double>("ReservedStock"); }
        set
        {
            if (ReservedStock == value) return;
            var oldValue = this.ReservedStock;
            SetValue("ReservedStock", value);
            OnPropertyChanged("ReservedStock", oldValue, this.ReservedStock);
        }
    }
    [DoubleEditor(Visible = Visible.Show, Editable = Editable.Edit, Summary = Summary.Hide)]
    public Double FreeStock
    {
        get { return GetValue<Double>("FreeStock"); }
        set
        {
            // FreeStock accepts any double, including a value larger than TotalStock or below
            // zero.
            if (FreeStock == value) return;
            var oldValue = this.FreeStock;
            SetValue("FreeStock", value);
            OnPropertyChanged("FreeStock", oldValue, this.FreeStock);
        }
    }
    /// <summary>
    /// Obsolete without a message or error flag only warns, so Dimensions remains usable and still
    /// required by its column attribute.
    /// </summary>
    [NullEditor]
    [RequiredColumn]
    [Obsolete]
    public ProductDimensions Dimensions
    {
        get { return GetValue<ProductDimensions>("Dimensions"); }
        set
        {
            if (Dimensions == value) return;
            var oldValue = this.Dimensions;
            SetValue("Dimensions", value);
            OnPropertyChanged("Dimensions", oldValue, this.Dimensions);
        }
    }
    [NullEditor]
    [RequiredColumn]
    [Obsolete]
    public ProductStyleLink DefaultStyle
    {
        get { return GetValue<ProductStyleLink>("DefaultStyle"); }
        set
        {
            // Obsolete with a plain warning, like Dimensions, so existing references to
            // DefaultStyle still compile.
            if (DefaultStyle == value) return;
            var oldValue = this.DefaultStyle;
            SetValue("DefaultStyle", value);
            OnPropertyChanged("DefaultStyle", oldValue, this.DefaultStyle);
        }
    }
    /// <summary>
    /// MinimumStockLevel is an integer despite the stock quantities above being doubles, so
    /// fractional levels cannot be stored.
    /// </summary>
    [NullEditor]
    [Obsolete]
    public Int32 MinimumStockLevel
    {
        get { return GetValue<Int32>("MinimumStockLevel"); }
        set
        {
            if (MinimumStockLevel == value) return;
            var oldValue = this.MinimumStockLevel;
            SetValue("MinimumStockLevel", value);
            OnPropertyChanged("MinimumStockLevel", oldValue, this.MinimumStockLevel);
        }
    }
    [NullEditor]
    public String Issues
    {
        get { return GetValue<String>("Issues"); }
        set
        {
            // Issues uses the same ordinal string check as Code and Name.
            if (String.Equals(Issues, value, StringComparison.Ordinal)) return;
            var oldValue = this.Issues;
            SetValue("Issues", value);
            OnPropertyChanged("Issues", oldValue, this.Issues);
        }
    }
    /// <summary>
    /// Builds the display text from the stored values, e.g. Code "P100" and Name "Bolt" give "P100:
    /// Bolt"; a null Code interpolates as empty, giving ": Bolt".
    /// </summary>
    public override string ToString()
    {
        return $"{Code}: {Name}";
    }
    /// <summary>
    /// The base constructor runs first, so the value store is in place before NonStock is assigned.
    /// </summary>
    public ProductLink() : base()
    {
        // The assignment goes through the setter, so if the stored value differs from true a
        // change notification is raised during construction.
        NonStock = true;
    }
}
