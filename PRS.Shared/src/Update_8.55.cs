/*
 * Four database update scripts repair stock and job data. One pairs Consumption and Receipt stock
 * movements that share a transaction under a new TransferID, and one copies the batch employee
 * onto stock movements that lack one. A third makes sure 'SERVICE' and 'PROJECT' project types
 * exist and assigns one of them to each job without a project type, chosen from the job's JobType
 * value. Each works on the rows its filter still selects and saves its changes in groups.
 */
using Selnoto.Classes;
using ObmeLor.Core;
using ObmeLor.Database;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PRS.Shared
{
    class Update_8_55 : DatabaseUpdateScript
    {
        public override VersionNumber Version => new VersionNumber(8, 55);

        public override bool Update()
        {
            Logger.Send(LogType.Information, "", $"Updating uninitialised stock movement TransferIDs");
            // Collects the distinct transactions that still have a Consumption or Receipt movement
            // without a TransferID, and the HashSet drops duplicate transaction IDs.
            var ids = DbFactory.NewProvider(Logger.Main).Query<StockMovement>(
                FilterBuilder.IsEqualTo(FilterBuilder.InList(Filter<StockMovement>.Where(x => x.Type), new[]    { StockMovementType.Consumption, StockMovementType.Receipt }).And(x => x.TransferID), null),
                Columns.None<StockMovement>().Add(x => x.Transaction)
            ).Rows.Select(x => x.Get<StockMovement, Guid>(x => x.Transaction)).ToHashSet();

            Logger.Send(LogType.Information, "", $"Found {ids.Count} uninitialised transactions");

            var total = ids.Count;
            while (ids.Count > 0)
            {
                // Progress is the share of transactions already taken: with a total of 250 and 150
                // left, the log shows 40.00%, and the first pass always shows 0.00%.
                Logger.Send(LogType.Information, "", $"Updating Stock Movements: {(((double)total - ids.Count) / (double)total) * 100:F2}%");
                // Up to 100 transaction IDs are copied out of the set and removed from it, so each
                // pass shrinks the set and the loop ends once it is empty.
                var toDo = Math.Min(ids.Count, 100);
                var forUpdate = new Guid[toDo];
                var i = 0;
                foreach (var id in ids)
                {
                    if (i == toDo)
                        break;
                    forUpdate[i] = id;
                    i++;
                }
                foreach (var forremove in forUpdate)
                    ids.Remove(forremove);

                // The movements are queried again with the same type and null TransferID
                // conditions, limited to the transactions of this batch.
                var data = DbFactory.NewProvider(Logger.Main).Query<StockMovement>(
                    FilterBuilder.IsEqualTo(FilterBuilder.InList(FilterBuilder.InList(Filter<StockMovement>.Where(x => x.Transaction), forUpdate).And(x => x.Type), new[] { StockMovementType.Consumption, StockMovementType.Receipt }).And(x => x.TransferID), null),
                    Columns.None<StockMovement>().Add(x => x.ID).Add(x => x.Transaction).Add(x => x.Type).Add(x => x.Date).Add(x => x.System)
                );

                var movegroups = data.ToObjects<StockMovement>().GroupByDictionary(x => x.Transaction);

                Logger.Send(LogType.Information, "", $"Updating {data.Rows.Count} movements");
                var save = new List<StockMovement>();
                foreach (var (_, movements) in movegroups)
                {
                    // Within a transaction, movements are paired in date order: the earliest
                    // remaining one is matched with the earliest remaining movement of the
                    // opposite type, and both get the same new TransferID. For a Consumption at 1,
                    // a Receipt at 2 and a Consumption at 3, the first two are paired and the
                    // third is left alone.
                    movements.SortBy(x => x.Date);
                    while (movements.Count > 0)
                    {
                        var first = movements[0];
                        movements.RemoveAt(0);
                        var secondType =
                            first.Type == StockMovementType.Consumption ? StockMovementType.Receipt : StockMovementType.Consumption;
                        var transferid = Guid.NewGuid();
                        first.TransferID = transferid;

                        var second = movements.FirstOrDefault(x => x.Type == secondType);
                        // An unmatched movement gets a TransferID only in memory and is not added
                        // to save, so its stored TransferID stays null.
                        if (second != null)
                        {
                            second.TransferID = transferid;

                            movements.Remove(second);
                            save.Add(first);
                            save.Add(second);
                        }
                    }
                }

                DbFactory.NewProvider(Logger.Main).Save(save);
            }
            Logger.Send(LogType.Information, "", "Finished updating uninitialised stock movement TransferIDs");
            return true;
        }
    }

    class Update_8_59_2: DatabaseUpdateScript
    {
        public override VersionNumber Version => new VersionNumber(8, 59, 2);

        public override bool Update()
        {
            StockmovementEmployeeUpdate();
            return true;
        }

        private void StockmovementEmployeeUpdate()
        {
            Logger.Send(LogType.Information, "", $"Updating StockMovement EmployeeIDs from StockMovementBatch");
            var provider = DbFactory.NewProvider(Logger.Main);
            
            // Selects movements with no employee whose batch has one, loading just the IDs needed
            // for the copy.
            var queue = provider.Query<StockMovement>(
                FilterBuilder.IsNotEqualTo(
                    FilterBuilder.IsEqualTo(
                        Filter<StockMovement>.Where(x => x.Employee.ID), Guid.Empty
                    ).And(x => x.Batch.Employee.ID), Guid.Empty
                ), Columns.None<StockMovement>()
                    .Add(x => x.ID)
                    .Add(x => x.Batch.Employee.ID)
                    .Add(x => x.Employee.ID)
            ).ToList<StockMovement>().ToQueue();
            Logger.Send(LogType.Information, "", $"Updating {queue.Count} Counts");

            var total = queue.Count;
            var count = 0;
            while (queue.Any())
            {
                Logger.Send(LogType.Information, "", $"Updating {queue.Count} Count:\t; {count}/{total}");
                // Each pass saves one dequeued group through the shared provider and advances
                // count for the progress log.
                var items = queue.Dequeue(100).ToArray();
                foreach (var item in items)
                    item.Employee.ID = item.Batch.Employee.ID;

                provider.Save(items);
                count += items.Length;
            }
        }
    }

    internal class Update_8_63_0 : DatabaseUpdateScript
    {
        public override VersionNumber Version => new VersionNumber(8, 63, 0);

        public override bool Update()
        {
            var (serviceID, projectID) = EnsureProjectTypes();
            BackfillJobProjectTypes(serviceID, projectID);
            return true;
        }

        private (Guid serviceID, Guid projectID) EnsureProjectTypes()
        {
            var provider = DbFactory.NewProvider(Logger.Main);
            var types = provider.Query<ProjectType>(
                Filter.All<ProjectType>(),
                Columns.None<ProjectType>()
                    .Add(x => x.ID)
                    .Add(x => x.Code)
                    .Add(x => x.Type)
            ).ToObjects<ProjectType>();

            // An existing type is reused only when both its Type and its Code match; otherwise a
            // new one is created and saved.
            var service = types.FirstOrDefault(x => x.Type == JobType.Service && x.Code == "SERVICE");
            if (service is null)
            {
                service = new ProjectType
                {
                    Code = "SERVICE",
                    Description = "Service",
                    Type = JobType.Service,
                    IsDefault = false
                };
                provider.Save(service);
                Logger.Send(LogType.Information, "", "Created 'Service' ProjectType.");
            }

            var project = types.FirstOrDefault(x => x.Type == JobType.Project && x.Code == "PROJECT");
            if (project is null)
            {
                // Of the two types this method can create, only Project is marked as the default.
                project = new ProjectType
                {
                    Code = "PROJECT",
                    Description = "Project",
                    Type = JobType.Project,
                    IsDefault = true
                };
                provider.Save(project);
                Logger.Send(LogType.Information, "", "Created 'Project' ProjectType (default).");
            }

            // The returned IDs are read after the saves above, for created types as well as found
            // ones.
            return (service.ID, project.ID);
        }

        private void BackfillJobProjectTypes(Guid serviceID, Guid projectID)
        {
            var provider = DbFactory.NewProvider(Logger.Main);
            var table = provider.Query<Job>(
                Filter.All<Job>(),
                Columns.None<Job>().Add(x => x.ID).Add(x => x.ProjectType.ID).Add("JobType")
            );
            Logger.Send(LogType.Information, "", $"Backfilling ProjectType for {table.Rows.Count} jobs.");

            var updates = new List<Job>();
            var processed = 0;
            // Flush writes the pending jobs, adds them to the processed count for the log and
            // clears the list, and it does nothing when no jobs are pending.
            void Flush()
            {
                if (updates.Count == 0)
                    return;
                provider.Save(updates);
                processed += updates.Count;
                Logger.Send(LogType.Information, "", $"Updated {processed}/{table.Rows.Count} jobs.");
                updates.Clear();
            }

            foreach (var row in table.Rows)
            {
                var job = row.ToObject<Job>();
                if (job.ProjectType.ID != Guid.Empty)
                    continue;
                // A missing JobType falls back to Project. Only Service maps to the service type,
                // and every other value maps to the project type.
                var jobType = (JobType?)job.GetPropertyValue("JobType") ?? JobType.Project;
                job.ProjectType.ID = jobType == JobType.Service ? serviceID : projectID;
                // Only jobs that IsChanged reports as modified are queued. The list is flushed
                // every 100 jobs and once more after the loop for the remainder.
                if (job.IsChanged())
                {
                    updates.Add(job);
                    if (updates.Count >= 100)
                        Flush();
                }
            }
            Flush();
        }
    }
}
