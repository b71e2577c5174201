/*
 * Compiles and caches each bill approval set's update script in a static dictionary keyed by the
 * set's ID and shared by all store instances. Saving a set with a changed script recompiles it at
 * once. GetUpdateApprovalsScript returns the cached entry or, on a miss, loads the script text
 * from the database and compiles it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Selnoto.Classes;
using Selnoto.Stores;
using ObmeLor.Core;
using ObmeLor.Database;
using ObmeLor.Scripting;

namespace PRSStores;

public class BillApprovalSetStore : BaseStore<BillApprovalSet>
{
    protected override void BeforeSave(BillApprovalSet entity)
    {
        base.BeforeSave(entity);
        if (entity.HasOriginalValue(x => x.ApprovalSetUpdateScript))
        {
            UpdateApprovalSetScript(entity.ID, entity.ApprovalSetUpdateScript);
        }
    }
    
    /// <summary>
    /// A null entry records that a set has no usable script, so blank or failed scripts are not
    /// reloaded on every lookup.
    /// </summary>
    static readonly Dictionary<Guid, ScriptDocument?> _scripts = new();

    private static ScriptDocument? UpdateApprovalSetScript(Guid approvalSetID, string script)
    {

        ScriptDocument? ret = null;
        // Blank text or a compile error stores null rather than a document; compile errors are
        // logged with the compiler result.
        if (!script.IsNullOrWhiteSpace())
        {           
            ret = new ScriptDocument(script);
            if (!ret.Compile())
            {
                ObmeLor.Core.Logger.Send(LogType.Error, "", $"Bill Approval Script failed to compile: {ret.Result}");
                ret = null;
            }
        }

        lock (_scripts)
        {
            _scripts[approvalSetID] = ret;
        }

        return ret;
    }
    
    public static ScriptDocument? GetUpdateApprovalsScript(Guid approvalSetID)
    {
        lock (_scripts)
        {
            if (_scripts.TryGetValue(approvalSetID, out var script))
                return script;
        }

        var r = DbFactory.NewProvider(Logger.Main).Query<BillApprovalSet>(
            FilterBuilder.IsEqualTo(
                Filter<BillApprovalSet>.Where(x => x.ID),
                approvalSetID),
            Columns.None<BillApprovalSet>()
                .Add(x => x.ApprovalSetUpdateScript)
        ).ToObjects<BillApprovalSet>().FirstOrDefault();

        if (r != null)
            return UpdateApprovalSetScript(approvalSetID, r.ApprovalSetUpdateScript);
        return null;
    }
}
