/*
 * Document store for purchase orders; thumbnails come from the shared EntityDocumentStore logic.
 */
using Selnoto.Classes;

namespace PRSStores
{
    public class PurchaseOrderDocumentStore: EntityDocumentStore<PurchaseOrderDocument, PurchaseOrder, PurchaseOrderLink>
    {
    }
}
