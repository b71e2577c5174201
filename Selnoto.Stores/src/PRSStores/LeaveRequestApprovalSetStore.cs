/*
 * Caches one compiled update script per leave request approval set in a static dictionary shared
 * by all store instances. The cached entry is rebuilt when a set's script changes, and filled on
 * first lookup otherwise.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

using Selnoto.Classes;
using Selnoto.Stores;

using ObmeLor.Core;
using ObmeLor.Database;
using ObmeLor.Scripting;

namespace PRSStores
{
    public class LeaveRequestApprovalSetStore : BaseStore<LeaveRequestApprovalSet>
    {
        /// <summary>
        /// Values may be null. A null value means the set has no script or its script failed to
        /// compile, and it is cached so it is not recompiled on each lookup.
        /// </summary>
        private static readonly Dictionary<Guid, ScriptDocument?> _scripts = new Dictionary<Guid, ScriptDocument?>();

        protected override void BeforeSave(LeaveRequestApprovalSet entity)
        {
            base.BeforeSave(entity);
            if (entity.HasOriginalValue(x => x.ApprovalSetUpdateScript))
            {
                UpdateApprovalSetScript(entity.ID, entity.ApprovalSetUpdateScript);
            }
        }

        /// <summary>
        /// A blank script, or one that fails to compile, is stored as null. Compile errors are only
        /// logged. The compiled result is also returned, so callers receive the entry they just
        /// cached.
        /// </summary>
        private static ScriptDocument? UpdateApprovalSetScript(Guid approvalSetID, string? script)
        {
            ScriptDocument? compiled = null;
            if (!script.IsNullOrWhiteSpace())
            {
                compiled = new ScriptDocument(script);
                if (!compiled.Compile())
                {
                    ObmeLor.Core.Logger.Send(LogType.Error, "", $"Leave Request Approval Script failed to compile: {compiled.Result}");
                    compiled = null;
                }
            }

            lock (_scripts)
            {
                _scripts[approvalSetID] = compiled;
            }

            return compiled;
        }

        public static ScriptDocument? GetUpdateApprovalsScript(Guid approvalSetID)
        {
            LeaveRequestApprovalSet? approvalSet;
            lock (_scripts)
            {
                // A cached null also returns here. A set known to have no usable script is never
                // read from the database again until it is saved.
                if (_scripts.TryGetValue(approvalSetID, out var ret))
                {
                    return ret;
                }
            }

            // On a cache miss, the script is read with a fresh provider rather than a store, so
            // this static method works without a store instance.
            var provider = DbFactory.NewProvider(Logger.Main);
            approvalSet = provider.Query<LeaveRequestApprovalSet>(Filter<LeaveRequestApprovalSet>.Where(x => x.ID).IsEqualTo(approvalSetID), Columns.None<LeaveRequestApprovalSet>().Add(x => x.ApprovalSetUpdateScript)).ToObjects<LeaveRequestApprovalSet>().FirstOrDefault();
            if (approvalSet != null)
            {
                return UpdateApprovalSetScript(approvalSetID, approvalSet.ApprovalSetUpdateScript);
            }

            // An unknown set ID is not cached, so a later lookup queries the database again.
            return null;
        }
    }
}
