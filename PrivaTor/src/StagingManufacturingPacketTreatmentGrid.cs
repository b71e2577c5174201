/*
 * Lists and edits, in a dynamic data grid, the treatments attached to one manufacturing packet.
 * Reload filters treatments by the current Packet's ID, and CreateItem attaches new rows to that
 * packet. DoValidate rejects any batch in which a treatment's Parameter is effectively zero. Add,
 * edit and delete are enabled only when the packet has a non-empty ID and ReadOnly is false.
 * Changing ReadOnly or IsEnabled reconfigures the grid.
 */
using Selnoto.Classes;

using ObmeLor.Core;
using ObmeLor.DynamicGrid;

using PrivaTor;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Windows;

namespace PrivaTor
{

    public class StagingManufacturingPacketTreatmentGrid : DynamicDataGrid<ManufacturingTreatment>, ISpecificGrid
    {
        private CoreTable _data;

        public ManufacturingPacket Packet { get; set; } = new ManufacturingPacket();

        private bool _readOnly;
        public bool ReadOnly
        {
            get { return _readOnly; }
            set { _readOnly = value; Reconfigure(); }
        }



        public StagingManufacturingPacketTreatmentGrid()
        {


            IsEnabledChanged += StagingManufacturingPacketTreatmentGrid_IsEnabledChanged;

            HiddenColumns.Add(x => x.Product.Code);
            HiddenColumns.Add(x => x.Packet.ID);

        }

        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);

            // Options from the base configuration are cleared first, so column selection is the
            // only option left while the packet is unsaved or read-only.
            options.Clear();

            options.SelectColumns = true;
            if (Packet.ID != Guid.Empty && !ReadOnly)
            {
                options.AddRows = true;
                options.EditRows = true;
                options.DeleteRows = true;
            }
        }

        protected override void Reload(Filters<ManufacturingTreatment> criteria, Columns<ManufacturingTreatment> columns, ref SortOrder<ManufacturingTreatment> sort, CancellationToken token, Action<CoreTable, Exception> action)
        {

            // With no packet, rows are filtered on their own ID being empty rather than on an
            // empty packet ID, so treatments with an empty packet link are not listed.
            if (Packet.ID == Guid.Empty)
            {
                criteria.Add(Filter<ManufacturingTreatment>.Where(x => x.ID).IsEqualTo(Guid.Empty));
            }
            else
            {
                criteria.Add(Filter<ManufacturingTreatment>.Where(x => x.Packet.ID).IsEqualTo(Packet.ID));
            }
           
            base.Reload(criteria, columns, ref sort, token, action);
        }

        public override ManufacturingTreatment CreateItem()
        {
            var result = base.CreateItem();
            // Setting the ID and synchronising the packet reference ties the new treatment to the
            // packet currently shown.
            result.Packet.ID = Packet.ID;
            result.Packet.Synchronise(Packet);

            return result;
        }

        protected override void DoValidate(ManufacturingTreatment[] items, List<string> errors)
        {
            base.DoValidate(items, errors);

            // A single effectively-zero Parameter adds one error for the whole batch; for example,
            // parameters 2, 0 and 5 yield one message, not one per item.
            if(items.Any(x => x.Parameter.IsEffectivelyEqual(0)))
            {
                errors.Add("Parameter may not be zero!");
            }
        }

        private void StagingManufacturingPacketTreatmentGrid_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs args)
        {
            Reconfigure();
        }
    }
}
