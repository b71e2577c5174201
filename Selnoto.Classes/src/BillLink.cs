/*
 * Defines a link to a Bill that carries the bill's ID, number, supplier and balance, and the
 * lookup used to list bills. Each property setter returns early when the value is unchanged,
 * stores the new one through SetValue, then raises a change event with the values before and
 * after.
 */
using System;
using System.Linq.Expressions;
using Selnoto.Classes;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    /// <summary>
    /// Each backing field is only reached through GetValue and SetValue, which take the type, the
    /// field by reference and the property name.
    /// </summary>
    public class BillLink : EntityLink<Bill> {         
        private Guid _ID;
        [CodePopupEditor(typeof(Bill))]
        [RequiredColumn]
        public override Guid ID
        {
            get => GetValue(typeof(Guid), ref _ID, nameof(ID));
            set
            {
                if (_ID == value)
                    return;
                // The old value is read through the getter, not the field, so the change event
                // reports what callers saw before the set.
                var before = ID;
                SetValue(typeof(Guid), ref _ID, nameof(ID), value);
                OnPropertyChanged(nameof(ID), before, ID);
            }
        }
        private string _Number;
        [CodeEditor(Visible = Visible.Default, Editable = Editable.Hidden)]
        [RequiredColumn]
        public string Number
        {
            get => GetValue(typeof(string), ref _Number, nameof(Number));
            set
            {
                // Ordinal comparison means a change in case alone, such as "b-1" to "B-1", counts
                // as a change and is stored.
                if (string.Equals(_Number, value, StringComparison.Ordinal))
                    return;
                var before = Number;
                SetValue(typeof(string), ref _Number, nameof(Number), value);
                OnPropertyChanged(nameof(Number), before, Number);
            }
        }
        private SupplierLink _Supplier;
        [NullEditor]
        [RequiredColumn]
        public SupplierLink Supplier
        {
            get => GetValue(typeof(SupplierLink), ref _Supplier, nameof(Supplier));
            set
            {
                if (Equals(_Supplier, value))
                    return;
                var before = Supplier;
                var beforeLink = SupplierLink;
                SetValue(typeof(SupplierLink), ref _Supplier, nameof(Supplier), value);
                // SupplierLink reads through to Supplier, so its change event is raised too, ahead
                // of the Supplier one, letting anything bound to the older name see the new
                // supplier.
                OnPropertyChanged(nameof(SupplierLink), beforeLink, SupplierLink);
                OnPropertyChanged(nameof(Supplier), before, Supplier);
            }
        }
        [Obsolete("Replaced with Supplier")]
        [ObsoleteProperty(nameof(Supplier))]
        [NullEditor()]
        public SupplierLink SupplierLink
        {
            get => Supplier;
            set
            {
                if (Equals(SupplierLink, value))
                    return;
                OnPropertyChanged(nameof(SupplierLink), SupplierLink, SupplierLink);
            }
        }
        private double _Balance;
        [CurrencyEditor(Editable = Editable.Hidden)]
        public double Balance
        {
            get => GetValue(typeof(double), ref _Balance, nameof(Balance));
            set
            {
                if (_Balance == value)
                    return;
                var before = Balance;
                SetValue(typeof(double), ref _Balance, nameof(Balance), value);
                OnPropertyChanged(nameof(Balance), before, Balance);
            }
        }
    }

    public class BillLookups : EntityLookup<Bill>
    {

        /// <summary>
        /// Lookup rows show the bill ID, its number, the supplier's name reached through the
        /// Supplier link, and the balance.
        /// </summary>
        public override Columns<Bill> DefineColumns() => Columns.None<Bill>()
            .Add(
                x => x.ID,
                x => x.Number,
                x => x.Supplier.Name,
                x => x.Balance);

        public override Filter<Bill> DefineFilter() => null;

        /// <summary>
        /// Rows come back ordered by the bill number.
        /// </summary>
        public override SortOrder<Bill> DefineSortOrder() => new SortOrder<Bill>(x => x.Number);

    }
}
