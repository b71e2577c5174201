/*
 * Loads product dimension units and shows each as a read-only shell of its code, its description,
 * the flags for which measures (height, length, width, weight, quantity) it uses, and its formula
 * and format text. Unlike the other models here, the constructor also takes an optional function
 * returning a file name, which it hands unchanged to the base repository and which defaults to
 * null.
 */
using System;

using ObmeLor.Avalonia;
using Selnoto.Classes;
using ObmeLor.Core;

namespace PRS.Avalonia
{
    public class ProductDimensionUnitModel : CoreRepository<ProductDimensionUnitModel, ProductDimensionUnitShell, ProductDimensionUnit>
    {
        public ProductDimensionUnitModel(IModelHost host, Func<Filter<ProductDimensionUnit>>? filter, Func<string>? filename = null) : base(host, filter, filename)
        {
        }
    }

    public class ProductDimensionUnitShell : Shell<ProductDimensionUnitModel, ProductDimensionUnit>
    {
        public string Code => Get<string>();
        public string Description => Get<string>();
        /// <summary>
        /// Every property is getter-only, so the shell shows a unit's settings but offers no way to
        /// edit them.
        /// </summary>
        public bool HasHeight => Get<bool>();
        public bool HasLength => Get<bool>();
        public bool HasWidth => Get<bool>();
        public bool HasWeight => Get<bool>();
        public bool HasQuantity => Get<bool>();
        public string Formula => Get<string>();
        public string Format => Get<string>();
        
        protected override void ConfigureColumns(ShellColumns<ProductDimensionUnitModel, ProductDimensionUnit> columns)
        {
            columns
                .Map(nameof(Code), x => x.Code)
                .Map(nameof(Description), x => x.Description)
                .Map(nameof(HasHeight), x => x.HasHeight)
                .Map(nameof(HasLength), x => x.HasLength)
                .Map(nameof(HasWidth), x => x.HasWidth)
                .Map(nameof(HasWeight), x => x.HasWeight)
                .Map(nameof(HasQuantity), x => x.HasQuantity)
                .Map(nameof(Formula), x => x.Formula)
                .Map(nameof(Format), x => x.Format);
        }

    }
}
