/*
 * Moves saved grid filter settings from the "DynamicGridFilters" section to a section named after
 * CoreFilterDefinitions, then saves them.
 */
using System.Linq;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.Database;

namespace PRS.Shared;

public class Update_7_21 : DatabaseUpdateScript
{
    public override VersionNumber Version => new(7, 21);
    
    public override bool Update()
    {
        GlobalSettings[] globals =
            DbFactory.NewProvider(Logger.Main)
                .Query<GlobalSettings>(Filter<GlobalSettings>.Where(x => x.Section).IsEqualTo("DynamicGridFilters"), null, null, null, false, false)
                .Rows.Select(x => x.ToObject<GlobalSettings>()).ToArray();
        foreach (var global in globals)
        {
            // Keeps only the text after the last dot of the entity name, so an entity name "A.B.C"
            // gives the section "C".
            global.Section = typeof(CoreFilterDefinitions).EntityName().Split('.').Last();
        }

        DbFactory.NewProvider(Logger.Main).Save(globals);
        
        return true;
    }
}
