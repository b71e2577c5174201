using Avalonia.Media;
using Selnoto.Classes;
using ObmeLor.Avalonia;
using ObmeLor.Core;

namespace PRS.Avalonia
{
    /// <summary>
    /// Shell over a product group row; Code and Description are read-only views of the mapped
    /// columns, while Selected is held only in this object and never written back.
    /// </summary>
    public class ProductGroupShell : Shell<ProductGroupModel, ProductGroup>
    {
        public string Code => Get<string>("Code");
        
        public string Description => Get<string>("Description");

        private bool _selected;

        /// <summary>
        /// SetProperty raises change notification only when the value actually differs.
        /// </summary>
        public bool Selected
        {
            get => _selected;
            set => SetProperty(ref _selected, value);
        }

        protected override void ConfigureColumns(ShellColumns<ProductGroupModel, ProductGroup> columns)
            => columns
                .Map("ID", x => x.ID)
                .Map("Code", x => x.Code)
                .Map("Description", x => x.Description);
    }
}
