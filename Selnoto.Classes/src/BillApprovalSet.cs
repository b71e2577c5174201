/*
 * Defines named, coded approval sets, each with a C# update script that adjusts a bill's list of
 * approvals. It also defines a link type that other entities use to reference a set by ID, Code
 * and Description. The default script is generated from UpdateBillApprovalsMethodName, so the
 * method name in the template always matches the name the property reports. Access follows the
 * view and edit permission types of Bill.
 */
using System;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    [EntitySecurity(typeof(CanView<Bill>), typeof(CanEdit<Bill>), typeof(CanEdit<Bill>))]
    public class BillApprovalSet : Entity, IRemotable, IPersistent, ILicense<AccountsPayableLicense>, IHasDesktopScript
    {
        public BillApprovalSet()
        {
        }

        static BillApprovalSet()
        {
            DefaultColumns.Add<BillApprovalSet>(x => x.Code);
            DefaultColumns.Add<BillApprovalSet>(x => x.Description);
        }

        private string FCode;

        [EditorSequence(1)]
        [UniqueCodeEditor]
        public string Code
        {
            get { return GetValue(ref FCode); }
            set { SetValue(ref FCode, value); }
        }

        private string FDescription;

        [EditorSequence(2)]
        public string Description
        {
            get { return GetValue(ref FDescription); }
            set { SetValue(ref FDescription, value); }
        }

        /// <summary>
        /// A Selnoto script to manipulate approvals when the source document is updated.
        /// Given the list of linked approvals, you can add, remove, or update them.
        /// The changes are then sent to the source document, which is executing the script
        /// Calling the method specified in <see cref="UpdateBillApprovalsMethodName"/>
        /// </summary>
        [EditorSequence(3)]
        [ScriptEditor(SyntaxLanguage.CSharp)]
        public string ApprovalSetUpdateScript
        {
            get { return GetValue(ref FApprovalSetUpdateScript); }
            set { SetValue(ref FApprovalSetUpdateScript, value); }
        }

        private string FApprovalSetUpdateScript;
        
        /// <summary>
        /// The fixed method name that the script's Module class must declare. It is marked
        /// DoNotPersist and DoNotSerialize because it is computed rather than stored.
        /// </summary>
        [DoNotPersist]
        [DoNotSerialize]
        public static string UpdateBillApprovalsMethodName => "UpdateBillApprovals";

        public static string DefaultApprovalSetUpdateScript()
        {
            // Builds the starter script with CRLF line breaks: a Module class whose single empty
            // method, named from UpdateBillApprovalsMethodName, takes the Bill and its
            // List<BillApproval>. Changing only that property renames the generated method.
            return   "\r\nusing Selnoto.Classes;\r\n\r\npublic class Module\r\n{\r\n    public void "
                   + UpdateBillApprovalsMethodName
                   + "(Bill bill, List<BillApproval> approvals)\r\n    {\r\n        // Update the 'approvals' list whenever the 'bill' is updated.\r\n    }\r\n}";
        }

        /// <summary>
        /// Shown as read-only in the editor; code can still assign it through the setter.
        /// </summary>
        [EditableAttribute(Editable.ReadOnly)]
        public bool IsDefault
        {
            get { return GetValue(ref FIsDefault); }
            set { SetValue(ref FIsDefault, value); }
        }

        private bool FIsDefault;
    }
    
    public class BillApprovalSetLink : EntityLink<BillApprovalSet>
    {
        private Guid FID;

        /// <summary>
        /// The ID is a required column and is chosen with a BillApprovalSet lookup editor; Code and
        /// Description are carried alongside it on the link.
        /// </summary>
        [RequiredColumn]
        [LookupEditor(typeof(BillApprovalSet))]
        public override Guid ID
        {
            get { return GetValue(ref FID); }
            set { SetValue(ref FID, value); }
        }

        private string FCode;

        public string Code
        {
            get { return GetValue(ref FCode); }
            set { SetValue(ref FCode, value); }
        }

        private string FDescription;

        public string Description
        {
            get { return GetValue(ref FDescription); }
            set { SetValue(ref FDescription, value); }
        }
    }
}
