/*
 * Holds the charging settings for a product as an enclosed entity: whether it is chargeable, a
 * price type, a price and a markup, placed at editor positions 1 to 4. Each setter compares the
 * new value with its backing field and, only on a real change, stores the value and raises
 * OnPropertyChanged with the old and new values.
 */
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public class ProductCharge : EnclosedEntity
    {
        private bool _Chargeable;

        [CheckBoxEditor]
        [EditorSequence(1)]
        [Caption("Chargeable", IncludePath = false)]
        public bool Chargeable
        {
            get
            {
                return GetValue(ref _Chargeable);
            }
            set
            {
                if (_Chargeable != value)
                {
                    var _oldValue = Chargeable;
                    SetValue(ref _Chargeable, value);
                    OnPropertyChanged("Chargeable", _oldValue, Chargeable);
                }
            }
        }

        /// <summary>
        /// PriceType is chosen from the ProductPriceType enum through an enum lookup editor.
        /// </summary>
        private ProductPriceType _PriceType;

        [EnumLookupEditor(typeof(ProductPriceType))]
        [EditorSequence(2)]
        [Caption("PriceType", IncludePath = false)]
        public ProductPriceType PriceType
        {
            get
            {
                return GetValue(ref _PriceType);
            }
            set
            {
                if (_PriceType != value)
                {
                    var _oldValue = PriceType;
                    SetValue(ref _PriceType, value);
                    OnPropertyChanged("PriceType", _oldValue, PriceType);
                }
            }
        }

        private double _Price;

        [CurrencyEditor]
        [EditorSequence(3)]
        [Caption("Price", IncludePath = false)]
        public double Price
        {
            get
            {
                return GetValue(ref _Price);
            }
            set
            {
                // Price and Markup are doubles compared with !=, so any change in value, however
                // small, triggers SetValue and a notification. Assigning NaN when the field
                // already holds NaN also counts as a change, because NaN != NaN is true.
                if (_Price != value)
                {
                    var _oldValue = Price;
                    SetValue(ref _Price, value);
                    OnPropertyChanged("Price", _oldValue, Price);
                }
            }
        }

        private double _Markup;

        [EditorSequence(4)]
        [Caption("Markup", IncludePath = false)]
        public double Markup
        {
            get
            {
                return GetValue(ref _Markup);
            }
            set
            {
                if (_Markup != value)
                {
                    var _oldValue = Markup;
                    SetValue(ref _Markup, value);
                    OnPropertyChanged("Markup", _oldValue, Markup);
                }
            }
        }
    }
}
