/*
 * Supplies the link that records use to refer to a supplier and the lookup that drives supplier
 * selection. The link keeps the supplier's code, name, category, currency, payment terms and
 * default stock location beside its ID, with every field reached through GetValue and SetValue.
 * The lookup limits its columns to ID, code and name, defines no filter and sorts by code.
 */
using ObmeLor.Core;
using ObmeLor.Integration;
using System;

namespace Selnoto.Classes
{
    public class SupplierLink : EntityLink<Supplier> {

        private Guid _id;
        private string _code;
        private string _name;
        private SupplierCategoryLink _category;
        private ForeignCurrencyLink _currency;
        private PaymentTermsLink _terms;
        private SupplierStockLocationLink _defaultLocation;

        /// <summary>
        /// The ID is picked through a code popup over suppliers and must be present.
        /// </summary>
        [CodePopupEditor(typeof(Supplier))]
        [RequiredColumn]
        public override Guid ID { get => GetValue(ref _id); set => SetValue(ref _id, value); }
        /// <summary>
        /// Code is hidden from view and only admins may edit it.
        /// </summary>
        [CodeEditor(Visible = Visible.Never, Editable = Editable.Admin)]
        public string Code { get => GetValue(ref _code); set => SetValue(ref _code, value); }
        [TextBoxEditor(Visible = Visible.Normal, Editable = Editable.Create )]
        public string Name { get => GetValue(ref _name); set => SetValue(ref _name, value); }
        public SupplierCategoryLink Category { get => GetValue(ref _category); set => SetValue(ref _category, value); }
        /// <summary>
        /// Currency is a required column even though, unlike Terms and DefaultLocation, it has no
        /// NullEditor.
        /// </summary>
        [RequiredColumn]
        public ForeignCurrencyLink Currency { get => GetValue(ref _currency); set => SetValue(ref _currency, value); }
        /// <summary>
        /// Terms and DefaultLocation are both required but use NullEditor.
        /// </summary>
        [NullEditor]
        [RequiredColumn]
        public PaymentTermsLink Terms { get => GetValue(ref _terms); set => SetValue(ref _terms, value); }
        [NullEditor]
        [RequiredColumn]
        public SupplierStockLocationLink DefaultLocation { get => GetValue(ref _defaultLocation); set => SetValue(ref _defaultLocation, value); }
    }

    public class SupplierLookups : EntityLookup<Supplier>
    {
        public override Columns<Supplier> DefineColumns()
        {
            // Starts from an empty column set, so only these three columns are defined for the
            // lookup.
            return Columns.None<Supplier>()
                .Add(x => x.ID, x => x.Code, x => x.Name);
        }

        public override Filter<Supplier> DefineFilter()
        {
            return null;
        }

        public override SortOrder<Supplier> DefineSortOrder()
        {
            // With codes "B01" and "A02", A02 is listed first.
            return new SortOrder<Supplier>(x => x.Code, SortDirection.Ascending);
        }
    }
}
