/*
 * Records one employee's approval of one bill. Each row links a Bill and an Employee and holds a
 * Status, optional Notes and a Sequence. It is viewed and edited under the same permission types
 * as Bill. New rows start as not yet approved, and the employee lookup leaves out employees that
 * the given approvals already reference.
 */
using System;
using System.Linq;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    [EntitySecurity(typeof(CanView<Bill>), typeof(CanEdit<Bill>), typeof(CanEdit<Bill>))]
    public class BillApproval: Entity, IRemotable, IPersistent, ISequenceable, ILicense<AccountsPayableLicense>
    {
        public BillApproval()
        {
            // Every newly constructed approval starts as pending, whatever status the caller
            // assigns afterwards.
            Status = BillApprovalStatus.NotYetApproved;
        }

        /// <summary>
        /// Runs once, before the type is first used, and registers the columns loaded by default:
        /// bill number, employee code and name, status and notes.
        /// </summary>
        static BillApproval()
        {
            DefaultColumns.Add<BillApproval>(x => x.Bill.Number);
            DefaultColumns.Add<BillApproval>(x => x.Employee.Code);
            DefaultColumns.Add<BillApproval>(x => x.Employee.Name);
            DefaultColumns.Add<BillApproval>(x => x.Status);
            DefaultColumns.Add<BillApproval>(x => x.Notes);
        }

        /// <summary>
        /// Builds the lookup for the Employee property from the approvals currently being edited.
        /// </summary>
        private class EmployeeLookup: LookupDefinitionGenerator<Employee, BillApproval>
        {
            public override Filter<Employee> DefineFilter(BillApproval[] items)
            {
                // Keeps only employees whose ID is not among the items' Employee.ID values. With
                // approvals for employees A and B in the array, the lookup offers every employee
                // except A and B, so one employee is not picked twice for the same set of
                // approvals.
                return FilterBuilder.NotInList(Filter<Employee>.Where(x => x.ID), items.ToArray(x => x.Employee.ID));
            }

            public override Columns<BillApproval> DefineFilterColumns()
            {
                // Adds Employee.ID to the base filter columns, because DefineFilter reads that ID
                // from each item and needs it loaded.
                return base.DefineFilterColumns()
                    .Add(x => x.Employee.ID);
            }
        }
        
        private EmployeeLink     FEmployee;
        private BillLink         FBill;
        private BillApprovalStatus FStatus;
        private string           FNotes;
        
        #region Fields ----------------------------------------------------------------------------
        
        /// <summary>
        /// The Employee the bill requires to be approved by
        /// </summary>
        [EditorSequence(1)]
        [EntityRelationship(DeleteAction.Block)]
        [LookupDefinition(typeof(EmployeeLookup))]
        public EmployeeLink Employee
        {
            get { return GetValue(ref FEmployee); }
            set { SetValue(ref FEmployee, value); }
        }

        /// <summary>
        /// The bill this entity tracks approval of
        /// </summary>
        [NullEditor]
        [EntityRelationship(DeleteAction.Block)]
        [RequiredColumn]
        public BillLink Bill
        {
            get { return GetValue(ref FBill); }
            set { SetValue(ref FBill, value); }
        }
      

        /// <summary>
        /// The status of this approval
        /// </summary>
        [EditorSequence(2)]
        public BillApprovalStatus Status
        {
            get { return GetValue(ref FStatus); }
            set { SetValue(ref FStatus, value); }
        }

        /// <summary>
        /// Any notes added by the approver
        /// </summary>
        [EditorSequence(3)]
        public string Notes
        {
            get { return GetValue(ref FNotes); }
            set { SetValue(ref FNotes, value); }
        }
        
        /// <summary>
        /// When the approval occurred
        /// </summary>
        [NullEditor]
        [Obsolete("Replaced with Status", true)]
        public DateTime Approved
        {
            // The Obsolete attribute's error flag makes any source reference to Approved fail to
            // compile, and Status holds the approval state instead.
            get { return GetValue(ref FApproved); }
            set { SetValue(ref FApproved, value); }
        }

        private DateTime FApproved;

        [NullEditor]
        public bool IsCustom
        {
            get { return GetValue(ref FIsCustom); }
            set { SetValue(ref FIsCustom, value); }
        }

        private bool FIsCustom;

        [NullEditor]
        public long Sequence
        {
            get
            {
                return GetValue(ref FSequence);
            }
            set
            {
                SetValue(ref FSequence, value);
            }
        }

        private long FSequence;
        #endregion
    }
}
