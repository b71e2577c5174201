/*
 * Moves each product instance's MinimumStockLevel value into MinimumStock and marks it as a custom
 * stock level. Instances with a nonzero level are loaded with their local columns and processed in
 * chunks of 1000, with progress logged as a percentage.
 */
using System;
using System.Linq;

using ObmeLor.Core;
using ObmeLor.Database;

using Selnoto.Classes;

namespace PRS.Shared.Database_Update_Scripts;

internal class Update_8_47 : DatabaseUpdateScript
{
    public override VersionNumber Version => new VersionNumber(8, 47);
    
    public override bool Update()
    {
        MigrateProductInstanceMinimumStockLevels();
        
        return true;
    }

    private void MigrateProductInstanceMinimumStockLevels()
    {
        var provider = DbFactory.NewProvider(Logger.Main);
        Logger.Send(LogType.Information, "", "Migrating ProductInstance Minimum Stock Levels...");
        // The column is named by a string rather than an expression. The loop below reads and
        // writes it by reflection through GetPropertyValue and SetPropertyValue.
        var instances = provider.Query<ProductInstance>(Filter<ProductInstance>
            .Where<int>("MinimumStockLevel")
            .IsNotEqualTo(0), Columns.Local<ProductInstance>())
            .ToArray<ProductInstance>();
        Utils.Utils.ProcessInChunks(instances, chunk => 
        {
            foreach (var p in chunk)
            {
                p.MinimumStock.CustomStockLevel = true;
                // A null value becomes 0. The old field is then reset to 0, so a second run
                // matches no rows.
                p.MinimumStock.StockLevel = (int?)CoreUtils.GetPropertyValue(p, "MinimumStockLevel") ?? 0;
                CoreUtils.SetPropertyValue(p, "MinimumStockLevel", 0);
            }
            // Within each chunk, only instances whose values changed are saved.
            provider.Save(chunk.Where(x => x.IsChanged()));
            
        }, 1000, percent => Logger.Send(LogType.Information, "", $"Migrating Minimum Stock Levels: {percent:F2}%"));
        Logger.Send(LogType.Information, "", "Migrating Minimum Stock Levels complete");
    }
}
