/*
 * Slim links to purchase order items and purchase orders that carry only an ID and a few display
 * fields. The item link keeps PurchaseOrderLink as an obsolete alias that reads and writes
 * PurchaseOrder.
 */
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public class LightPurchaseOrderItemLink : EntityLink<PurchaseOrderItem>
    {
        private Guid _id;
        private LightPurchaseOrderLink _purchaseOrder;
        private string _description;

        public override Guid ID
        {
            get => GetValue(ref _id);
            set => SetValue(ref _id, value);
        }

        /// <summary>
        /// Reads the old value before setting it and, only when SetValue reports a change, also
        /// raises a change for the obsolete PurchaseOrderLink name so its listeners stay in step.
        /// </summary>
        public LightPurchaseOrderLink PurchaseOrder { get => GetValue(ref _purchaseOrder); set { var before = PurchaseOrder; if (SetValue(nameof(PurchaseOrder), ref _purchaseOrder, value)) OnPropertyChanged("PurchaseOrderLink", before, value); } }
        [NullEditor, Obsolete("Replaced with PurchaseOrder"), ObsoleteProperty("PurchaseOrder")]
        public LightPurchaseOrderLink PurchaseOrderLink { get => PurchaseOrder; set => PurchaseOrder = value; }
        public string Description { get => GetValue(ref _description); set => SetValue(ref _description, value); }
    }

    public class LightPurchaseOrderLink : EntityLink<PurchaseOrder>
    {
        private Guid _id;
        private string _poNumber;

        [NullEditor]
        public override Guid ID
        {
            get => GetValue(ref _id);
            set => SetValue(ref _id, value);
        }

        [CodeEditor(Visible = Visible.Hidden)]
        public string PONumber { get => GetValue(ref _poNumber); set => SetValue(ref _poNumber, value); }
    }
}
