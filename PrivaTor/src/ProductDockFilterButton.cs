/*
 * A Product filter button whose filter definitions are stored under "ProductDock.Product" in both
 * global and per-user configuration.
 */
using Selnoto.Classes;

using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.Wpf;

namespace PrivaTor;

public class ProductDockFilterButton : FilterButton<Product>
{
    public ProductDockFilterButton() : base(
        new GlobalConfiguration<CoreFilterDefinitions>("ProductDock.Product"),
        new UserConfiguration<CoreFilterDefinitions>("ProductDock.Product"))
    {
    }
}
