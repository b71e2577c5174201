/*
 * Links a product to one supplier-product record. Its lookup shows Supplier.Code and
 * Supplier.Name, and it carries the supplier's code and URL as hidden copies.
 */
using ObmeLor.Core;
using System;
using System.Linq.Expressions;

namespace Selnoto.Classes
{
    public class ProductSupplierLink : EntityLink<SupplierProduct>
    {
        [LookupEditor(typeof(SupplierProduct), "Supplier.Code", "Supplier.Name")]
        public override Guid ID { get => GetValue(ref fkw); set => SetValue(ref fkw, value); } Guid fkw;

        /// <summary>
        /// The supplier of this product.
        /// </summary>
        [RequiredColumn]
        public SupplierLink Supplier { get => GetValue(ref fkx); set => SetValue(ref fkx, value); } SupplierLink fkx;
        
        /// <summary>
        /// Obsolete alias that reads Supplier. Its setter ignores any assigned value, so writes
        /// must go to Supplier instead.
        /// </summary>
        [NullEditor]
        [Obsolete("Replaced with Supplier")]
        [ObsoleteProperty(nameof(Supplier))]
        public SupplierLink? SupplierLink { get => Supplier; set { } }

        /// <summary>
        /// SupplierCode is visible by default but hidden from editing.
        /// </summary>
        [CodeEditor(Visible = Visible.Default, Editable = Editable.Hidden)]
        public string SupplierCode { get => GetValue(ref fky); set => SetValue(ref fky, value); } string fky;
        [TextBoxEditor(Editable = Editable.Hidden)]
        public string? URL { get => GetValue(ref fkz); set => SetValue(ref fkz, value); } string? fkz;

    }
}
