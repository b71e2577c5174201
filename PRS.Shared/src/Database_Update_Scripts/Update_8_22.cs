/*
 * Moves the text held in each entity's Issues field into its Problem.Notes array, for eight entity
 * types in turn. Update opens one provider and calls MigrateIssues once per type with it. Each
 * call loads only ID and Issues for rows whose Issues is not empty, rewrites those entities and
 * saves them in batches of 100.
 */
using System;
using System.Linq;

using ObmeLor.Core;
using ObmeLor.Database;

using Selnoto.Classes;

namespace PRS.Shared.Database_Update_Scripts
{
    internal class Update_8_22 : DatabaseUpdateScript
    {
        public override VersionNumber Version => new VersionNumber(8, 22);

        public override bool Update()
        {
            var provider = DbFactory.NewProvider(Logger.Main);
            
            MigrateIssues<Activity>(provider);
            MigrateIssues<ProductStyle>(provider);
            MigrateIssues<Product>(provider);
            MigrateIssues<CostSheet>(provider);
            MigrateIssues<Kit>(provider);
            MigrateIssues<JobBillOfMaterialsItem>(provider);
            MigrateIssues<JobRequisitionItem>(provider);
            MigrateIssues<ManufacturingPacket>(provider);

            return true;
        }

        private void MigrateIssues<T>(IProvider provider) where T: Entity, IPersistent, IIssues, IProblems, new()
        {
            var managedIssues = provider.Query<T>(
                    Filter<T>
                        .Where(x => x.Issues)
                        .IsNotEqualTo(""),
                    Columns.None<T>()
                        .Add(x => x.ID)
                        .Add(x => x.Issues)
                    )
                .Rows
                .ToObjects<T>()
                .ToQueue();

            while (managedIssues.Any())
            {
                Logger.Send(LogType.Information, "", $"Migrating {typeof(T).Name.Split('.').Last()} Issues ({managedIssues.Count} remaining)..");
                // Dequeue(100) takes up to 100 entities off the queue, and the loop ends once the
                // queue is empty; for example, 250 rows are saved as 100, 100 and 50.
                var batch = managedIssues.Dequeue(100).ToArray();
                foreach (var obj in batch)
                {
                    // The old text becomes the only note. Clearing Issues afterwards drops the row
                    // from the non-empty filter above, so a second run skips it.
                    obj.Problem.Notes = [obj.Issues];
                    obj.Issues = "";
                }
                provider.Save<T>(batch);
            }
            Logger.Send(LogType.Information, "", $"Migrating {typeof(T).Name.Split('.').Last()} Issues done.");
        }
    }
}
