/*
 * Holds one summary row of a job's bill of materials: links to a product, a product style and
 * stock dimensions, a BOM and an Issued amount whose editors are disabled, an editable Quantity,
 * and a Cost shown with a currency editor.
 */
using Selnoto.Classes;
using ObmeLor.Core;

using ObmeLor.DynamicGrid;

namespace PrivaTor.Panels.PickingLists
{
    public class JobBOMSummary : BaseObject
    {
        private ProductLink? _product;
        private ProductStyleLink? _style;
        
        private StockDimensions _dimensions;
        
        public ProductLink Product => InitializeField(ref _product);
        public ProductStyleLink Style => InitializeField(ref _style);
        
        /// <summary>
        /// RequiredColumn marks Dimensions as a column the grid must always load, even when it is
        /// hidden.
        /// </summary>
        [RequiredColumn]
        public StockDimensions Dimensions => InitializeField(ref _dimensions);

        [DoubleEditor(Editable = Editable.Disabled)]
        public double BOM { get; set; }
        [DoubleEditor(Editable = Editable.Disabled)]
        public double Issued { get; set; }
        [DoubleEditor]
        public double Quantity { get; set; }
        
        [CurrencyEditor]
        public double Cost { get; set; }
    }
}
