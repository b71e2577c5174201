/*
 * Records which treatment types apply to a product, each with a numeric Parameter, and defines the
 * treatment types themselves plus a link type that copies their fields. When a ProductTreatment is
 * edited, its TreatmentType lookup uses the nested generator to hide types the same product
 * already has. A TreatmentType's Calculation is an expression edited against
 * TreatmentTypeCalculationModel, which supplies stock dimensions and a Parameter.
 */
using Selnoto.Classes;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    [EntitySecurity(typeof(CanView<Product>), typeof(CanEdit<Product>), typeof(CanEdit<Product>))]
    public class ProductTreatment : Entity, IRemotable, IPersistent, IManyToMany<Product, TreatmentType>, ILicense<ProductManagementLicense>
    {
        private ProductLink _product;
        [NullEditor]
        public ProductLink Product
        {
            get => GetValue(ref _product);
            set => SetValue(ref _product, value);
        }

        private TreatmentTypeLink _treatmentType;
        /// <summary>
        /// A treatment to be applied to a product
        /// </summary>
        [EditorSequence(1)]
        [LookupDefinition(typeof(TreatmentTypeLookup))]
        public TreatmentTypeLink TreatmentType
        {
            get => GetValue(ref _treatmentType);
            set => SetValue(ref _treatmentType, value);
        }

        private double _parameter;
        [EditorSequence(2)]
        [DoubleEditor]
        public double Parameter
        {
            get => GetValue(ref _parameter);
            set => SetValue(ref _parameter, value);
        }

        /// <summary>
        /// Builds the choices for the TreatmentType lookup and shows each type by its Description.
        /// </summary>
        private class TreatmentTypeLookup : LookupDefinitionGenerator<TreatmentType, ProductTreatment>
        {
            public override Filter<TreatmentType> DefineFilter(ProductTreatment[] items)
            {
                // The duplicate check needs a single product, so with zero or several selected
                // rows it returns Filter.None instead.
                if (items.Length != 1)
                    return Filter.None<TreatmentType>();
                var item = items[0];
                // Offers types not used by any ProductTreatment of this product, plus the row's
                // current type so it stays selectable; for example, if product P already has A and
                // B, a row holding A sees every type except B.
                return FilterBuilder.NotInQuery(Filter<TreatmentType>.Where(x => x.ID), Filter<ProductTreatment>.Where(x => x.Product.ID).IsEqualTo(item.Product.ID), x => x.TreatmentType.ID)
                    .Or(x => x.ID)
                    .IsEqualTo(item.TreatmentType.ID);
            }

            /// <summary>
            /// Names the row columns that DefineFilter reads, Product.ID and TreatmentType.ID.
            /// </summary>
            public override Columns<ProductTreatment> DefineFilterColumns()
            {
                return Columns.None<ProductTreatment>().Add(x => x.Product.ID).Add(x => x.TreatmentType.ID);
            }

            public override Columns<TreatmentType> DefineColumns()
            {
                return base.DefineColumns().Add(x => x.Description);
            }

            public override string? FormatDisplay(CoreRow row)
            {
                return row.Get<TreatmentType, string>(x => x.Description);
            }
        }
    }
    
    /// <summary>
    /// Members the Calculation expression can refer to; the expression yields a double.
    /// </summary>
    public class TreatmentTypeCalculationModel : IExpressionModel<double>
    {
        public StockDimensions Dimensions { get; set; } = new();
        public double Parameter { get; set; }
    }

    public class TreatmentType : Entity, IRemotable, IPersistent, ILicense<ProductManagementLicense>
    {
        /// <summary>
        /// New types start active with an empty description.
        /// </summary>
        public TreatmentType()
        {
            _active = true;
            _description = "";
        }
        
        private string _description;
        /// <summary>
        /// A short description of this treatment
        /// </summary>
        [EditorSequence(1)]
        [TextBoxEditor]
        public string Description
        {
            get => GetValue(ref _description);
            set => SetValue(ref _description, value);
        }

        private bool _active;
        /// <summary>
        /// Is the treatment able to be used?
        /// </summary>
        [EditorSequence(2)]
        [CheckBoxEditor]
        public bool Active
        {
            get => GetValue(ref _active);
            set => SetValue(ref _active, value);
        }

        private string _calculation;
        /// <summary>
        /// Stored as expression text; the editor offers the members of
        /// TreatmentTypeCalculationModel.
        /// </summary>
        [ExpressionEditor(typeof(TreatmentTypeCalculationModel), null)]
        public string Calculation
        {
            get => GetValue(ref _calculation);
            set => SetValue(ref _calculation, value);
        }
    }

    /// <summary>
    /// Copy of a TreatmentType's ID, Description, Active and Calculation held on referencing
    /// entities; ID is picked through a TreatmentType lookup, and Calculation has no editor.
    /// </summary>
    public class TreatmentTypeLink : EntityLink<TreatmentType>
    {
        public TreatmentTypeLink()
        {
            _description = "";
        }
        
        private Guid _id;
        private string _description;
        private bool _active;
        private string _calculation;

        [LookupEditor(typeof(TreatmentType))]
        public override Guid ID { get => GetValue(ref _id); set => SetValue(ref _id, value); }
        [TextBoxEditor]
        public string Description { get => GetValue(ref _description); set => SetValue(ref _description, value); }
        [CheckBoxEditor]
        public bool Active { get => GetValue(ref _active); set => SetValue(ref _active, value); }
        [NullEditor]
        public string Calculation { get => GetValue(ref _calculation); set => SetValue(ref _calculation, value); }
    }
}
