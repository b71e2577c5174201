/*
 * Exposes the spreadsheet grid's master record as the Product that IProductControl requires,
 * reading and writing base.Master.
 */
using Selnoto.Classes;
using ObmeLor.Wpf;

namespace PrivaTor
{
    public class ProductSpreadsheetControl : SpreadsheetGrid<ProductSpreadsheet, Product, ProductLink>, IProductControl
    {
        public new Product Product
        {
            get => base.Master;
            set => base.Master = value;
        }
    }
}
