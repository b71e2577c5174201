/*
 * Defines the repository and editable row shell for purchase order categories, with ID, Code and
 * IsDefault each read through Get and written through Set. The model's constructor passes no
 * filename source to its base, unlike the product repositories.
 */
using System;
using System.Linq.Expressions;
using Avalonia.Media.Imaging;
using Selnoto.Classes;
using ObmeLor.Avalonia;
using ObmeLor.Core;

namespace PRS.Avalonia
{
    public class PurchaseOrderCategoryModel : CoreRepository<PurchaseOrderCategoryModel, PurchaseOrderCategoryShell, PurchaseOrderCategory>
    {
        public PurchaseOrderCategoryModel(IModelHost host, Func<Filter<PurchaseOrderCategory>> filter) : base(host, filter)
        {
        }
    }
    
    public class PurchaseOrderCategoryShell : Shell<PurchaseOrderCategoryModel, PurchaseOrderCategory>
    {
        public Guid ID
        {
            get => Get<Guid>();
            set => Set(value);
        }
        
        public string Code
        {
            get => Get<string>();
            set => Set(value);
        }
        
        public bool IsDefault
        {
            get => Get<bool>();
            set => Set(value);
        }
        
        /// <summary>
        /// Each column is mapped under nameof of its property, so renaming a property renames its
        /// column key as well.
        /// </summary>
        protected override void ConfigureColumns(ShellColumns<PurchaseOrderCategoryModel, PurchaseOrderCategory> columns)
            => columns
                .Map(nameof(ID), x => x.ID)
                .Map(nameof(Code), x => x.Code)
                .Map(nameof(IsDefault), x => x.IsDefault);
    }
}
