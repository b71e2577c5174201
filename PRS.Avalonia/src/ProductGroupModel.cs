/*
 * Repository that loads product groups and wraps each in a ProductGroupShell, adding nothing to
 * its base.
 */
using System;
using ObmeLor.Avalonia;
using ObmeLor.Core;
using Selnoto.Classes;

namespace PRS.Avalonia;

public class ProductGroupModel : CoreRepository<ProductGroupModel, ProductGroupShell, ProductGroup>
{
    public ProductGroupModel(IModelHost host, Func<Filter<ProductGroup>>? filter) : base(host, filter)
    {

    }
}
