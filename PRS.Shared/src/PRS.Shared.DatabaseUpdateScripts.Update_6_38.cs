/*
 * Copies each job requisition's stored "Date" value into its Approved property, then saves the
 * changed records in one batch.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using Selnoto.Classes;
using ObmeLor.Core;
using ObmeLor.Database;

namespace PRS.Shared
{
    public class Update_6_38 : DatabaseUpdateScript
    {
        public override VersionNumber Version => new VersionNumber(6, 38);

        public override bool Update()
        {
            Logger.Send(LogType.Information, "", "Converting Job Requisition Dates to Due Dates");

            var docs = new List<JobRequisition>();

            Columns<JobRequisition> columns = Columns.None<JobRequisition>().Add(x => x.ID);
            // "Date" is added by its string name rather than by a property expression. It is read
            // back the same way, with row.Get<DateTime>("Date").
            columns.Add("Date");

            foreach (CoreRow row in DbFactory.NewProvider(Logger.Main).Query<JobRequisition>(null, columns).Rows)
            {
                var doc = row.ToObject<JobRequisition>();
                doc.Approved = row.Get<DateTime>("Date");
                docs.Add(doc);
            }

            DbFactory.NewProvider(Logger.Main).Save(docs);

            return true;
        }
    }
}
