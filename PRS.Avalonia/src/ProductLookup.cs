/*
 * Provides a slim product repository for lookups, mapping only code, name and group columns and
 * offering three of them for text search. Unlike ProductModel, its constructor requires a filename
 * source.
 */
using System;
using Avalonia;
using Selnoto.Classes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ObmeLor.Avalonia;
using ObmeLor.Core;

namespace PRS.Avalonia
{
    public class ProductLookupModel : CoreRepository<ProductLookupModel, ProductLookupShell, Product>
    {
        public ProductLookupModel(IModelHost host, Func<Filter<Product>> filter, Func<string> filename) : base(host, filter, filename)
        {
        }
    }
    
    public class ProductLookupShell : Shell<ProductLookupModel, Product>
    {
        /// <summary>
        /// Returns a fresh filter from LookupFactory on each read.
        /// </summary>
        public static Filter<Product> AllProducts => LookupFactory.DefineFilter<Product>();
        
        public string Code => Get<string>(nameof(Code));
        public string Name => Get<string>(nameof(Name));
        public Guid GroupID => Get<Guid>(nameof(GroupID));
        public string GroupDescription => Get<string>(nameof(GroupDescription));

        protected override void ConfigureColumns(ShellColumns<ProductLookupModel, Product> columns)
            => columns
                .Map(nameof(Code), x => x.Code)
                .Map(nameof(Name), x => x.Name)
                .Map(nameof(GroupID), x => x.Group.ID)
                .Map(nameof(GroupDescription), x => x.Group.Description);

        /// <summary>
        /// Supplies Code, Name and GroupDescription, in that order, as the shell's text-search
        /// values; GroupID is left out.
        /// </summary>
        public override string[] TextSearchValues() => [ Code, Name, GroupDescription ];
    }
}
