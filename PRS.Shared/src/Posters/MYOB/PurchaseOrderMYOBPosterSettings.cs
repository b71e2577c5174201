/*
 * Settings for the purchase order poster whose only addition is the default script text: a Module
 * class whose BeforePost, ProcessPurchaseOrder and ProcessPurchaseOrderItem methods match the
 * names and argument order the poster passes to the script.
 */
using System;
using ObmeLor.Poster.MYOB;

namespace PRS.Shared.Posters.MYOB
{
    public class PurchaseOrderMYOBPosterSettings : MYOBPosterSettings
    {
        public override string DefaultScript(Type TPostable)
        {
            // The using aliases give the script short names for the MYOB SDK order and line types;
            // TPostable is not read, so the same text is returned for any type.
            return @"using MYOBPurchaseOrder = MYOB.AccountRight.SDK.Contracts.Version2.Purchase.ServicePurchaseOrder;
using MYOBPurchaseOrderItem = MYOB.AccountRight.SDK.Contracts.Version2.Purchase.ServicePurchaseOrderLine;

public class Module
{
    public void BeforePost(IDataModel<PurchaseOrder> model)
    {
        // Perform pre-processing
    }

    public void ProcessPurchaseOrder(IDataModel<PurchaseOrder> model, PurchaseOrder purchaseOrder, MYOBPurchaseOrder myobPurchaseOrder)
    {
        // Do extra processing for a purchase order; throw an exception to fail this purchase order.
    }

    public void ProcessPurchaseOrderItem(IDataModel<PurchaseOrder> model, PurchaseOrderItem purchaseOrderItem, MYOBPurchaseOrderItem myobPurchaseOrderItem)
    {
        // Do extra processing for a purchase order item; throw an exception to fail this purchase order item (and thus fail the entire purchase order)
    }
}";
        }
    }
}
