/*
 * Holds one stock-take line with product, style, location, job and dimension links, the quantity
 * on record, the counted quantity the user enters, and requisition text and notes. The editor
 * attributes make OriginalQty and RequisitionDescription read-only, hide both IDs, and leave
 * NewQty and Notes editable. UpdateDimensions pulls the linked product's default dimensions from
 * the server. PreFillQty and ClearQty set the counted quantity.
 */
using System;
using System.Linq;

using Selnoto.Classes;

using ObmeLor.DynamicGrid;

using ObmeLor.Clients;
using ObmeLor.Core;

namespace PrivaTor
{
    public class StockTakeHolding : BaseObject
    {
        /// <summary>
        /// Each link is created on first access through InitializeField and then kept in its
        /// backing field below.
        /// </summary>
        public ProductLink Product => InitializeField(ref _product);
        public ProductStyleLink Style => InitializeField(ref _style);
        public StockLocationLink Location => InitializeField(ref _location);
        public JobLink Job => InitializeField(ref _job);
        public StockDimensions Dimensions => InitializeField(ref _dimensions);

        [DoubleEditor(Editable = Editable.Disabled)]
        public double OriginalQty { get; set; }
        
        [DoubleEditor(Editable = Editable.Enabled)]
        public double NewQty { get; set; } = 0.00000000000000000000001;
        [NullEditor]
        public Guid ID { get; set; } = Guid.Empty;
        [NullEditor]
        public Guid JobRequisitionItemID { get; set; } = Guid.Empty;
        [TextBoxEditor(Editable = Editable.Disabled)]
        public string RequisitionDescription { get; set; } = "";

        [MemoEditor(Editable = Editable.Enabled)]
        public string Notes { get; set; } = "Stocktake: ";

        ProductLink _product;
        ProductStyleLink _style;
        StockLocationLink _location;
        JobLink _job;
        StockDimensions _dimensions;
        public void UpdateDimensions()
        {
            if (Product.ID != Guid.Empty)
            {
                // Queries the one product with the linked ID and fetches only the dimension data
                // columns of its default instance, then copies them into this line's dimensions.
                // Nothing happens when no product is linked.
                var product = new Client<Product>().Query(Filter<Product>.Where(x => x.ID).IsEqualTo(Product.ID),
                    Selnoto.Classes.Dimensions.AddDimensionsColumns(Columns.None<Product>(), x => x.DefaultInstance.Dimensions, Selnoto.Classes.Dimensions.ColumnsType.Data), null, null)
                    .ToObjects<Product>().FirstOrDefault();
                Dimensions.CopyFrom(product.DefaultInstance.Dimensions);
            }
        }

        public void PreFillQty()
        {
            // A zero original quantity leaves NewQty untouched, so lines with nothing on record
            // keep whatever was already entered or the default.
            if (OriginalQty != 0)
            {
                NewQty = OriginalQty;
            }
        }

        public void ClearQty()
        {
            // Resets NewQty to the same tiny positive value used as the property's default, rather
            // than to zero.
            NewQty = 0.00000000000000000000001;
        }
    }
}
