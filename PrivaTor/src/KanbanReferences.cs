/*
 * Holds the ids of the records linked to one kanban, grouped by record type. ReferenceType and
 * GetID search the groups in the same fixed order: picking lists, setouts, deliveries and then
 * purchase orders. So the type returned always matches the id returned.
 */
using System;
using System.Linq;
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;

namespace PrivaTor
{
    public class KanbanReferences
    {
        /// <summary>
        /// Starting every array empty lets the Any() checks below run without a null check, unless
        /// a caller later assigns null.
        /// </summary>
        public KanbanReferences()
        {
            PickingLists = [];
            Setouts = [];
            Deliveries = [];
            Orders = [];
        }

        public Guid Kanban { get; set; }
        public Guid[] PickingLists { get; set; }
        public Guid[] Setouts { get; set; }
        public Guid[] Deliveries { get; set; }
        public Guid[] Orders { get; set; }

        /// <summary>
        /// For example, if Setouts and Orders both hold ids, this returns Setout and GetID returns
        /// the first setout id. With every array empty it returns null.
        /// </summary>
        public Type ReferenceType()
        {
            if (PickingLists.Any())
                return typeof(PickingList);
            if (Setouts.Any())
                return typeof(Setout);
            if (Deliveries.Any())
                return typeof(Delivery);
            if (Orders.Any())
                return typeof(PurchaseOrder);
            return null;
        }

        public Guid GetID()
        {
            if (PickingLists.Any())
                return PickingLists.First();
            if (Setouts.Any())
                return Setouts.First();
            if (Deliveries.Any())
                return Deliveries.First();
            if (Orders.Any())
                return Orders.First();
            // Guid.Empty pairs with ReferenceType returning null when there are no references.
            return Guid.Empty;
        }
    }
}
