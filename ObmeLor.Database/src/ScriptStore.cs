/*
 * Keeps the script cache in step with stored scripts. After a Script is saved or deleted, the base
 * hook runs, then scripts are reloaded through DbFactory.LoadScripts if the script's type is a
 * system type or Global.
 */
using System.Collections.Concurrent;
using ObmeLor.Core;
using ObmeLor.Scripting;

namespace ObmeLor.Database
{
    public class ScriptStore : Store<Script>
    {
        private static void CheckScriptCache(ScriptType type)
        {
            // Seven types trigger a reload; any other ScriptType falls through with no reload.
            switch (type)
            {
                case ScriptType.SystemScript:
                case ScriptType.SystemFilter:
                case ScriptType.SystemColumns:
                case ScriptType.SystemSort:
                case ScriptType.SystemLookup:
                case ScriptType.SystemMigration:
                case ScriptType.Global:
                    DbFactory.LoadScripts();
                    break;
            }
        }
        protected override void AfterSave(Script entity)
        {
            base.AfterSave(entity);
            CheckScriptCache(entity.ScriptType);
        }
        protected override void AfterDelete(Script entity)
        {
            base.AfterDelete(entity);
            CheckScriptCache(entity.ScriptType);
        }
    }
}
