/*
 * Declares a product dimension unit type, licensed by ProductManagementLicense and marked
 * IMergeable.
 */
using ObmeLor.Core;

namespace Selnoto.Classes;

public class ProductDimensionUnit : DimensionUnit, ILicense<ProductManagementLicense>, IMergeable
{
}
