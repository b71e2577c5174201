/*
 * Renames stored grid column layouts in the "DynamicGridColumns" settings section: the key "Job"
 * becomes "Job.Projects:Combined" and the key "Job.Register" becomes "Job.Projects:Master". Update
 * runs the same rename over global settings and then over per-user settings. Each pass returns how
 * many records it saved, and the two counts are summed into one log line. Only records whose Key
 * actually changed are written back.
 */
using System;
using System.Linq;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.Core;

using ObmeLor.Database;

namespace PRS.Shared.Database_Update_Scripts
{
    class Update_7_62 : DatabaseUpdateScript
    {

        public override VersionNumber Version
        {
            get
            {
                return new VersionNumber(7, 62);
            }
        }

        public override bool Update()
        {
            Logger.Send(LogType.Information, "", "Updating Master/Detail Column Definitions");

            
            // Both helpers return the number of records they saved, and the log line reports the
            // sum. For example, 3 global and 12 user layouts log 15.
            var count = UpdateGlobalColumns();
            count += UpdateUserColumns();
            
            Logger.Send(LogType.Information, "", $"- Updated {count} Column Definitions");

            return true;
        }

        private static int UpdateGlobalColumns()
        {
            Logger.Send(LogType.Information, "", $"- Updating Global Column Definitions");
            var settings = DbFactory.NewProvider(Logger.Main)
                .Query<GlobalSettings>(Filter<GlobalSettings>.Where(x => x.Section).IsEqualTo("DynamicGridColumns")).ToObjects<GlobalSettings>().ToArray();

            foreach (var setting in settings)
            {
                // string.Equals here is an exact, case-sensitive match, so keys such as "job" or
                // "Job.Register.Extra" are left alone.
                if (string.Equals(setting.Key, "Job"))
                    setting.Key = "Job.Projects:Combined";
                else if (string.Equals(setting.Key, "Job.Register"))
                    setting.Key = "Job.Projects:Master";
            }
            // IsChanged filters out settings whose key matched neither name, so unrelated layouts
            // are neither rewritten nor counted.
            var changedSettings = settings.Where(x => x.IsChanged()).ToArray();
            DbFactory.NewProvider(Logger.Main).Save(changedSettings);

            return changedSettings.Length;
        }
        
        private static int UpdateUserColumns()
        {
            Logger.Send(LogType.Information, "", $"- Updating User Column Definitions");
            var settings = DbFactory.NewProvider(Logger.Main)
                .Query<UserSettings>(Filter<UserSettings>.Where(x => x.Section).IsEqualTo("DynamicGridColumns")).ToObjects<UserSettings>().ToArray();
            foreach (var setting in settings)
            {
                if (string.Equals(setting.Key, "Job"))
                    setting.Key = "Job.Projects:Combined";
                else if (string.Equals(setting.Key, "Job.Register"))
                    setting.Key = "Job.Projects:Master";
            }
            var changedSettings = settings.Where(x => x.IsChanged()).ToArray();
            DbFactory.NewProvider(Logger.Main).Save(changedSettings);
            return changedSettings.Length;
        }
    }
}
