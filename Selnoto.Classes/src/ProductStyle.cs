/*
 * Represents a product style: code, description, image, treatment type, group, a managed problem
 * record, and separate treatment products for manufacturing and stock. Every property follows one
 * pattern: return on an unchanged value, store via SetValue, then raise OnPropertyChanged with old
 * and new values. Two nested lookup generators narrow editor choices. Treatment types are limited
 * to active ones. The treatment product pickers are limited to products whose treatment type
 * matches the style's own.
 */
using System;
using System.ComponentModel;
using System.Linq;
using ObmeLor.Core;


namespace Selnoto.Classes
{
    [UserTracking(typeof(Product))]
    public class ProductStyle : Entity, IRemotable, IPersistent, IProductStyle, ILicense<ProductManagementLicense>, IMergeable, IIssues, IProblems<ManagedProblem>
    {

        /// <summary>
        /// Hidden in the editor yet still editable, and kept unique among styles.
        /// </summary>
        [EditorSequence(1)]
        [UniqueCodeEditor(Visible = Visible.Hidden, Editable = Editable.Enabled)]
        public string Code
        {
            get => GetValue<string>(ref this._code);
            set
            {
                // Ordinal comparison: a change of letter case alone counts as a new value and
                // raises a notification.
                if (string.Equals(this._code, value, StringComparison.Ordinal))
                    return;
                dynamic before = Code;
                SetValue(ref this._code, value);
                dynamic after = Code;
                OnPropertyChanged(nameof(Code), before, after);
            }
        }
        private string _code = "";

        [EditorSequence(2)]
        [TextBoxEditor]
        public string Description
        {
            get => GetValue<string>(ref this._description);
            set
            {
                if (string.Equals(this._description, value, StringComparison.Ordinal))
                    return;
                dynamic before = Description;
                SetValue(ref this._description, value);
                dynamic after = Description;
                OnPropertyChanged(nameof(Description), before, after);
            }
        }
        private string _description = "";

        [EditorSequence(3)]
        [DataModelTableName("Image")]
        public ImageDocumentLink Image
        {
            get => GetValue<ImageDocumentLink>(ref _image);
            set
            {
                if (Equals(_image, value))
                    return;
                var before = Image;
                SetValue(ref _image, value);
                OnPropertyChanged(nameof(Image), before, Image);
            }
        }
        private ImageDocumentLink _image = default!;
        [EditorSequence(4)]
        [LookupDefinition(typeof(TreatmentTypeLookup))]
        public TreatmentTypeLink TreatmentType
        {
            get => GetValue<TreatmentTypeLink>(ref this._treatmentType);
            set
            {
                if (Equals(this._treatmentType, value))
                    return;
                var before = TreatmentType;
                SetValue(ref this._treatmentType, value);
                OnPropertyChanged(nameof(TreatmentType), before, TreatmentType);
            }
        }
        private TreatmentTypeLink _treatmentType = default!;

        [EditorSequence(5)]
        public ProductStyleGroupLink Group
        {
            get => GetValue<ProductStyleGroupLink>(ref _group);
            set
            {
                if (Equals(_group, value))
                    return;
                var before = Group;
                SetValue(ref _group, value);
                OnPropertyChanged(nameof(Group), before, Group);
            }
        }
        private ProductStyleGroupLink _group = default!;

        /// <summary>
        /// Hidden by NullEditor. The Obsolete attribute with error set makes any code reference
        /// fail to compile, and Problem takes over this role.
        /// </summary>
        [NullEditor]
        [Obsolete("Replaced with Problem", true)]
        public string Issues
        {
            get => GetValue<string>(ref this._issues);
            set
            {
                if (string.Equals(this._issues, value, StringComparison.Ordinal))
                    return;
                dynamic before = Issues;
                SetValue(ref this._issues, value);
                dynamic after = Issues;
                OnPropertyChanged(nameof(Issues), before, after);
            }
        }
        private string _issues;

        /// <summary>
        /// Listed first under the Issues grouping of the editor rather than in the main sequence.
        /// </summary>
        [EditorSequence("Issues", 1)]
        public ManagedProblem Problem
        {
            get => GetValue<ManagedProblem>(ref this._problem);
            set
            {
                if (Equals(this._problem, value))
                    return;
                dynamic before = Problem;
                SetValue(ref this._problem, value);
                dynamic after = Problem;
                OnPropertyChanged(nameof(Problem), before, after);
            }
        }
        private ManagedProblem _problem;

        /// <summary>
        /// TreatmentProductLookup narrows the choices, using the treatment type already set on the
        /// style.
        /// </summary>
        [LookupDefinition(typeof(TreatmentProductLookup))]
        public ProductLink ManufacturingTreatmentProduct
        {
            get => GetValue(ref _manufacturingTreatmentProduct);
            set
            {
                if (Equals(_manufacturingTreatmentProduct, value))
                    return;
                var before = ManufacturingTreatmentProduct;
                SetValue(ref _manufacturingTreatmentProduct, value);
                OnPropertyChanged(nameof(ManufacturingTreatmentProduct), before, ManufacturingTreatmentProduct);
            }
        }
        private ProductLink _manufacturingTreatmentProduct = default!;

        /// <summary>
        /// Filtered the same way as ManufacturingTreatmentProduct, so both pickers offer the same
        /// candidate products.
        /// </summary>
        [LookupDefinition(typeof(TreatmentProductLookup))]
        public ProductLink StockTreatmentProduct
        {
            get => GetValue(ref _stockTreatmentProduct);
            set
            {
                if (Equals(_stockTreatmentProduct, value))
                    return;
                var before = StockTreatmentProduct;
                SetValue(ref _stockTreatmentProduct, value);
                OnPropertyChanged(nameof(StockTreatmentProduct), before, StockTreatmentProduct);
            }
        }
        private ProductLink _stockTreatmentProduct = default!;

        /// <summary>
        /// For example, code A1 with description Plain gives "A1: Plain".
        /// </summary>
        public override string ToString()
        {
            return Code + ": " + Description;
        }

        /// <summary>
        /// The items argument is never read, so the filter is the same for every edit: only
        /// treatment types with Active true.
        /// </summary>
        private class TreatmentTypeLookup : LookupDefinitionGenerator<TreatmentType, Product>
        {
            public override Filter<TreatmentType>? DefineFilter(Product[] items)
            {
                return FilterBuilder.IsEqualTo(Filter<TreatmentType>.Where(x => x.Active), true);
            }
        }

        private class TreatmentProductLookup : LookupDefinitionGenerator<Product, ProductStyle>
        {
            public override Filter<Product>? DefineFilter(ProductStyle[] items)
            {
                // SingleOrDefault yields the treatment type ID when exactly one style is passed
                // and the default Guid when none is. It throws if more than one style is passed,
                // even if they share a treatment type.
                var treatment = items.Select(x => x.TreatmentType.ID).SingleOrDefault();
                // A default Guid means no treatment type is set, so Filter.None is returned
                // instead of the ID comparison.
                if (treatment == default)
                    return Filter.None<Product>();
                return FilterBuilder.IsEqualTo(Filter<Product>.Where(x => x.TreatmentType.ID), treatment);
            }

            /// <summary>
            /// Asks for TreatmentType.ID to be loaded on the styles, so DefineFilter can read it
            /// from items.
            /// </summary>
            public override Columns<ProductStyle>? DefineFilterColumns()
            {
                return Columns.None<ProductStyle>().Add(x => x.TreatmentType.ID);
            }
        }
    }
}
