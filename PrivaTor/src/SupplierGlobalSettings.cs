/*
 * Global supplier options, with the products page size defaulting to 5000.
 */
using ObmeLor.Configuration;
using ObmeLor.Core;

namespace PrivaTor;

public class SupplierGlobalSettings : BaseObject, IGlobalConfigurationSettings
{
    public int ProductsPageSize { get; set; } = 5000;
}
