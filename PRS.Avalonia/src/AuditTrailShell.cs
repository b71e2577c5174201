/*
 * Gives a read-only view of one audit trail row. The timestamp, user and note columns are mapped
 * by property name in ConfigureColumns and read back through Get.
 */
using System;
using ObmeLor.Avalonia;
using ObmeLor.Core;

namespace PRS.Avalonia
{
    public class AuditTrailShell : Shell<AuditTrailModel, AuditTrail>
    {
        public DateTime TimeStamp => Get<DateTime>();
        public String User => Get<String>();
        public String Note => Get<String>();

        protected override void ConfigureColumns(ShellColumns<AuditTrailModel, AuditTrail> columns)
        {
            columns
                .Map(nameof(TimeStamp), x => x.Timestamp)
                .Map(nameof(User), x => x.User)
                .Map(nameof(Note), x => x.Note);
        }

    }
}
