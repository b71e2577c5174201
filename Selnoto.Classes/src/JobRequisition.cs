/*
 * Defines a job requisition entity whose properties all store through GetValue and SetValue on
 * private backing fields, with attributes setting editor, visibility and order. Number is
 * auto-incremented within the requisition's own job, using the field, filter and default the
 * entity supplies. Completed is computed by a formula over the requisition's items rather than set
 * directly. A lookup generator supplies the requisition filter for selected jobs.
 */
using System;
using System.Linq.Expressions;
using ObmeLor.Core;


namespace Selnoto.Classes
{
    [UserTracking(typeof(Job))]
    public class JobRequisition : Entity, IRemotable, IPersistent, 
        IJobMaterialRequisition,
        INumericAutoIncrement<JobRequisition>,
        ILicense<ProjectManagementLicense>,
        IChildEntityLookup<Job,JobRequisition,JobRequisitionJobLookup>
    {
        
        [NullEditor]
        [EntityRelationship(DeleteAction.Delete)]
        public JobLink Job
        {
            get => GetValue(ref _Job);
            set => SetValue(ref _Job, value);
        }
        private JobLink _Job = null;

        [IntegerEditor(
            Visible = Visible.Hide,
            Editable = Editable.ReadOnly)]
        [EditorSequence(1)]
        public int Number
        {
            get => GetValue(ref _Number);
            set => SetValue(ref _Number, value);
        }
        private int _Number = 0;


        [TextBoxEditor(
            Visible = Visible.Hide)]
        [EditorSequence(2)]
        public string Description
        {
            get => GetValue(ref _Description);
            set => SetValue(ref _Description, value);
        }
        private string _Description = "";
        
        [MemoEditor(Visible = Visible.Show)]
        [EditorSequence(3)]
        public string Notes
        {
            get => GetValue(ref _Notes);
            set => SetValue(ref _Notes, value);
        }
        private string _Notes = "";

        [DateEditor(
            Visible = Visible.Hide)]
        [EditorSequence(4)]
        public DateTime DueDate
        {
            get => GetValue(ref _DueDate);
            set => SetValue(ref _DueDate, value);
        }
        private DateTime _DueDate;

        /// <summary>
        /// Marked obsolete with error set to true, so any compiled reference to Date fails;
        /// Approved holds this value instead.
        /// </summary>
        [NullEditor]
        [Obsolete("Replaced with Approved", true)]
        public DateTime Date
        {
            get => GetValue(ref _Date);
            set => SetValue(ref _Date, value);
        }
        private DateTime _Date;


        [TimestampEditor(
            Visible = Visible.Hide)]
        [EditorSequence(5)]
        [LoggableProperty]

        public DateTime Approved
        {
            get => GetValue(ref _Approved);
            set => SetValue(ref _Approved, value);
        }
        private DateTime _Approved;
        
        private class CompletedAggregate : ComplexFormulaGenerator<JobRequisition, bool>
        {

            public override IComplexFormulaNode<JobRequisition, bool> GetFormula()
            {
                // Sums, over JobRequisitionItem rows whose Requisition.ID equals this ID, 1 for
                // each item with Allocated greater than Qty and 0 otherwise; Completed is true
                // only when that sum equals 1. For three items where one has Allocated 5 and Qty
                // 4, the sum is 1 and the result is true; with two such items the sum is 2 and the
                // result is false.
                return If<int>(g => g.Aggregate<JobRequisitionItem>((AggregateCalculation.Sum),
                    g2 => g2.If<double>(g3 => g3.Property(x => x.Allocated), Condition.Greater,
                        g3 => g3.Property(x => x.Qty), null).Then(g2.Constant(1)).Else(g2.Constant(0)))
                    .WithLink(x => x.Requisition.ID,x => x.ID),Condition.Equal,g => g.Constant(1))
                    .Then(Constant(true))
                    .Else(Constant(false));
            }
        }
        [ComplexFormula(typeof(CompletedAggregate))]
        [Editable(Editable.ReadOnly)]
        public bool Completed
        {
            get => GetValue(ref _Completed);
            set => SetValue(ref _Completed, value);
        }

        private bool _Completed;
        
        public Expression<Func<JobRequisition, int>> AutoIncrementField()
        {
            return x => x.Number;
        }

        public Filter<JobRequisition> AutoIncrementFilter()
        {
            // Scopes numbering to requisitions sharing this instance's Job ID, so each job keeps
            // its own Number sequence.
            return Filter<JobRequisition>.Where(x => x.Job.ID).IsEqualTo(Job.ID);
        }

        public int AutoIncrementDefault()
        {
            return 1;
        }
    }

    internal class JobRequisitionJobLookup : LookupDefinitionGenerator<JobRequisition, Job>
    {
        public override Filter<JobRequisition> DefineFilter(Job[] items)
        {

            // Exactly one job selects its requisitions; with zero or several jobs the filter
            // instead matches only an ID equal to CoreUtils.FullGuid.
            if (items.Length == 1)
            {
                return Filter<JobRequisition>.Where(x => x.Job.ID)
                    .IsEqualTo(items[0].ID);
            }
            else
            {
                return Filter<JobRequisition>.Where(x => x.ID)
                    .IsEqualTo(CoreUtils.FullGuid);
            }
        }

        public override Columns<Job> DefineFilterColumns()
        {
            // Only the Job ID is requested, which is the sole column DefineFilter reads.
            return Columns.None<Job>().Add(x => x.ID);
        }
    }
}
