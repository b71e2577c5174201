/*
 * Replaces null PostedStatus values with the enum's default on bills, invoices, purchase orders
 * and timesheets. It works through each type in batches of up to 1000 records.
 */
using System.Collections.Generic;
using System.Linq;
using ObmeLor.Core;
using ObmeLor.Database;
using Selnoto.Classes;

namespace PRS.Shared;

public class Update_7_31 : DatabaseUpdateScript
{
    
    public override VersionNumber Version => new VersionNumber(7, 31);

    private static void Migrate<T>()
        where T : Entity, IPersistent, IPostable, new()
    {
        List<T> entities;
        do
        {
            entities = DbFactory.NewProvider(Logger.Main).Query<T>(
                    Filter<T>.Where(x => x.PostedStatus).IsEqualTo(default(PostedStatus?)),
                    Columns.None<T>().Add(x => x.ID).Add(x => x.PostedStatus), null, CoreRange.Database(1000)
                ).ToObjects<T>()
                .ToList();

            foreach (var entity in entities)
            {
                entity.PostedStatus = default(PostedStatus);
                // Records a null original value for PostedStatus; TryAdd keeps any entry that is
                // already present.
                entity.OriginalValueList.TryAdd("PostedStatus", null);
            }

            // Saved records no longer match the null filter, so the next query returns a fresh
            // batch. The loop ends after a query finds none, and that last pass saves and logs an
            // empty batch.
            DbFactory.NewProvider(Logger.Main).Save(entities);

            Logger.Send(LogType.Message, "", $"{entities.Count} {typeof(T).Name}s processed");

        } while (entities.Count > 0);
    }

    public override bool Update()
    {
        Migrate<Bill>();
        Migrate<Invoice>();
        Migrate<PurchaseOrder>();
        Migrate<TimeSheet>();
        return true;
    }
}
