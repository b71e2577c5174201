/*
 * Links a record to a job stage. The link carries the stage's job plus read-only copies of its
 * name, start and end dates, and tradesperson and apprentice counts. The lookup class defines what
 * a job stage picker filters on, loads and sorts by.
 */
using System;
using System.Linq;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public class JobStageLink : EntityLink<JobStage>
    {
        /// <summary>
        /// The picker lists JobStage records using the filter, columns and sort order from
        /// JobStageLookups.
        /// </summary>
        [LookupEditor(typeof(JobStage))]
        public override Guid ID
        {
            get => GetValue<Guid>("ID");
            set => SetValue("ID", value);
        }

        [TextBoxEditor(Editable = Editable.ReadOnly)]
        public string Name { get => GetValue<string>(nameof(Name)); set => SetValue(nameof(Name), value); }

        public JobLink Job
        {
            get => GetValue(() => Job);
            set => SetValue(() => Job, value);
        }

        [DateEditor(Editable = Editable.ReadOnly)]
        public DateTime StartDate { get => GetValue<DateTime>(nameof(StartDate)); set => SetValue(nameof(StartDate), value); }

        [DateEditor(Editable = Editable.ReadOnly)]
        public DateTime EndDate { get => GetValue<DateTime>(nameof(EndDate)); set => SetValue(nameof(EndDate), value); }

        [DoubleEditor(Editable = Editable.ReadOnly)]
        public double Tradespersons { get => GetValue<double>(nameof(Tradespersons)); set => SetValue(nameof(Tradespersons), value); }

        [DoubleEditor(Editable = Editable.ReadOnly)]
        public double Apprentices { get => GetValue<double>(nameof(Apprentices)); set => SetValue(nameof(Apprentices), value); }
    }

    public class JobStageLookups : EntityLookup<JobStage>
    {
        public override Filter<JobStage> DefineFilter()
        {
            // Only stages whose ID equals Guid.Empty pass this filter.
            return Filter<JobStage>.Where(x => x.ID).IsEqualTo(Guid.Empty);
        }

        public override Columns<JobStage> DefineColumns()
        {
            // Only ID and Name are loaded, which is enough for a picker to show and select a
            // stage.
            return Columns.None<JobStage>()
                  .Add(x => x.ID, x => x.Name);
        }

        public override SortOrder<JobStage> DefineSortOrder()
        {
            // Stages are listed by Sequence, lowest first.
            return new SortOrder<JobStage>(x => x.Sequence, SortDirection.Ascending);
        }
    }
}
