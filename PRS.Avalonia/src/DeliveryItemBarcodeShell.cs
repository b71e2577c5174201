/*
 * Loads delivery items but maps only the barcode column, giving a narrower view of the same entity
 * than DeliveryItemModel.
 */
using System;
using Selnoto.Classes;
using ObmeLor.Avalonia;
using ObmeLor.Core;

namespace PRS.Avalonia
{
    public class DeliveryItemBarcodeModel : CoreRepository<DeliveryItemBarcodeModel, DeliveryItemBarcodeShell, Selnoto.Classes.DeliveryItem>
    {
        public DeliveryItemBarcodeModel(IModelHost host, Func<Filter<DeliveryItem>> filter) : base(host, filter)
        {
        }
    }
    
    public class DeliveryItemBarcodeShell : Shell<DeliveryItemBarcodeModel, DeliveryItem>
    {

        /// <summary>
        /// Barcode is read-only and is the only column this shell configures.
        /// </summary>
        public string Barcode => Get<string>();
        
        protected override void ConfigureColumns(ShellColumns<DeliveryItemBarcodeModel, DeliveryItem> columns)
        {
            columns.Map(nameof(Barcode), x => x.Barcode);
        }
    }
}
