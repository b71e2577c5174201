/*
 * Defines the product repository and the row shell that exposes product data for binding.
 * ProductModel ties the shell to Product records and names the product image id column.
 * ProductShell declares its column maps in ConfigureColumns and reads each property back through
 * Get or Row.Get. The image bytes are not held on the shell: Image asks the parent model for them
 * by ImageID, so the shell needs a parent model before Image is read.
 */
using System;
using System.Linq.Expressions;
using Avalonia;
using Avalonia.Media.Imaging;
using Selnoto.Classes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ObmeLor.Avalonia;
using ObmeLor.Core;

namespace PRS.Avalonia
{
    public class ProductModel : CoreRepository<ProductModel, ProductShell, Product>
    {
        public ProductModel(IModelHost host, Func<Filter<Product>> filter, Func<string>? filename = null) : base(host, filter, filename)
        {
        }
        
        /// <summary>
        /// Points the repository at the product's image id, the same path the shell maps as
        /// ImageID, so both refer to one column.
        /// </summary>
        protected override Expression<Func<Product, Guid>>? ImageColumn => (x => x.Image.ID);
    }
    
    public class ProductShell : Shell<ProductModel, Product>
    {
        /// <summary>
        /// Expression-bodied, so each read calls LookupFactory.DefineFilter again and returns a new
        /// filter.
        /// </summary>
        public static Filter<Product> AllProducts => LookupFactory.DefineFilter<Product>();

        public string Code => Get<string>(nameof(Code));
        public string Name => Get<string>(nameof(Name));

        public Guid ImageID
        {
            get => Get<Guid>();
            set
            {
                Set(value);
                // Image is computed from ImageID, so listeners are told it changed too; without
                // this a bound image would keep showing the previous picture.
                DoPropertyChanged(nameof(Image));
            }
        }

        /// <summary>
        /// Parent! only silences the compiler's null warning; with no parent model this read throws
        /// a NullReferenceException.
        /// </summary>
        public byte[]? Image => Parent!.GetImage(ImageID);
        
        public Guid GroupID => Get<Guid>();
        public string GroupCode => Get<string>();
        
        public string GroupDescription => Get<string>();

        public Guid DefaultStyleID => Get<Guid>();
        public string DefaultStyleCode => Get<string>();
        public string DefaultStyleDescription => Get<string>();

        public Guid DimensionsUnitID => Get<Guid>();

        /// <summary>
        /// The dimension values read the row through the same expression paths mapped in
        /// ConfigureColumns, not through the string names they are also mapped under.
        /// </summary>
        public double DimensionsQuantity => Row.Get<Product, double>((x) => x.DefaultInstance.Dimensions.Quantity);

        public double DimensionsLength => Row.Get<Product, double>((x) => x.DefaultInstance.Dimensions.Length);

        public double DimensionsWidth => Row.Get<Product, double>((x) => x.DefaultInstance.Dimensions.Width);

        public double DimensionsHeight => Row.Get<Product, double>((x) => x.DefaultInstance.Dimensions.Height);

        public double DimensionsWeight => Row.Get<Product, double>((x) => x.DefaultInstance.Dimensions.Weight);

        public double DimensionsValue => Row.Get<Product, double>((x) => x.DefaultInstance.Dimensions.Value);

        public string DimensionsUnitSize => Row.Get<Product, string>((x) => x.DefaultInstance.Dimensions.UnitSize);
        public double AverageCost => Get<double>();
        public double Units => Get<double>();
        public double TotalStock => Get<double>();
        public double ReservedStock => Get<double>();
        /// <summary>
        /// Derived rather than mapped: for TotalStock 10 and ReservedStock 3 it gives 7, and it
        /// goes negative when more is reserved than held.
        /// </summary>
        public double AvailableStock => TotalStock - ReservedStock;
        
        protected override void ConfigureColumns(ShellColumns<ProductModel, Product> columns)
            => columns
                .Map(nameof(Code), x => x.Code)
                .Map(nameof(Name), x => x.Name)
                .Map(nameof(ImageID), x => x.Image.ID)
                .Map(nameof(GroupID), x => x.Group.ID)
                .Map(nameof(GroupCode), x => x.Group.Code)
                .Map(nameof(GroupDescription), x => x.Group.Description)
                .Map("DimensionsUnitID", x => x.DefaultInstance.Dimensions.Unit.ID)
                .Map("DimensionsQuantity", x => x.DefaultInstance.Dimensions.Quantity)
                .Map("DimensionsLength", x => x.DefaultInstance.Dimensions.Length)
                .Map("DimensionsWidth", x => x.DefaultInstance.Dimensions.Width)
                .Map("DimensionsHeight", x => x.DefaultInstance.Dimensions.Height)
                .Map("DimensionsWeight", x => x.DefaultInstance.Dimensions.Weight)
                .Map("DimensionsValue", x => x.DefaultInstance.Dimensions.Value)
                .Map("DimensionsUnitSize", x => x.DefaultInstance.Dimensions.UnitSize)
                .Map("DefaultStyleID", x => x.DefaultInstance.Style.ID)
                .Map("DefaultStyleCode", x => x.DefaultInstance.Style.Code)
                .Map("DefaultStyleDescription", x => x.DefaultInstance.Style.Description)
                .Map("Units", x => x.UnitQty)
                .Map("TotalStock", x => x.TotalStock)
                .Map("ReservedStock", x => x.ReservedStock)
                .Map("AverageCost", x => x.DefaultInstance.AverageCost);
        
        
    }
}
