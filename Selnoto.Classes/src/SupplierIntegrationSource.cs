/*
 * An integration source for suppliers, paired with SupplierLink and tied to the accounts payable
 * license.
 */
using ObmeLor.Core;

namespace Selnoto.Classes;

[Caption("Integrations")]
public class SupplierIntegrationSource : BaseIntegrationSource<Supplier, SupplierLink>,
    ILicense<AccountsPayableLicense>
{
    
}
