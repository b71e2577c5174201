/*
 * Recalculates stored dimensions for requisition items and stock movements whose dimensions name a
 * unit but hold a value of zero. Each type is queried with its required columns. Matching rows are
 * recalculated through CalculateValueAndUnitSize and saved in batches of 100.
 */
using System;
using System.Linq;

using ObmeLor.Core;
using ObmeLor.Database;

using Selnoto.Classes;

namespace PRS.Shared.Database_Update_Scripts
{
    internal class Update_8_23 : DatabaseUpdateScript
    {
        public override VersionNumber Version => new VersionNumber(8, 23);

        public override bool Update()
        {
            var provider = DbFactory.NewProvider(Logger.Main);
            
            CheckDimensions<RequisitionItem>(provider);
            CheckDimensions<StockMovement>(provider);

            return true;
        }

        private void CheckDimensions<T>(IProvider provider) where T : StockEntity, new()
        {
            // Rows are matched only when a unit ID is set and Value is exactly 0. Rows with no
            // unit, or with a nonzero value, are left untouched.
            var stockEntitiesQueue = provider.Query<T>(
                Filter<T>
                    .Where(x => x.Dimensions.Unit.ID)
                    .IsNotEqualTo(Guid.Empty)
                    .And(x => x.Dimensions.Value)
                    .IsEqualTo(0),
                Columns.Required<T>()
            ).Rows.ToObjects<T>().ToQueue();

            while (stockEntitiesQueue.Any())
            {
                Logger.Send(LogType.Information, "",
                    $"Updating {typeof(T).Name.Split('.').Last()} Dimensions ({stockEntitiesQueue.Count} remaining)..");
                var batch = stockEntitiesQueue.Dequeue(100).ToArray();
                foreach (var el in batch)
                {
                    // The recalculation changes only the loaded entity. Nothing is written until
                    // the Save for the whole batch below.
                    el.Dimensions.CalculateValueAndUnitSize();
                }

                provider.Save(batch);
            }
        }
    }
}
