/*
 * Defines customer statuses as a persisted, importable and mergeable entity. It also defines a
 * link type that embeds a status in other records and the lookup that lists statuses.
 * CustomerStatus and CustomerStatusLink both implement ICustomerStatus, so code written against
 * that interface accepts either the full record or the link. The link copies Code, Description and
 * Active but not Default, and it marks Description and Active as Editable.Hidden. Every property
 * uses the inherited GetValue and SetValue helpers on its own backing field.
 */
using System;
using System.Linq.Expressions;

#nullable enable

using ObmeLor.Core;


namespace Selnoto.Classes
{
    [UserTracking(typeof(Customer))]
    public class CustomerStatus : Entity, IRemotable, IPersistent, ICustomerStatus, ILicense<ProjectManagementLicense>,
        IExportable, IImportable, IMergeable
    {
        private string _code;
        
        /// <summary>
        /// Code uses the unique code editor with editing enabled, whereas the link shows Code
        /// through a plain CodeEditor.
        /// </summary>
        [UniqueCodeEditor(Visible = Visible.Default, Editable = Editable.Enabled)]
        [EditorSequence(1)]
        public string Code
        {
            get => GetValue<string>(ref _code);
            set => SetValue(ref _code, value);
        }

        private string _description;
        
        [TextBoxEditor(Visible = Visible.Default)]
        [EditorSequence(2)]
        public string Description
        {
            get => GetValue<string>(ref _description);
            set => SetValue(ref _description, value);
        }

        private bool _active;
        
        [CheckBoxEditor(Visible = Visible.Optional)]
        [EditorSequence(3)]
        public bool Active
        {
            get => GetValue<bool>(ref _active);
            set => SetValue(ref _active, value);
        }

        /// <summary>
        /// Default is explicitly initialised to false. Active is left at its type default, which is
        /// also false.
        /// </summary>
        private bool _default = false;
        
        [CheckBoxEditor(Visible = Visible.Optional)]
        [EditorSequence(4)]
        public bool Default
        {
            get => GetValue<bool>(ref _default);
            set => SetValue(ref _default, value);
        }
    }
    
    public class CustomerStatusLink : EntityLink<CustomerStatus>, ICustomerStatus
    {
        private Guid _id;
        
        /// <summary>
        /// The link's ID is chosen with a lookup editor over CustomerStatus, whereas CustomerLink
        /// uses a code popup.
        /// </summary>
        [LookupEditor(typeof(CustomerStatus))]
        public override Guid ID
        {
            get => GetValue<Guid>(ref _id);
            set => SetValue(ref _id, value);
        }

        private string _code;

        [CodeEditor(Visible = Visible.Default)]
        public string Code
        {
            get => GetValue<string>(ref _code);
            set => SetValue(ref _code, value);
        }

        private string _description;

        [TextBoxEditor(Editable = Editable.Hidden, Visible = Visible.Optional)]
        public string Description
        {
            get => GetValue<string>(ref _description);
            set => SetValue(ref _description, value);
        }
        
        private bool _active;

        [CheckBoxEditor(Editable = Editable.Hidden, Visible = Visible.Optional)]
        public bool Active
        {
            get => GetValue<bool>(ref _active);
            set => SetValue(ref _active, value);
        }
    }

    public class CustomerStatusLookups : EntityLookup<CustomerStatus>
    {
        public override Columns<CustomerStatus> DefineColumns()
        {
            // Columns are chosen by flags rather than listed one by one. The bitwise OR requests
            // both the default-visible columns and the foreign-key columns.
            return new Columns<CustomerStatus>(
                ObmeLor.Core.ColumnTypeFlags.DefaultVisible
                | ObmeLor.Core.ColumnTypeFlags.IncludeForeignKeys
            );
        }

        public override Filter<CustomerStatus>? DefineFilter()
        {
            return null;
        }

        public override SortOrder<CustomerStatus> DefineSortOrder()
        {
            // Statuses are sorted by Description in ascending order, not by Code as customers are.
            return new SortOrder<CustomerStatus>(x => x.Description, SortDirection.Ascending);
        }
    }
}
