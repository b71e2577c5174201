/*
 * Holds a job's retention settings as an enclosed entity: a type link, three doubles (rate,
 * maximum, completion), an integer release and a variations flag. All of them read and write
 * through the base GetValue and SetValue helpers. A static constructor registers each of the five
 * value properties with LinkedProperties against the Type link, pairing it with the property of
 * the same name on JobRetentionTypeLink. Every setter follows one pattern: return if unchanged,
 * capture the old value through the getter, store, then raise OnPropertyChanged with the old and
 * new values.
 */
using System;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    /// <summary>
    /// Deleting is gated by the same CanEdit&lt;Job&gt; check as editing, so delete rights follow
    /// edit rights on Job.
    /// </summary>
    [EntitySecurity(CanEdit = typeof(CanEdit<Job>), CanView = typeof(CanView<Job>), CanDelete = typeof(CanEdit<Job>))]
    public class JobRetention : EnclosedEntity
    {        
#pragma warning disable 1591

        private JobRetentionTypeLink _retentionTypeLink;
        private Double _rate;
        private Double _maximum;
        private Double _completion;
        private Int32 _release;
        private Boolean _includeVariations;

        static JobRetention()
        {

            // Runs once before the type is first used. Each call names Type as the link and the
            // same property on both the link and this entity. The generic argument must match that
            // property's type, such as Int32 for Release and Boolean for IncludeVariations.
            LinkedProperties.Register<JobRetention, JobRetentionTypeLink, Double>(x => x.Type, x => x.Rate, x => x.Rate);
            LinkedProperties.Register<JobRetention, JobRetentionTypeLink, Double>(x => x.Type, x => x.Maximum, x => x.Maximum);
            LinkedProperties.Register<JobRetention, JobRetentionTypeLink, Double>(x => x.Type, x => x.Completion, x => x.Completion);
            LinkedProperties.Register<JobRetention, JobRetentionTypeLink, Int32>(x => x.Type, x => x.Release, x => x.Release);
            LinkedProperties.Register<JobRetention, JobRetentionTypeLink, Boolean>(x => x.Type, x => x.IncludeVariations, x => x.IncludeVariations);
        }

        /// <summary>
        /// EditorSequence values 1 to 6 order these six properties, with Type first.
        /// </summary>
        [EditorSequence(1)]
        public JobRetentionTypeLink Type
        {
            get { return GetValue(typeof(JobRetentionTypeLink), ref _retentionTypeLink, nameof(Type)); }
            set
            {
                // Static Equals treats two nulls as equal and otherwise defers to the link's own
                // Equals, so assigning an equal link raises no change notification.
                if (Equals(_retentionTypeLink, value))
                    return;
                // The old value is read through the getter rather than the field, so
                // OnPropertyChanged receives what GetValue reports; the new value is likewise read
                // back after SetValue.
                object before = Type;
                SetValue(typeof(JobRetentionTypeLink), ref _retentionTypeLink, nameof(Type), value);
                OnPropertyChanged(nameof(Type), before, Type);
            }
        }

        [DoubleEditor]
        [EditorSequence(2)]
        public Double Rate
        {
            get { return GetValue(typeof(Double), ref _rate, nameof(Rate)); }
            set
            {
                // This is an exact double comparison: setting 0.1 over 0.1 returns early, but NaN
                // never equals itself, so assigning NaN again still stores and notifies.
                if (_rate == value)
                    return;
                object before = Rate;
                SetValue(typeof(Double), ref _rate, nameof(Rate), value);
                OnPropertyChanged(nameof(Rate), before, Rate);
            }
        }

        [DoubleEditor]
        [EditorSequence(3)]
        public Double Maximum
        {
            get { return GetValue(typeof(Double), ref _maximum, nameof(Maximum)); }
            set
            {
                if (_maximum == value)
                    return;
                object before = Maximum;
                SetValue(typeof(Double), ref _maximum, nameof(Maximum), value);
                OnPropertyChanged(nameof(Maximum), before, Maximum);
            }
        }

        [DoubleEditor]
        [EditorSequence(4)]
        public Double Completion
        {
            get { return GetValue(typeof(Double), ref _completion, nameof(Completion)); }
            set
            {
                if (_completion == value)
                    return;
                object before = Completion;
                SetValue(typeof(Double), ref _completion, nameof(Completion), value);
                OnPropertyChanged(nameof(Completion), before, Completion);
            }
        }

        [IntegerEditor]
        [EditorSequence(5)]
        public Int32 Release
        {
            get { return GetValue(typeof(Int32), ref _release, nameof(Release)); }
            set
            {
                if (_release == value)
                    return;
                object before = Release;
                SetValue(typeof(Int32), ref _release, nameof(Release), value);
                OnPropertyChanged(nameof(Release), before, Release);
            }
        }

        [CheckBoxEditor]
        [EditorSequence(6)]
        public Boolean IncludeVariations
        {
            get { return GetValue(typeof(Boolean), ref _includeVariations, nameof(IncludeVariations)); }
            set
            {
                // Same early return as the numeric setters; changing false to true raises one
                // notification with before false and after true.
                if (_includeVariations == value)
                    return;
                object before = IncludeVariations;
                SetValue(typeof(Boolean), ref _includeVariations, nameof(IncludeVariations), value);
                OnPropertyChanged(nameof(IncludeVariations), before, IncludeVariations);
            }
        }

#pragma warning restore 1591

    }
}
