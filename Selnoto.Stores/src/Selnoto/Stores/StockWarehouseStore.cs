/*
 * Keeps a single default warehouse when a warehouse is saved, in the same way as for locations but
 * across all warehouses. BeforeSave loads every other default warehouse. If there is none, the
 * entity becomes the default; if the entity is default, the others lose the flag.
 */
using System;
using System.Linq;
using ObmeLor.Core;

using Selnoto.Classes;


namespace Selnoto.Stores
{
    public class StockWarehouseStore : BaseStore<StockWarehouse>
    {
        protected override void BeforeSave(StockWarehouse entity)
        {
            base.BeforeSave(entity);

            // The entity's own ID is left out, so saving the current default doesn't demote it.
            var defaultwarehouses = Provider.Query<StockWarehouse>(
                    FilterBuilder.IsEqualTo<StockWarehouse, bool>(
                        FilterBuilder
                            .IsNotEqualTo<StockWarehouse, Guid>(Filter<StockWarehouse>.Where(x => x.ID), entity.ID)
                            .And(x => x.Default), true),
                    Columns.None<StockWarehouse>().Add(x => x.ID, x => x.Default))
                .Rows.Select(x => x.ToObject<StockWarehouse>())
                .ToArray();
            // For example, saving the first warehouse makes it the default even when it was
            // submitted as non-default.
            if (entity.Default == false && !defaultwarehouses.Any())
            {
                entity.Default = true;
            }

            if (entity.Default)
            {
                // A default warehouse is forced active before the earlier defaults are cleared and
                // saved.
                entity.Active = true;
                foreach (var wh in defaultwarehouses)
                {
                    wh.Default = false;
                }

                Provider.Save(defaultwarehouses);
            }

        }
    }
}
