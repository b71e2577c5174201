/*
 * Gathers one purchase order, its items, each item's image document and one delivery into a model
 * named "Manufacturing Treatment". It derives from DataModel directly, so it lacks the
 * current-employee table that BaseDataModel adds.
 */
using ObmeLor.Clients;
using ObmeLor.Core;
using System.Linq;

namespace Selnoto.Classes
{
    public class ManufacturingTreatmentDataModel : DataModel
    {

        private PurchaseOrder _order;
        /// <summary>
        /// Reads order.ID and delivery.ID, so neither argument may be null.
        /// </summary>
        public ManufacturingTreatmentDataModel(PurchaseOrder order, Delivery delivery)
        {
            _order = order;
            AddTable<PurchaseOrder>(Filter<PurchaseOrder>.Where(x => x.ID).IsEqualTo(order.ID), null, null);
            AddChildTable<PurchaseOrder, PurchaseOrderItem>(x => x.ID, x => x.PurchaseOrder.ID);
            // Here the parent's ItemImage.ID matches the Document's own ID, which is the reverse
            // of the usual child-points-to-parent join.
            AddChildTable<PurchaseOrderItem, Document>(x => x.ItemImage.ID, x => x.ID,
                childalias: "PurchaseOrderItem_ItemImage");
            AddTable<Delivery>(Filter<Delivery>.Where(x => x.ID).IsEqualTo(delivery.ID), null, null);
        }

        public override string Name => "Manufacturing Treatment";
    }
}
