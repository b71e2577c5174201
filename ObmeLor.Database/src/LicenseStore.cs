/*
 * After a License is saved, runs the base hook, then re-checks licensing through
 * DbFactory.AssertLicense.
 */
using System.Collections.Concurrent;
using ObmeLor.Core;
using ObmeLor.Scripting;

namespace ObmeLor.Database
{
    public class LicenseStore: Store<License>
    {
        protected override void AfterSave(License entity)
        {
            base.AfterSave(entity);
            DbFactory.AssertLicense();
        }
    }
}
