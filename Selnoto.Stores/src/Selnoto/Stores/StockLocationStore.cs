/*
 * Stops more than one location in the same warehouse from staying default when a stock location is
 * saved. BeforeSave first gives a location with no valid warehouse the first default warehouse. It
 * then loads the other default locations in that warehouse. If there are none, the entity becomes
 * the default; if the entity is the default, those others lose the flag and are saved.
 */
using System;
using System.Linq;
using ObmeLor.Core;

using Selnoto.Classes;


namespace Selnoto.Stores
{
    public class StockLocationStore : BaseStore<StockLocation>
    {
        protected override void BeforeSave(StockLocation entity)
        {
            base.BeforeSave(entity);
            if (!entity.Warehouse.IsValid())
            {
                // FirstOrDefault gives Guid.Empty when no warehouse is flagged default, so the
                // location then stays without a warehouse.
                entity.Warehouse.ID = Provider.Query<StockWarehouse>(
                        FilterBuilder
                            .IsEqualTo<StockWarehouse, bool>(Filter<StockWarehouse>.Where(x => x.Default), true),
                        Columns.None<StockWarehouse>().Add(x => x.ID))
                    .Rows.Select(r => r.Get<StockWarehouse, Guid>(c => c.ID)).FirstOrDefault();
            }

            // Leaves out the entity's own ID, so saving a location that is already default doesn't
            // count it against itself; only the ID and Default columns are loaded.
            var defaultlocations = Provider.Query<StockLocation>(
                    FilterBuilder.IsEqualTo<StockLocation, bool>(
                        FilterBuilder.IsEqualTo<StockLocation, Guid>(
                            FilterBuilder
                                .IsNotEqualTo<StockLocation, Guid>(Filter<StockLocation>.Where(x => x.ID), entity.ID)
                                .And(x => x.Warehouse.ID), entity.Warehouse.ID)
                            .And(x => x.Default), true),
                    Columns.None<StockLocation>().Add(x => x.ID, x => x.Default))
                .Rows.Select(x => x.ToObject<StockLocation>())
                .ToArray();
            // For example, the first location saved in a new warehouse has no default siblings, so
            // it becomes the default.
            if (entity.Default == false && !defaultlocations.Any())
            {
                entity.Default = true;
            }

            if (entity.Default)
            {
                // A default location is always made active.
                entity.Active = true;
                foreach (var location in defaultlocations)
                {
                    location.Default = false;
                }

                // Runs whenever the entity is default, even when the array is empty.
                Provider.Save(defaultlocations);
            }

        }
    }
}
