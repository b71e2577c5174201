/*
 * Declares two EnabledSecurityDescriptor types under AccountsPayableLicense. The one for opening
 * and closing purchase orders takes Assignment as its entity type, and the one for issuing
 * treatment purchase orders takes PurchaseOrder.
 */
using ObmeLor.Core;

namespace Selnoto.Classes
{
    [Caption("Open and Close Purchase Orders")]
    public class CanOpenAndClosePurchaseOrders : EnabledSecurityDescriptor<AccountsPayableLicense, Assignment>
    {
        public CanOpenAndClosePurchaseOrders()
        {
        }
    }

    [Caption("Issue Treatment Purchase Orders")]
    public class CanIssueTreatmentPurchaseOrders : EnabledSecurityDescriptor<AccountsPayableLicense, PurchaseOrder>
    {
        public CanIssueTreatmentPurchaseOrders()
        {
        }
    }
}
