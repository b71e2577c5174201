/*
 * Forces the database provider to recreate its views, logging the step first.
 */
using ObmeLor.Core;
using ObmeLor.Database;

namespace PRS.Shared
{
    public class Update_6_37 : DatabaseUpdateScript
    {
        public override VersionNumber Version => new VersionNumber(6, 37);

        public override bool Update()
        {
            Logger.Send(LogType.Information, "", "Recreating views");
            DbFactory.ProviderFactory.ForceRecreateViews();
            return true;
        }
    }
}
