/*
 * Stores one actual charge: a chargeable flag, a quantity and a charge, with a flag to override
 * the quantity and another to override the charge. Each setter returns early on an equal field and
 * captures the old value through the getter. It then calls SetValue and raises OnPropertyChanged
 * when SetValue reports a change. CopyFrom moves all five values from another instance and, by
 * default, switches observing off for the copy.
 */
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public class ActualCharge : EnclosedEntity
    {

        private bool _chargeable;
        [EditorSequence(1)]
        [CheckBoxEditor]
        public bool Chargeable
        {
            get => GetValue(nameof(Chargeable), ref _chargeable);
            set
            {
                if (_chargeable == value)
                    return;
                var before = Chargeable;
                if (SetValue(nameof(Chargeable), ref _chargeable, value))
                {
                    OnPropertyChanged("Chargeable", before, Chargeable);
                }
            }
        }

        private bool _overrideQuantity;
        [EditorSequence(2)]
        [CheckBoxEditor]
        public bool OverrideQuantity
        {
            get => GetValue(nameof(OverrideQuantity), ref _overrideQuantity);
            set
            {
                if (_overrideQuantity == value)
                    return;
                var before = OverrideQuantity;
                if (SetValue(nameof(OverrideQuantity), ref _overrideQuantity, value))
                {
                    OnPropertyChanged("OverrideQuantity", before, OverrideQuantity);
                }
            }
        }

        private double _quantity;
        [EditorSequence(3)]
        [DoubleEditor]
        public double Quantity
        {
            get => GetValue(nameof(Quantity), ref _quantity);
            set
            {
                // Quantity is a double, so a value such as 0.1 + 0.2 differs from 0.3 here and
                // counts as a change.
                if (_quantity == value)
                    return;
                var before = Quantity;
                if (SetValue(nameof(Quantity), ref _quantity, value))
                {
                    OnPropertyChanged("Quantity", before, Quantity);
                }
            }
        }

        private bool _overrideCharge;
        [EditorSequence(4)]
        [CheckBoxEditor]
        public bool OverrideCharge
        {
            get => GetValue(nameof(OverrideCharge), ref _overrideCharge);
            set
            {
                if (_overrideCharge == value)
                    return;
                var before = OverrideCharge;
                if (SetValue(nameof(OverrideCharge), ref _overrideCharge, value))
                {
                    OnPropertyChanged("OverrideCharge", before, OverrideCharge);
                }
            }
        }

        private double _charge;
        [EditorSequence(4)]
        [DoubleEditor]
        public double Charge
        {
            get => GetValue(nameof(Charge), ref _charge);
            set
            {
                if (_charge == value)
                    return;
                var before = Charge;
                if (SetValue(nameof(Charge), ref _charge, value))
                {
                    OnPropertyChanged("Charge", before, Charge);
                }
            }
        }

        /// <summary>
        /// Copies the values in declaration order, writing each override flag before the value it
        /// covers; source must not be null. When observing is left false, the five assignments are
        /// bracketed by SetObserving(false) and SetObserving(true). Passing true skips both calls,
        /// so observing stays as the caller set it.
        /// </summary>
        public void CopyFrom(ActualCharge source, bool observing = false)
        {
            if (!observing)
                SetObserving(false);

            // Each assignment goes through the property setter, so a value equal to the current
            // field is skipped by that setter's early return and raises no notification.
            Chargeable = source.Chargeable;
            OverrideQuantity = source.OverrideQuantity;
            Quantity = source.Quantity;
            OverrideCharge = source.OverrideCharge;
            Charge = source.Charge;

            if (!observing)
                SetObserving(true);
        }

    }

}
