/*
 * Lists the components of a single manufacturing packet. The packet is set through
 * `CurrentPacket`, and each assignment reloads the grid. `Reload` adds a packet filter before the
 * base load runs; with no packet, the filter matches nothing. `Consumed` is hidden as a data
 * column and shown instead as a tick column at the start. A tick toggles consumption for one row,
 * or for all rows when no row is given. The rows are updated locally and then saved in the
 * background.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.WPF;

namespace PrivaTor
{
    public class FactoryComponentsGrid : DynamicDataGrid<ManufacturingPacketComponent>
    {
        private ManufacturingPacket? _currentPacket;

        public ManufacturingPacket? CurrentPacket
        {
            get => _currentPacket;
            set
            {
                _currentPacket = value;
                // Refreshes on every assignment, even when the same packet is set again.
                Refresh(false, true);
            }
        }
        
        protected override void Init()
        {
            base.Init();
            
            // Hidden because the tick action column below shows the same value.
            HiddenColumns.Add(x => x.Consumed);

            ActionColumns.Add(new DynamicTickColumn<ManufacturingPacketComponent, int>(x => x.Consumed,
                Lucide.check_circle, Lucide.check_circle, null, ConsumeItem)
            {
                Position = DynamicActionColumnPosition.Start
            });
        }

        /// <summary>
        /// A null row acts on every loaded row. If any affected component is unconsumed, all of
        /// them become fully consumed (`Consumed = Quantity`); otherwise all are reset to 0. For
        /// example, quantities 5 and 3 with `Consumed` 5 and 0 both end up fully consumed, and only
        /// the second one changes.
        /// </summary>
        private bool ConsumeItem(CoreRow? row)
        {
            // Maps each component object to the row it came from, so changed objects can write
            // their value back to that row.
            var components = new Dictionary<ManufacturingPacketComponent, CoreRow>(
                (row != null ? [row] : Data.Rows).Select(r => new KeyValuePair<ManufacturingPacketComponent, CoreRow>(r.ToObject<ManufacturingPacketComponent>(), r))
            );

            if (components.Keys.Any(x => x.Consumed == 0))
            {
                foreach (var component in components.Keys)
                {
                    component.Consumed = component.Quantity;
                }
            }
            else
            {
                foreach (var component in components.Keys)
                {
                    component.Consumed = 0;
                }
            }

            // Components whose value did not change are neither written to rows nor saved.
            foreach (var component in components.Keys.Where(x => x.IsChanged()))
            {
                components[component].Set<ManufacturingPacketComponent, int>(x => x.Consumed, component.Consumed);
                InvalidateRow(components[component]);
            }
            
            // The rows were already updated above, before the save finished; if the save fails,
            // the grid reloads so the rows show the stored values again.
            Client.Save(components.Keys.Where(x => x.IsChanged()), "Updated from Factory Floor Screen", (_, e) =>
            {
                // `BeginInvoke` queues the reload on the control's dispatcher rather than running
                // it in the save callback.
                if (e != null)
                    Dispatcher.BeginInvoke(() => Refresh(false, true));
            });
            return false;
        }


        public override DynamicGridColumns GenerateColumns()
        {
            var grid = new DynamicGridColumns<ManufacturingPacketComponent>();

            grid.AddFluent(x => x.Product.Code, 100)
                .AddFluent(x => x.Product.Name, 0)
                .AddFluent(x => x.Dimensions.UnitSize, 70)
                .AddFluent(x => x.Quantity, 60)
                ;
            
            return grid;
        }

        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);
            
            // Clears whatever the base set, then enables only column selection, row filtering and
            // hidden database filters.
            options.Clear();
            options.SelectColumns = true;
            options.FilterRows = true;
            options.HideDatabaseFilters = true;
        }

        protected override void Reload(Filters<ManufacturingPacketComponent> criteria, Columns<ManufacturingPacketComponent>? columns, ref SortOrder<ManufacturingPacketComponent>? sort, CancellationToken token, Action<CoreTable, Exception> action)
        {
            // With no packet, the `None` filter yields no rows, so nothing from other packets is
            // shown.
            Filter<ManufacturingPacketComponent> filter = _currentPacket == null ? new Filter<ManufacturingPacketComponent>().None() : Filter<ManufacturingPacketComponent>.Where(x => x.Packet.ID).IsEqualTo(_currentPacket.ID);

            criteria.Add(filter);
            
            base.Reload(criteria, columns, ref sort, token, action);
        }
    }
}
