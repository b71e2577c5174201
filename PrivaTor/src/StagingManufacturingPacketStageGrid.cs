/*
 * Lists and edits, in a dynamic data grid, the stages that belong to one manufacturing packet.
 * Reload restricts every query to stages whose parent ID equals the current Packet's ID, and
 * CreateItem links each new row to that same packet. Packet should therefore be set before the
 * grid loads or adds rows. Add, edit, delete and direct editing are enabled only when the packet
 * has a non-empty ID and ReadOnly is false. Setting ReadOnly or changing IsEnabled re-runs that
 * configuration.
 */
using Selnoto.Classes;

using ObmeLor.Core;
using ObmeLor.DynamicGrid;

using PrivaTor;

using System;
using System.Linq.Expressions;
using System.Threading;
using System.Windows;


namespace PrivaTor
{

    public class StagingManufacturingPacketStageGrid : DynamicDataGrid<ManufacturingPacketStage>, ISpecificGrid
    {
        public ManufacturingPacket Packet { get; set; } = new ManufacturingPacket();

        private bool _readOnly;

        public bool ReadOnly
        {
            get { return _readOnly; }
            // Reconfigure runs on each assignment so the edit options follow the new value at
            // once.
            set { _readOnly = value; Reconfigure(); }
        }
        
        public StagingManufacturingPacketStageGrid()
        {
            IsEnabledChanged += StagingManufacturingPacketStageGrid_IsEnabledChanged;

            // Every loaded row shares the same parent ID through the Reload filter, so the column
            // would only repeat one value.
            HiddenColumns.Add(x => x.Parent.ID);

        }

        public override DynamicGridColumns GenerateColumns()
        {
            var result = new DynamicGridColumns<ManufacturingPacketStage>();

            result.Add(x => x.ManufacturingSection.ID, 0, "Section");
            result.Add(x => x.Time, 70, "Time");


            return result;
        }

        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);

            // Whatever the base configuration turned on is discarded, so only the options set
            // below apply.
            options.Clear();

            options.SelectColumns = true;
            options.ReorderRows = true;


            // With an empty packet ID, new stages would receive an empty parent ID, so editing
            // stays off until a real packet is assigned.
            if (Packet.ID != Guid.Empty && !ReadOnly)
            {
                options.AddRows = true;
                options.EditRows = true;
                options.DeleteRows = true;
                options.DirectEdit = true;
            }

        }

        public override ManufacturingPacketStage CreateItem()
        {
            var result = base.CreateItem();
            // The new stage gets both the packet's ID and its synchronised values, so it belongs
            // to the packet the grid is showing.
            result.Parent.ID = Packet.ID;
            result.Parent.Synchronise(Packet);
            return result;
        }

        protected override void Reload(Filters<ManufacturingPacketStage> criteria, Columns<ManufacturingPacketStage> columns, ref SortOrder<ManufacturingPacketStage> sort, CancellationToken token, Action<CoreTable, Exception> action)
        {
        
            // The packet filter is added to the caller's criteria before the base load runs, so no
            // stage of another packet is fetched.
            criteria.Add(Filter<ManufacturingPacketStage>.Where(x => x.Parent.ID).IsEqualTo(Packet.ID));

            base.Reload(criteria, columns, ref sort, token, action);
        }

        protected override void OnAfterRefresh()
        {
            base.OnAfterRefresh();
        }

        private void StagingManufacturingPacketStageGrid_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs args)
        {
            Reconfigure();
        }
    }
}
