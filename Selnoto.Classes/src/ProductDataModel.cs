/*
 * Data model over products that also loads each product's price components, joined on Product.ID.
 */
using ObmeLor.Clients;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public class ProductDataModel : BaseDataModel<Product>
    {

        public ProductDataModel(Filter<Product> filter) : base(filter) 
        {
            AddChildTable<Product, ProductPriceComponent>(x => x.ID, x => x.Product.ID);
        }
        public override string Name => "Products";
    }
}
