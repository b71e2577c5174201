/*
 * Joins an approval set to an employee as a many-to-many row, with a Sequence to satisfy
 * ISequenceable. It is viewed and edited under BillApprovalSet's permission types. Default columns
 * show the set's code and description beside the employee's code and name.
 */
using ObmeLor.Core;

namespace Selnoto.Classes
{
    [EntitySecurity(typeof(CanView<BillApprovalSet>), typeof(CanEdit<BillApprovalSet>), typeof(CanEdit<BillApprovalSet>))]
    public class BillApprovalSetEmployee: Entity, IRemotable, IPersistent, IManyToMany<BillApprovalSet, Employee>, ISequenceable, ILicense<AccountsPayableLicense>
    {
        static BillApprovalSetEmployee()
        {
            DefaultColumns.Add<BillApprovalSetEmployee>(x => x.ApprovalSet.Code);
            DefaultColumns.Add<BillApprovalSetEmployee>(x => x.ApprovalSet.Description);
            
            DefaultColumns.Add<BillApprovalSetEmployee>(x => x.Employee.Code);
            DefaultColumns.Add<BillApprovalSetEmployee>(x => x.Employee.Name);
        }
        
        private BillApprovalSetLink FApprovalSet;
        private EmployeeLink FEmployee;
        private long FSequence;
        
        /// <summary>
        /// Both links use DeleteAction.Block, so neither a set nor an employee referenced by this
        /// row can be deleted while the row exists.
        /// </summary>
        [EntityRelationship(DeleteAction.Block)]
        public BillApprovalSetLink ApprovalSet
        {
            get { return GetValue(ref FApprovalSet); }
            set { SetValue(ref FApprovalSet, value); }
        }

        [EntityRelationship(DeleteAction.Block)]
        public EmployeeLink Employee
        {
            get { return GetValue(ref FEmployee); }
            set { SetValue(ref FEmployee, value); }
        }

        [NullEditor]
        public long Sequence
        {
            get { return GetValue(ref FSequence); }
            set { SetValue(ref FSequence, value); }
        }
    }
}
