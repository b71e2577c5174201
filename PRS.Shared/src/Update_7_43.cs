/*
 * Makes the Sequence values in every stored core filter definitions setting strictly increasing in
 * list order. A value is raised only when it is lower than the previous value plus one. Each
 * settings record is deserialized, adjusted and reserialized, then all are saved together.
 */
using System.Linq;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.Database;

namespace PRS.Shared;

public class Update_7_43 : DatabaseUpdateScript
{
    public override VersionNumber Version => new VersionNumber(7, 43);
    public override bool Update()
    {
        var filter = Filter<GlobalSettings>.Where(x => x.Section).IsEqualTo("CoreFilterDefinitions");
        var columns = Columns.None<GlobalSettings>().Add(x => x.ID).Add(x => x.Contents);
        var settingsToUpdate = DbFactory.NewProvider(Logger.Main).Query(filter, columns).ToObjects<GlobalSettings>().ToList();

        foreach (var item in settingsToUpdate)
        {
            // deserialize...
            var definitions = Serialization.Deserialize<CoreFilterDefinitions>(item.Contents) ?? new ();
            // and manipulate & reserialize
            var sequence = 0L;
            // Each sequence must be at least one more than the previous one. For example, 0, 0, 5,
            // 3 becomes 0, 1, 5, 6, and a negative first value is raised to 0.
            foreach (var definition in definitions)
            {
                if (definition.Sequence < sequence)
                    definition.Sequence = sequence;
                sequence = definition.Sequence + 1;
            }

            item.Contents = Serialization.Serialize(definitions);
        }
        
        // All matching settings are saved back, including those whose sequences did not change.
        DbFactory.NewProvider(Logger.Main).Save(settingsToUpdate);
        return true;
    }
}
