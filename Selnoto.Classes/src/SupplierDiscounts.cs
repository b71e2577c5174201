/*
 * Models a supplier-owned discount group and two link types that point at a group and at a per-job
 * supplier discount. All three classes keep each value in a private field that the property reads
 * and writes through the inherited GetValue and SetValue, passing the field by reference. The
 * group's constructor sets its type to Discount before any caller touches it.
 * SupplierDiscountGroupLink copies the group's supplier, code, description and type next to its
 * ID. SupplierDiscountLink nests that group link beside a job link and a numeric value, so a
 * discount reaches its supplier through Group.Supplier.
 */
using ObmeLor.Core;
using System;

namespace Selnoto.Classes
{
    /// <summary>
    /// Supplier discounts used to track jobs eligible for Group Discounts
    /// </summary>
    [EntitySecurity(CanView = typeof(CanView<Supplier>), CanEdit = typeof(CanEdit<Supplier>), CanDelete = typeof(CanEdit<Supplier>))]
    public class SupplierDiscountGroup : Entity, IRemotable, IPersistent, ILicense<ProductManagementLicense>, IOneToMany<Supplier>, IProblems<ManagedProblem>
    {
        /// <summary>
        /// Each field backs the property of the same name below; the constructor is the only code
        /// here that writes a field without going through SetValue.
        /// </summary>
        private SupplierLink _supplier;
        private string _code;
        private string _description;
        /// <summary>
        /// Holds Discount from construction onward unless a caller assigns Type.
        /// </summary>
        private SupplierDiscountGroupType _type;
        /// <summary>
        /// Shown apart from the numbered 1 to 4 editor sequence of the other properties, as the
        /// first entry of the "Issues" group.
        /// </summary>
        private ManagedProblem _problem;

        /// <summary>
        /// Supplier this group belongs to
        /// </summary>
        [EntityRelationship(DeleteAction.SetNull)]
        [EditorSequence(1)]
        [RequiredColumn]
        public SupplierLink Supplier { get => GetValue(ref _supplier); set => SetValue(ref _supplier, value); }

        /// <summary>
        /// Supplier provided discount code
        /// </summary>
        [CodeEditor(Editable = Editable.Never)]
        [EditorSequence(2)]
        public string Code { get => GetValue(ref _code); set => SetValue(ref _code, value); }

        /// <summary>
        /// Supplier provided description
        /// </summary>
        [TextBoxEditor]
        [EditorSequence(3)]
        public string Description { get => GetValue(ref _description); set => SetValue(ref _description, value); }

        /// <summary>
        /// Marks whether this group is a group discount or a second line bump up for jobs
        /// </summary>
        [EnumLookupEditor(typeof(SupplierDiscountGroupType))]
        [EditorSequence(4)]
        [RequiredColumn]
        public SupplierDiscountGroupType Type { get => GetValue(ref _type); set => SetValue(ref _type, value); }

        /// <summary>
        /// The two-argument EditorSequence places this property in its own "Issues" section rather
        /// than after Type.
        /// </summary>
        [EditorSequence("Issues", 1)]
        public ManagedProblem Problem { get => GetValue(ref _problem); set => SetValue(ref _problem, value); }

        /// <summary>
        /// Chains to the Entity constructor first, so the type default below is applied after base
        /// setup.
        /// </summary>
        public SupplierDiscountGroup() : base()
        {
            // Assigned straight to the field instead of through Type, so the default takes effect
            // without a SetValue call.
            _type = SupplierDiscountGroupType.Discount;
        }
    }

    /// <summary>
    /// An Entity Link to a supplier discount group
    /// </summary>
    public class SupplierDiscountGroupLink : EntityLink<SupplierDiscountGroup>
    {

        /// <summary>
        /// Code is hidden and create-only, while Description and Type are visible but also
        /// create-only.
        /// </summary>
        private SupplierLink _supplier;
        /// <summary>
        /// Overrides the base ID so a lookup editor over SupplierDiscountGroup can pick the target,
        /// and marks it required.
        /// </summary>
        private Guid _id;
        private string _code;
        private string _description;
        private SupplierDiscountGroupType _type;

        /// <summary>
        /// <inheritdoc cref="SupplierDiscountGroup.Supplier"/>
        /// </summary>
        public SupplierLink Supplier { get => GetValue(ref _supplier); set => SetValue(ref _supplier, value); }

        /// <inheritdoc cref="SupplierDiscountGroup.ID"/>
        [LookupEditor(typeof(SupplierDiscountGroup))]
        [RequiredColumn]
        public override Guid ID { get => GetValue(ref _id); set => SetValue(ref _id, value); }

        /// <inheritdoc cref="SupplierDiscountGroup.Code"/>
        [CodeEditor(Visible = Visible.Never, Editable = Editable.Create)]
        public string Code { get => GetValue(ref _code); set => SetValue(ref _code, value); }

        /// <inheritdoc cref="SupplierDiscountGroup.Description"/>
        [TextBoxEditor(Visible = Visible.Normal, Editable = Editable.Create)]
        public string Description { get => GetValue(ref _description); set => SetValue(ref _description, value); }

        /// <inheritdoc cref="SupplierDiscountGroup.Type"/>
        [EnumLookupEditor(typeof(SupplierDiscountGroupType), Visible = Visible.Normal, Editable = Editable.Create)]
        [RequiredColumn]
        public SupplierDiscountGroupType Type { get => GetValue(ref _type); set => SetValue(ref _type, value); }
    }

    /// <summary>
    /// An entity link to a Supplier Discount
    /// </summary>
    public class SupplierDiscountLink : EntityLink<SupplierDiscount>
    {

        /// <summary>
        /// Each discount link carries its own ID plus a group, a job and a value; the group, job
        /// and value are all required columns.
        /// </summary>
        private Guid _id;
        /// <summary>
        /// Nested link, so the discount's supplier is reached as Group.Supplier rather than through
        /// a field of its own.
        /// </summary>
        private SupplierDiscountGroupLink _group;
        private JobLink _job;
        /// <summary>
        /// Stored as a plain double with no range or sign check in this class.
        /// </summary>
        private double _value;

        /// <inheritdoc cref="SupplierDiscount.ID"/>
        [LookupEditor(typeof(SupplierDiscount))]
        public override Guid ID { get => GetValue(ref _id); set => SetValue(ref _id, value); }

        /// <inheritdoc cref="SupplierDiscount.Group"/>
        [RequiredColumn]
        [NullEditor]
        public SupplierDiscountGroupLink Group { get => GetValue(ref _group); set => SetValue(ref _group, value); }

        /// <inheritdoc cref="SupplierDiscount.Job"/>
        [Editable(Editable.Create)]
        [RequiredColumn]
        public JobLink Job { get => GetValue(ref _job); set => SetValue(ref _job, value); }

        /// <inheritdoc cref="SupplierDiscount.Value"/>
        [DoubleEditor(Visible = Visible.Normal, Editable = Editable.Create)]
        [RequiredColumn]
        public double Value { get => GetValue(ref _value); set => SetValue(ref _value, value); }

    }
}
