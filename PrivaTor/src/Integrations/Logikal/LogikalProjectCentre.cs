/*
 * Represents a Logikal project folder. ParentID links it to its parent folder, Projects holds the
 * projects inside it, and ValidateQuery accepts any query.
 */
namespace PrivaTor.Integrations.Logikal
{
    using ObmeLor.Core;
    using ObmeLor.Integration.Logikal;
    using System;
    using System.Collections.Generic;

    public class LogikalProjectCentre : LogikalItem, ILogikalProjectCentre<LogikalProject>
    {
        public Guid ID { get; set; }
        [Caption("Folders")]
        public string Name { get; set; }
        public Guid ParentID { get; set; }
        public IEnumerable<LogikalProject> Projects { get; set; }

        public override void ValidateQuery(string sql, List<string> errors)
        {
        }
    }
}
