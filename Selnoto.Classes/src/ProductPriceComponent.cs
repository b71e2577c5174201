/*
 * Models one component line of a product's price build-up: a parent Product, a component Product,
 * a quantity, and a NettCost equal to quantity times the component's nett cost. The formula class
 * declares that product for the framework as Value multiplied by the Modifiers. DoPropertyChanged
 * also recomputes NettCost directly when Quantity changes. Each setter returns early on an
 * unchanged value, stores through SetValue, then raises OnPropertyChanged with the before and
 * after values. That notification is what drives the recompute.
 */
using ObmeLor.Core;
using System;
using System.Linq;
using System.ComponentModel;
using System.Linq.Expressions;

namespace Selnoto.Classes
{
    /// <summary>
    /// Worked example: Quantity 3 and a component NettCost of 2.5 give 7.5.
    /// </summary>
    public class ProductPriceComponentNettCostFormula : IFormula<ProductPriceComponent, double>
    {
        public Expression<Func<ProductPriceComponent, double>> Value => x => x.Quantity;
        public Expression<Func<ProductPriceComponent, double>>[] Modifiers => [x => x.Component.NettCost];
        public FormulaOperator Operator => FormulaOperator.Multiply;
        public FormulaType Type => FormulaType.Create;
    }

    [UserTracking(typeof(Product))]
    [EntitySecurity(CanView = typeof(CanView<Product>),
        CanEdit = typeof(CanEdit<Product>),
        CanDelete = typeof(CanEdit<Product>))]
    public class ProductPriceComponent : Entity, IPersistent, IRemotable, ILicense<ProductManagementLicense>
    {
        [EditorSequence(1)]
        public ProductLink Product
        {
            get => GetValue<ProductLink>(ref _product);
            set
            {
                // Assigning an equal link returns before any notification, so no recompute or
                // change tracking fires.
                if (Equals(_product, value))
                    return;
                var before = Product;
                SetValue(ref _product, value);
                OnPropertyChanged(nameof(Product), before, Product);
            }
        }
        private ProductLink _product = default!;

        [EditorSequence(2)]
        public ProductLink Component
        {
            get => GetValue<ProductLink>(ref _component);
            set
            {
                if (Equals(_component, value))
                    return;
                var before = Component;
                SetValue(ref _component, value);
                OnPropertyChanged(nameof(Component), before, Component);
            }
        }
        private ProductLink _component = default!;

        [DoubleEditor(4)]
        [EditorSequence(3)]
        public double Quantity
        {
            get => GetValue<double>(ref _quantity);
            set
            {
                // Exact double equality: only a bit-identical value skips the update.
                if (_quantity == value)
                    return;
                var before = Quantity;
                SetValue(ref _quantity, value);
                OnPropertyChanged(nameof(Quantity), before, Quantity);
            }
        }
        private double _quantity = default!;

        /// <summary>
        /// Editing is disabled because the value is derived from Quantity and the component's nett
        /// cost.
        /// </summary>
        [EditorSequence(4)]
        [DoubleEditor(Editable = Editable.Disabled, Summary = Summary.Sum)]
        [Formula(typeof(ProductPriceComponentNettCostFormula))]
        public double NettCost
        {
            get => GetValue<double>(ref _nettCost);
            set
            {
                if (_nettCost == value)
                    return;
                var before = NettCost;
                SetValue(ref _nettCost, value);
                OnPropertyChanged(nameof(NettCost), before, NettCost);
            }
        }
        private double _nettCost = default!;

        protected override void DoPropertyChanged(string name, dynamic before, dynamic after)
        {
            // Setting NettCost below raises its own change, which re-enters this method under the
            // name NettCost. That name fails the Quantity check, so the calls do not loop.
            base.DoPropertyChanged(name, (object?)before, (object?)after);
            if (name.Equals(nameof(Quantity)))
            {
                // after holds the new Quantity. Only a Quantity change runs this line, not a
                // change of Component.
                NettCost = after * Component.NettCost;
            }
        }
    }
}
