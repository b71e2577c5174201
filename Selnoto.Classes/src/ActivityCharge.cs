/*
 * Holds six editable charge settings for an activity: a chargeable flag, a fixed charge, a charge
 * rate, a charge period, a minimum charge and a tax code link. Each property reads through the
 * base GetValue and writes through SetValue. It raises OnPropertyChanged with the before and after
 * values only when SetValue reports a change. EditorSequence numbers 1 to 6 set the editor order,
 * and each Caption sets the label with IncludePath off.
 */
using ObmeLor.Core;
using System;

namespace Selnoto.Classes
{

    public class ActivityCharge : EnclosedEntity
    {

        private bool _chargeable;
        [EditorSequence(1)]
        [Caption("Chargeable", IncludePath = false)]
        public bool Chargeable
        {
            get => GetValue(nameof(Chargeable), ref _chargeable);
            set
            {
                // The check compares against the raw backing field, not the getter, so an
                // unchanged value returns before SetValue or any notification runs.
                if (_chargeable == value)
                    return;
                // The old value is read through the getter before SetValue overwrites the field,
                // so the notification can carry both values.
                var before = Chargeable;
                if (SetValue(nameof(Chargeable), ref _chargeable, value))
                {
                    OnPropertyChanged("Chargeable", before, Chargeable);
                }
            }
        }

        private double _fixedCharge;
        [EditorSequence(2)]
        [CurrencyEditor]
        [Caption("FixedCharge", IncludePath = false)]
        public double FixedCharge
        {
            get => GetValue(nameof(FixedCharge), ref _fixedCharge);
            set
            {
                // This is double equality, so writing NaN never matches, even over NaN, and always
                // passes on to SetValue.
                if (_fixedCharge == value)
                    return;
                var before = FixedCharge;
                if (SetValue(nameof(FixedCharge), ref _fixedCharge, value))
                {
                    OnPropertyChanged("FixedCharge", before, FixedCharge);
                }
            }
        }

        private double _chargeRate;
        [EditorSequence(3)]
        [CurrencyEditor]
        [Caption("ChargeRate", IncludePath = false)]
        public double ChargeRate
        {
            get => GetValue(nameof(ChargeRate), ref _chargeRate);
            set
            {
                if (_chargeRate == value)
                    return;
                var before = ChargeRate;
                if (SetValue(nameof(ChargeRate), ref _chargeRate, value))
                {
                    OnPropertyChanged("ChargeRate", before, ChargeRate);
                }
            }
        }

        private TimeSpan _chargePeriod;
        [EditorSequence(4)]
        [DurationEditor]
        [Caption("ChargePeriod", IncludePath = false)]
        public TimeSpan ChargePeriod
        {
            get => GetValue(nameof(ChargePeriod), ref _chargePeriod);
            set
            {
                // TimeSpan compares by ticks, so 01:00 written over 60 minutes counts as equal and
                // returns early.
                if (_chargePeriod == value)
                    return;
                var before = ChargePeriod;
                if (SetValue(nameof(ChargePeriod), ref _chargePeriod, value))
                {
                    OnPropertyChanged("ChargePeriod", before, ChargePeriod);
                }
            }
        }

        private double _minimumCharge;
        [EditorSequence(5)]
        [CurrencyEditor]
        [Caption("MinimumCharge", IncludePath = false)]
        public double MinimumCharge
        {
            get => GetValue(nameof(MinimumCharge), ref _minimumCharge);
            set
            {
                if (_minimumCharge == value)
                    return;
                var before = MinimumCharge;
                if (SetValue(nameof(MinimumCharge), ref _minimumCharge, value))
                {
                    OnPropertyChanged("MinimumCharge", before, MinimumCharge);
                }
            }
        }

        private TaxCodeLink _taxcode;
        [EditorSequence(6)]
        [Caption("TaxCode", IncludePath = false)]
        public TaxCodeLink TaxCode
        {
            get => GetValue<TaxCodeLink>(nameof(TaxCode), ref _taxcode);
            set
            {
                // Equality here is whatever == means for TaxCodeLink; an equal link, or null over
                // null, returns early.
                if (_taxcode == value)
                    return;
                var before = TaxCode;
                if (SetValue(nameof(TaxCode), ref _taxcode, value))
                {
                    OnPropertyChanged("TaxCode", before, TaxCode);
                }
            }
        }

        public ActivityCharge() : base()
        {

        }
    }

}
