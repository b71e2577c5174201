/*
 * Loads every purchase order, sets each Description through NotWhiteSpaceOr with the notes joined
 * by newlines as the fallback, and saves all of them.
 */
using System;
using System.Linq;
using ObmeLor.Core;
using ObmeLor.Database;
using Selnoto.Classes;

namespace PRS.Shared;

public class Update_7_24a : DatabaseUpdateScript
{
    public override VersionNumber Version => new(7, 24, "a");
    public override bool Update()
    {
        var pos = DbFactory.NewProvider(Logger.Main).Query<PurchaseOrder>().ToObjects<PurchaseOrder>().ToList();

        foreach (var po in pos)
        {
            // Null Notes become an empty array, so the fallback is an empty string.
            po.Description = po.Description.NotWhiteSpaceOr(string.Join("\n", po.Notes ?? Array.Empty<string>()));
        }
        
        DbFactory.NewProvider(Logger.Main).Save(pos);
        
        return true;
    }
}
