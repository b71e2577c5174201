/*
 * Forces the database provider to recreate its views when the 8.33 update runs.
 */
using ObmeLor.Core;
using ObmeLor.Database;
using System;

namespace PRS.Shared
{
    class Update_8_33 : DatabaseUpdateScript
    {
        public override VersionNumber Version =>  new VersionNumber(8, 33);

        public override bool Update()
        {
            Logger.Send(LogType.Information, "", "Recreating views");
            DbFactory.ProviderFactory.ForceRecreateViews();
            return true;
        }
    }
}
