/*
 * Loads audit trail records through CoreRepository, using the caller's filter and an optional file
 * name. Records are sorted oldest first by Timestamp.
 */
using System;
using System.Linq.Expressions;
using ObmeLor.Avalonia;
using ObmeLor.Core;

namespace PRS.Avalonia
{
    public class AuditTrailModel : CoreRepository<AuditTrailModel, AuditTrailShell, AuditTrail>
    {

        public AuditTrailModel(IModelHost host, Func<Filter<AuditTrail>> filter, Func<String>? filename = null) : base(host, filter, filename)
        {
        }
        
        public override SortOrder<AuditTrail>? Sort => new SortOrder<AuditTrail>(x => x.Timestamp, SortDirection.Ascending);
        
    }
}
