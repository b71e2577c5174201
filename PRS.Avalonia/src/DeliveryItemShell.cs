/*
 * Loads delivery items and exposes them with the delivery, description, title, barcode, rack,
 * picking list, serial number and location. Several hidden columns are mapped only so they can be
 * combined into display strings. Setout and Job each join a number and a name when their ID is
 * set. Reference chooses between a picking-list label and a rack label. Text search uses the
 * description, the composed setout text and the rack.
 */
using System;
using Selnoto.Classes;
using ObmeLor.Avalonia;
using ObmeLor.Core;

namespace PRS.Avalonia
{
    public class DeliveryItemModel : CoreRepository<DeliveryItemModel, DeliveryItemShell, Selnoto.Classes.DeliveryItem>
    {
        public DeliveryItemModel(IModelHost host, Func<Filter<DeliveryItem>> filter, Func<string>? filename = null) : base(host, filter, filename)
        {
        }
    }
    
    public class DeliveryItemShell : Shell<DeliveryItemModel, DeliveryItem>
    {
        public Guid DeliveryID
        {
            get => Get<Guid>();
            set => Set(value);
        }

        public string DeliveryNumber => Get<string>();

        public string Description => Get<string>();
        
        public string Title => Get<string>();
        
        public string Barcode => Get<string>();
        
        public string Rack => Get<string>();
        
        public int PickingList => Get<int>();
        
        public string SerialNumber => Get<string>();
        
        public string Location => Get<string>();
        
        /// <summary>
        /// These setout and job parts are loaded only to feed the computed Setout and Job
        /// properties below.
        /// </summary>
        public Guid SetoutID => Get<Guid>();
        public string _setoutnumber => Get<string>();
        private string _setoutdescription => Get<string>();
        private Guid _jobid => Get<Guid>();
        private string _jobnumber => Get<string>();
        private string _jobname => Get<string>();
        
        /// <summary>
        /// ShipmentCode maps the item's own ShipmentCode column, separate from Rack, which reads
        /// the linked Shipment's Code.
        /// </summary>
        private string ShipmentCode => Get<string>();

        /// <summary>
        /// Returns an empty string when SetoutID is Guid.Empty. Otherwise it returns number and
        /// description joined by ": ". For example, number "S12" with description "Wall" gives
        /// "S12: Wall".
        /// </summary>
        public string Setout => SetoutID != Guid.Empty ? _setoutnumber + ": " + _setoutdescription : "";
        
        /// <summary>
        /// A non-zero PickingList wins: 17 gives "P/L. 17". When PickingList is 0 it falls back to
        /// the rack, so a rack of "A3" gives "Rack A3". An empty rack still yields "Rack ".
        /// </summary>
        public string Reference => PickingList != 0 ? $"P/L. {PickingList}" : $"Rack {Rack}";

        /// <summary>
        /// Follows the same rule as Setout: an empty job ID gives "", and otherwise the result is
        /// job number and name joined by ": ".
        /// </summary>
        public string Job => _jobid != Guid.Empty ? _jobnumber + ": " + _jobname : "";
        
        protected override void ConfigureColumns(ShellColumns<DeliveryItemModel, DeliveryItem> columns)
        {
            columns.Map(nameof(DeliveryID), x => x.Delivery.ID)
                .Map(nameof(DeliveryNumber), x => x.Delivery.Number)
                .Map(nameof(Description), x => x.Description)
                .Map(nameof(Title), x => x.Title)
                .Map(nameof(Barcode), x => x.Barcode)
                .Map(nameof(Rack), x => x.Shipment.Code)
                .Map(nameof(PickingList), x => x.PickingList.Number)
                .Map(nameof(SerialNumber), x => x.ManufacturingPacket.Serial)
                .Map(nameof(Location), x => x.ManufacturingPacket.Location)
                .Map(nameof(SetoutID), x => x.ManufacturingPacket.Setout.ID)
                .Map(nameof(_setoutnumber), x => x.ManufacturingPacket.Setout.Number)
                .Map(nameof(_setoutdescription), x => x.ManufacturingPacket.Setout.Description)
                .Map(nameof(_jobid), x => x.Job.ID)
                .Map(nameof(_jobnumber), x => x.Job.JobNumber)
                .Map(nameof(_jobname), x => x.Job.Name)
                .Map(nameof(ShipmentCode), x => x.ShipmentCode);
        }

        /// <summary>
        /// Setout is the composed string, so a search can match either the setout number or its
        /// description.
        /// </summary>
        public override string[] TextSearchValues() => [Description, Setout, Rack];
    }
}
