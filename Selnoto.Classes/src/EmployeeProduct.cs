/*
 * Records a product issued to an employee as a persisted entity, with each field stored in the
 * base class's named value store through GetValue and SetValue. Every setter follows one pattern:
 * it returns early when the new value equals the current one, and otherwise stores the value and
 * raises OnPropertyChanged with the old and new values. Issued, Returned and Disposed timestamps
 * track the item over time, and links to the issuing and returning stock movements sit beside
 * them. The Product picker is narrowed by a private lookup generator.
 */
using System;


using ObmeLor.Core;
using System.Linq.Expressions;

namespace Selnoto.Classes
{
    [Caption("Issued Products")]
    [EntitySecurity(typeof(CanView<Employee>), typeof(CanEdit<Employee>), typeof(CanEdit<Employee>))]
    public class EmployeeProduct : Entity, IRemotable, IPersistent, IOneToMany<Employee>, ILicense<ProductManagementLicense>
    {


        [NullEditor]
        public EmployeeLink Employee
        {
            get { return GetValue<EmployeeLink>("Employee"); }
            set {
                // The static object.Equals treats two nulls as equal and a single null as
                // different, so clearing an already empty link raises nothing.
                if (object.Equals(Employee, value))
                {
                    return;
                }
                // The old value is captured before SetValue, because afterwards the getter already
                // returns the new one.
                var before = Employee;
                SetValue<EmployeeLink>("Employee", value);
                // The after argument reads the property back, so listeners get the value as stored
                // rather than the raw assignment.
                OnPropertyChanged("Employee", before, Employee);
            }
        }

        [LookupDefinition(typeof(ProductLookupGenerator))]
        public ProductLink Product
        {
            get { return GetValue<ProductLink>("Product"); }
            set
            {
                if (object.Equals(Product, value))
                {
                    return;
                }
                var before = Product;
                SetValue<ProductLink>("Product", value);
                OnPropertyChanged("Product", before, Product);
            }
        }

        [DoubleEditor, EditorSequence(2)]
        public Double Quantity
        {
            get { return GetValue<double>("Quantity"); }
            set
            {
                // This is an exact double comparison, so 1 and 1.0000001 count as different and
                // raise a change.
                if (Quantity == value)
                {
                    return;
                }
                var before = Quantity;
                SetValue("Quantity", value);
                OnPropertyChanged("Quantity", before, Quantity);
            }
        }

        [TimestampEditor(Visible = Visible.Hide), EditorSequence(3)]
        public DateTime Issued
        {
            get { return GetValue<DateTime>("Issued"); }
            set
            {
                // DateTime.Equals compares ticks only, so a value that differs only in its
                // DateTimeKind counts as unchanged and is not stored.
                if (DateTime.Equals(Issued, value))
                {
                    return;
                }       
                var before = Issued;
                SetValue("Issued", value);
                OnPropertyChanged("Issued", before, Issued);
            }
        }

        /// <summary>
        /// Deleting the issuing movement only clears this link, so the issue record survives.
        /// </summary>
        [NullEditor]
        [EntityRelationship(DeleteAction.SetNull)]
        public StockMovementLink IssuedMovement
        {
            get { return GetValue<StockMovementLink>("IssuedMovement"); }
            set
            {
                if (object.Equals(IssuedMovement, value))
                {
                    return;
                }
                var before = IssuedMovement;
                SetValue<StockMovementLink>("IssuedMovement", value);
                OnPropertyChanged("IssuedMovement", before, IssuedMovement);
            }
        }

        /// <summary>
        /// Hidden timestamp; the default DateTime value stands for "not returned".
        /// </summary>
        [TimestampEditor(Visible = Visible.Hide), EditorSequence(4)]
        public DateTime Returned
        {
            get { return GetValue<DateTime>("Returned"); }
            set
            {
                if (DateTime.Equals(Returned, value))
                {
                    return;
                }
                var before = Returned;
                SetValue<DateTime>("Returned", value);
                OnPropertyChanged("Returned", before, Returned);
            }
        }

        /// <summary>
        /// Deleting the return movement only clears this link, as with IssuedMovement, so the
        /// issue record survives.
        /// </summary>
        [NullEditor]
        [EntityRelationship(DeleteAction.SetNull)]
        public StockMovementLink ReturnedMovement
        {
            get { return GetValue<StockMovementLink>("ReturnedMovement"); }
            set
            {
                if (object.Equals(ReturnedMovement, value))
                {
                    return;
                }
                var before = ReturnedMovement;
                SetValue<StockMovementLink>("ReturnedMovement", value);
                OnPropertyChanged("ReturnedMovement", before, ReturnedMovement);
            }
        }

        /// <summary>
        /// Disposed follows the same hidden-timestamp pattern as Issued and Returned, and its value
        /// is not interpreted anywhere here.
        /// </summary>
        [TimestampEditor(Visible = Visible.Hide), EditorSequence(5)]
        public DateTime Disposed
        {
            get { return GetValue<DateTime>("Disposed"); }
            set
            {
                if (DateTime.Equals(Disposed, value))
                {
                    return;
                }
                var before = Disposed;
                SetValue("Disposed", value);
                OnPropertyChanged("Disposed", before, Disposed);
            }
        }

        public EmployeeProduct()
            : base()
        {
            // A new issue defaults to a single unit.
            Quantity = 1;
        }

        /// <summary>
        /// Because this class is private, the typeof reference in Product's LookupDefinition
        /// attribute is the only way it is reached.
        /// </summary>
        [EditorSequence(1)]
        private class ProductLookupGenerator : LookupDefinitionGenerator<Product, EmployeeProduct>
        {
            /// <summary>
            /// The items being edited are never read, so every record, and every batch of records,
            /// is offered the same product list.
            /// </summary>
            public override Filter<Product> DefineFilter(EmployeeProduct[] items)
            {
                // Starts from the standard Product lookup filter, then adds NonStock == false and
                // a linked DefaultLocation.
                return FilterBuilder.IsEqualTo<Product,bool>(LookupFactory.DefineFilter<Product>().And(x=>x.NonStock),false).And(x => x.DefaultLocation).LinkValid<Product,StockLocationLink>();
            }

        }
    }

}
