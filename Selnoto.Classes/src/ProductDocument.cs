/*
 * Attaches documents to products via ProductLink, governed by Product permissions and user-tracked
 * against Product.
 */
using ObmeLor.Core;

namespace Selnoto.Classes;

[EntitySecurity(CanView = typeof(CanView<Product>), CanEdit = typeof(CanEdit<Product>),
    CanDelete = typeof(CanEdit<Product>))]
[UserTracking(typeof(Product))]
public class ProductDocument : EntityDocument<ProductLink>, ILicense<ProductManagementLicense>
{
}
