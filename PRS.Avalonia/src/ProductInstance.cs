/*
 * Defines the repository and row shell for product instances, exposing each instance's owning
 * product id, dimensions and costs as read-only values.
 */
using System.Linq.Expressions;
using Selnoto.Classes;
using ObmeLor.Avalonia;
using ObmeLor.Core;

namespace PRS.Avalonia;

public class ProductInstanceModel : CoreRepository<ProductInstanceModel, ProductInstanceShell, ProductInstance>
{
    public ProductInstanceModel(IModelHost host, Func<Filter<ProductInstance>> filter, Func<string>? filename = null) : base(host, filter, filename)
    {
    }
}

/// <summary>
/// Dimension and cost values are read-only and come from the instance's Dimensions record;
/// ProductID is read from the mapped "ProductID" column.
/// </summary>
public class ProductInstanceShell : Shell<ProductInstanceModel, ProductInstance>
{
    /// <summary>
    /// Each getter reads by an explicit string key that must match a Map name in ConfigureColumns,
    /// so a rename has to change both sides.
    /// </summary>
    public Guid ProductID => Get<Guid>("ProductID");

    public double Height => Get<double>("Height");
    public double Length => Get<double>("Length");
    public double Width  => Get<double>("Width");
    public double Weight => Get<double>("Weight");
    public double Quantity => Get<double>("Quantity");
    public double Value => Get<double>("Value");
    public string UnitSize => Get<string>("UnitSize");
    public double NettCost => Get<double>("NettCost");
    public double AverageCost => Get<double>("AverageCost");

    /// <summary>
    /// ProductID is flattened from the linked product, the size and value fields come from the
    /// instance's Dimensions record, and NettCost and AverageCost are mapped from the instance
    /// itself rather than from Dimensions.
    /// </summary>
    protected override void ConfigureColumns(ShellColumns<ProductInstanceModel, ProductInstance> columns)
        => columns
            .Map("ProductID", x => x.Product.ID) 
            .Map("Height", x => x.Dimensions.Height) 
            .Map("Length", x => x.Dimensions.Length) 
            .Map("Width", x => x.Dimensions.Width) 
            .Map("Weight", x => x.Dimensions.Weight) 
            .Map("Quantity", x => x.Dimensions.Quantity) 
            .Map("UnitSize", x => x.Dimensions.UnitSize) 
            .Map("Value", x => x.Dimensions.Value) 
            .Map("NettCost", x => x.NettCost) 
            .Map("AverageCost", x => x.AverageCost);
}
