/*
 * Defines two entities that share the ICustomerActivity shape of Customer, Activity and Charge.
 * CustomerActivity links one customer to one activity, and CustomerActivitySummary names
 * CustomerActivityUnionGenerator in its AutoEntity attribute. That generator combines
 * CustomerActivity rows with Activity rows, filling the customer ID of Activity rows with
 * Guid.Empty. Every setter compares with the field, captures the old value through the getter,
 * calls SetValue, reads the new value back and then raises OnPropertyChanged.
 */
using System;
using System.Linq.Expressions;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    /// <summary>
    /// CustomerActivity uses Customer for UserTracking. Viewing is checked with
    /// CanView&lt;Customer&gt;, and both editing and deleting are checked with
    /// CanEdit&lt;Customer&gt;. The class also declares IManyToMany in both directions between
    /// Customer and Activity.
    /// </summary>
    [UserTracking(typeof(Customer))]
    [EntitySecurity(CanView = typeof(CanView<Customer>), CanEdit = typeof(CanEdit<Customer>), CanDelete = typeof(CanEdit<Customer>))]
    public class CustomerActivity : Entity, IPersistent, IRemotable, ICustomerActivity, IManyToMany<Customer, Activity>, IManyToMany<Activity, Customer>, ILicense<CoreLicense>
    {

        private CustomerLink _Customer;
        /// <summary>
        /// EntityRelationship with DeleteAction.SetNull is applied to both the Customer and the
        /// Activity link.
        /// </summary>
        [EditorSequence(1), EntityRelationship(DeleteAction.SetNull)]
        public CustomerLink Customer
        {
            get
            {
                return GetValue<CustomerLink>(typeof(CustomerLink), ref _Customer, "Customer");
            }
            set
            {
                if (Equals(_Customer, value))
                    return;

                object OldValue = Customer;
                SetValue<CustomerLink>(typeof(CustomerLink), ref _Customer, "Customer", value);
                // NewValue is read back through the getter after SetValue, so the event carries
                // what GetValue reports rather than the raw argument.
                object NewValue = Customer;

                OnPropertyChanged("Customer", OldValue, NewValue);

            }
        }


        private ActivityLink _Activity;
        [EditorSequence(2), EntityRelationship(DeleteAction.SetNull)]
        public ActivityLink Activity
        {
            get
            {
                return GetValue<ActivityLink>(typeof(ActivityLink), ref _Activity, "Activity");
            }
            set
            {
                if (Equals(_Activity, value))
                    return;

                object OldValue = Activity;
                SetValue<ActivityLink>(typeof(ActivityLink), ref _Activity, "Activity", value);
                object NewValue = Activity;

                OnPropertyChanged("Activity", OldValue, NewValue);

            }
        }

        private ActivityCharge _Charge;
        [EditorSequence(3)]
        public ActivityCharge Charge 
        {
            get
            {
                return GetValue<ActivityCharge>(typeof(ActivityCharge), ref _Charge, "Charge");
            }
            set
            {
                if (Equals(_Charge, value))
                    return;

                object OldValue = Charge;
                SetValue<ActivityCharge>(typeof(ActivityCharge), ref _Charge, "Charge", value);
                object NewValue = Charge;

                OnPropertyChanged("Charge", OldValue, NewValue);

            }
        }

    }


    public class CustomerActivityUnionGenerator : AutoEntityUnionGenerator<ICustomerActivity>
    {

        protected override void Configure()
        {
            AddTable<CustomerActivity>();
            // Activity rows have no customer. Their Customer.ID is set to the constant Guid.Empty,
            // and their Activity.ID to a column holding each Activity's own ID. An Activity with
            // ID A therefore appears as (Guid.Empty, A), while a CustomerActivity linking customer
            // C to A appears as (C, A).
            AddTable<Activity>()
                .AddConstant<Guid>(x => x.Customer.ID, Guid.Empty)
                .AddConstant<Column<Activity>>(x => x.Activity.ID, new Column<Activity>(x => x.ID));
        }

        public override bool Distinct => false;

        /// <summary>
        /// The ID columns are the pair Customer.ID and Activity.ID, so the two rows in the example
        /// above differ in their first ID column. A new array is built on each read.
        /// </summary>
        public override Column<ICustomerActivity>[] IDColumns => new Column<ICustomerActivity>[]
        {
            new Column<ICustomerActivity>(x => x.Customer.ID),
            new Column<ICustomerActivity>(x => x.Activity.ID)
        };
    }
    
    /// <summary>
    /// The AutoEntity attribute ties this entity to CustomerActivityUnionGenerator. Unlike
    /// CustomerActivity, it has no EditorSequence or EntityRelationship attributes and declares no
    /// IManyToMany interfaces.
    /// </summary>
    [AutoEntity(typeof(CustomerActivityUnionGenerator))]
    [EntitySecurity(CanView = typeof(CanView<Customer>), CanEdit = typeof(CanEdit<Customer>), CanDelete = typeof(CanEdit<Customer>))]
    public class CustomerActivitySummary : Entity, IRemotable, IPersistent, ICustomerActivity, ILicense<CoreLicense>
    {

        private CustomerLink _Customer;
        public CustomerLink Customer
        {
            get => GetValue<CustomerLink>(typeof(CustomerLink), ref _Customer, "Customer");
            set
            {
                if (Equals(_Customer, value))
                    return;

                // Here var types OldValue as CustomerLink rather than object, and it is passed to
                // OnPropertyChanged the same way.
                var OldValue = Customer;
                SetValue<CustomerLink>(typeof(CustomerLink), ref _Customer, "Customer", value);
                var NewValue = Customer;

                OnPropertyChanged("Customer", OldValue, NewValue);

            }
        }


        private ActivityLink _Activity;
        public ActivityLink Activity
        {
            get => GetValue<ActivityLink>(typeof(ActivityLink), ref _Activity, "Activity");
            set
            {
                if (Equals(_Activity, value))
                    return;

                var OldValue = Activity;
                SetValue<ActivityLink>(typeof(ActivityLink), ref _Activity, "Activity", value);
                var NewValue = Activity;

                OnPropertyChanged("Activity", OldValue, NewValue);

            }
        }

        private ActivityCharge _Charge;
        public ActivityCharge Charge 
        {
            get
            {
                return GetValue<ActivityCharge>(typeof(ActivityCharge), ref _Charge, "Charge");
            }
            set
            {
                if (Equals(_Charge, value))
                    return;

                object OldValue = Charge;
                SetValue<ActivityCharge>(typeof(ActivityCharge), ref _Charge, "Charge", value);
                object NewValue = Charge;

                OnPropertyChanged("Charge", OldValue, NewValue);

            }
        }

    }
}
