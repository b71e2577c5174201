/*
 * Defines the repository and editable row shell for product styles, mapping ID, code and
 * description and letting code and description be written back through Set.
 */
using System;
using Selnoto.Classes;
using ObmeLor.Avalonia;
using ObmeLor.Core;

namespace PRS.Avalonia
{
    public class ProductStyleModel : CoreRepository<ProductStyleModel, ProductStyleShell, ProductStyle>
    {
        public ProductStyleModel(IModelHost host, Func<Filter<ProductStyle>> filter, Func<string> filename) : base(host, filter, filename)
        {
        }
    }
    
    public class ProductStyleShell : Shell<ProductStyleModel, ProductStyle>
    {

        public string Code
        {
            get => Get<string>();
            set => Set(value);
        }
        
        public string Description
        {
            get => Get<string>();
            set => Set(value);
        }

        /// <summary>
        /// ID is mapped here although this class declares no ID property.
        /// </summary>
        protected override void ConfigureColumns(ShellColumns<ProductStyleModel, ProductStyle> columns)
            => columns
                .Map("ID", x => x.ID)
                .Map("Code", x => x.Code)
                .Map("Description", x => x.Description);
    }
}
