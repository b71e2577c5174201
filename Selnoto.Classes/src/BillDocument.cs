/*
 * Join entity pairing bills with documents: bill view rights govern viewing, bill edit rights
 * govern editing and deleting, and user tracking is recorded against the bill.
 */
using ObmeLor.Core;

namespace Selnoto.Classes
{
    [EntitySecurity(CanView = typeof(CanView<Bill>), CanEdit = typeof(CanEdit<Bill>), CanDelete = typeof(CanEdit<Bill>))]
    [UserTracking(typeof(Bill))]
    public class BillDocument : EntityDocument<BillLink>, IManyToMany<Bill, Document>, ILicense<AccountsPayableLicense>
    {
    }
}
