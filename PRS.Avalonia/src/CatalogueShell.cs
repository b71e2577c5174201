/*
 * Gives a bindable view of one catalogue row. ConfigureColumns maps the style, product, dimension,
 * unit and image columns of a stock holding onto properties. Image bytes are looked up in the
 * parent model's Images by the mapped image ID. TextSearchValues names the columns used for text
 * search.
 */
using System;
using ObmeLor.Avalonia;
using Selnoto.Classes;

namespace PRS.Avalonia;

public class CatalogueShell : Shell<CatalogueModel, StockHolding>
{
    public double Available
    {
        get => Get<double>();
        set => Set(value);
    }

    /// <summary>
    /// Units holds the total that CatalogueModel.DoAfterLoad sums per product, style and
    /// dimensions.
    /// </summary>
    public double Units
    {
        get => Get<double>();
        set => Set(value);
    }

    public Guid StyleID
    {
        get => Get<Guid>();
        set => Set(value);
    }

    public string StyleDescription
    {
        get => Get<string>();
        set => Set(value);
    }

    public Guid ProductID
    {
        get => Get<Guid>();
        set => Set(value);
    }

    public string ProductCode
    {
        get => Get<string>();
        set => Set(value);
    }

    public string ProductName
    {
        get => Get<string>();
        set => Set(value);
    }

    public Guid DimensionsUnitID
    {
        get => Get<Guid>();
        set => Set(value);
    }

    public string DimensionsUnitSize
    {
        get => Get<string>();
        set => Set(value);
    }

    public double DimensionsValue
    {
        get => Get<double>();
        set => Set(value);
    }

    public double DimensionsLength
    {
        get => Get<double>();
        set => Set(value);
    }

    public double DimensionsWidth
    {
        get => Get<double>();
        set => Set(value);
    }

    public double DimensionsHeight
    {
        get => Get<double>();
        set => Set(value);
    }

    public double DimensionsWeight
    {
        get => Get<double>();
        set => Set(value);
    }

    public double DimensionsQuantity
    {
        get => Get<double>();
        set => Set(value);
    }

    public Guid ImageID
    {
        get => Get<Guid>();
        set
        {
            // Image is computed from ImageID, so a change to ImageID is also signalled for Image.
            Set(value);
            DoPropertyChanged("Image");
        }
    }

    public byte[] Image
    {
        get
        {
            // Returns the parent's cached bytes for ImageID. With no parent or no matching entry
            // it returns an empty array rather than null.
            if (Parent != null && Parent.Images.TryGetValue(ImageID, out var image))
            {
                return image;
            }

            return new byte[]{};
        }
    }

    /// <summary>
    /// The image ID comes from the product's image, not from the holding. The unit ID comes from
    /// Dimensions.Unit.
    /// </summary>
    protected override void ConfigureColumns(ShellColumns<CatalogueModel, StockHolding> columns)
    {
        columns.Map(nameof(StyleID), x => x.Style.ID)
            .Map(nameof(StyleDescription), x => x.Style.Description)
            .Map(nameof(ProductID), x => x.Product.ID)
            .Map(nameof(ProductName), x => x.Product.Name)
            .Map(nameof(ProductCode), x => x.Product.Code)
            .Map(nameof(DimensionsUnitSize), x => x.Dimensions.UnitSize)
            .Map(nameof(DimensionsUnitID), x => x.Dimensions.Unit.ID)
            .Map(nameof(DimensionsValue), x => x.Dimensions.Value)
            .Map(nameof(DimensionsLength), x => x.Dimensions.Length)
            .Map(nameof(DimensionsWidth), x => x.Dimensions.Width)
            .Map(nameof(DimensionsHeight), x => x.Dimensions.Height)
            .Map(nameof(DimensionsWeight), x => x.Dimensions.Weight)
            .Map(nameof(DimensionsQuantity), x => x.Dimensions.Quantity)
            .Map(nameof(Available), x => x.Available)
            .Map(nameof(Units), x => x.Units)
            .Map(nameof(ImageID), x => x.Product.Image.ID);
    }

    /// <summary>
    /// Only these four text columns are offered for search; the numeric and ID columns are left
    /// out.
    /// </summary>
    public override string[] TextSearchValues()
        => new[]
           {
               nameof(ProductCode), nameof(ProductName), nameof(StyleDescription), nameof(DimensionsUnitSize)
           };

}
