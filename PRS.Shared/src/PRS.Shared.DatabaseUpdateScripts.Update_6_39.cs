/*
 * Runs three data conversions for version 6.39, in a fixed order. Each one queries a narrow set of
 * columns, changes the objects built from the rows, and saves the whole batch with a new provider.
 * Milestones take their Submitted date from the "Issued" column, and pending ones are promoted to
 * Submitted. Product dimension units and quote take-off units with an empty Code take their
 * Description as their Code. Update returns true after all three have run.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using Selnoto.Classes;
using ObmeLor.Core;
using ObmeLor.Database;

namespace PRS.Shared
{
    public class Update_6_39 : DatabaseUpdateScript
    {
        public override VersionNumber Version => new VersionNumber(6, 39);

        public override bool Update()
        {
            ConvertJobDocumentIssuedDates();
            ConvertProductUnitsOfMeasure();
            ConvertQuoteUnitsOfMeasure();

            return true;
        }

        private void ConvertJobDocumentIssuedDates()
        {
            Logger.Send(LogType.Information, "", "Converting Job Document Issued Dates");

            var docs = new List<JobDocumentSetMileStone>();

            Columns<JobDocumentSetMileStone> columns =
                Columns.None<JobDocumentSetMileStone>().
                    Add(x => x.ID).
                    Add(x => x.Submitted).
                    Add(x => x.Status);

            // "Issued" is requested by name alongside the typed columns, and it is read back by
            // name in the loop below.
            columns.Add("Issued");

            foreach (CoreRow row in DbFactory.NewProvider(Logger.Main).Query<JobDocumentSetMileStone>(null, columns).Rows)
            {
                var doc = row.ToObject<JobDocumentSetMileStone>();
                // Only Pending milestones change status; any other status is kept.
                if (doc.Status == JobDocumentSetMileStoneStatus.Pending)
                {
                    doc.Status = JobDocumentSetMileStoneStatus.Submitted;
                }

                // This runs for every row, whatever its status, so each Submitted date is replaced
                // by the Issued value.
                doc.Submitted = row.Get<DateTime>("Issued");
                docs.Add(doc);
            }

            DbFactory.NewProvider(Logger.Main).Save(docs);
        }

        private void ConvertProductUnitsOfMeasure()
        {
            Logger.Send(LogType.Information, "", "Converting Product Units of Measure");

            var units = new List<ProductDimensionUnit>();

            Columns<ProductDimensionUnit> columns =
                Columns.None<ProductDimensionUnit>().
                    Add(x => x.ID).
                    Add(x => x.Description);

            foreach (CoreRow row in DbFactory.NewProvider(Logger.Main).Query<ProductDimensionUnit>(
                         Filter<ProductDimensionUnit>.Where(x => x.Code).IsEqualTo(string.Empty), columns).Rows)
            {
                var unit = row.ToObject<ProductDimensionUnit>();
                // Description is one of the two columns queried, so it holds the stored value. A
                // unit described as "Metres" would get Code "Metres".
                unit.Code = unit.Description;
                units.Add(unit);
            }

            DbFactory.NewProvider(Logger.Main).Save(units);
        }

        private void ConvertQuoteUnitsOfMeasure()
        {
            Logger.Send(LogType.Information, "", "Converting Quote Units of Measure");

            var units = new List<QuoteTakeOffUnit>();

            Columns<QuoteTakeOffUnit> columns =
                Columns.None<QuoteTakeOffUnit>().
                    Add(x => x.ID).
                    Add(x => x.Description);

            foreach (CoreRow row in DbFactory.NewProvider(Logger.Main).Query<QuoteTakeOffUnit>(
                         Filter<QuoteTakeOffUnit>.Where(x => x.Code).IsEqualTo(string.Empty), columns).Rows)
            {
                var unit = row.ToObject<QuoteTakeOffUnit>();
                unit.Code = unit.Description;
                units.Add(unit);
            }

            DbFactory.NewProvider(Logger.Main).Save(units);
        }
    }
}
