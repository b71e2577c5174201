/*
 * Defines a qualification record and the link form that other entities use to reference it.
 * Qualification holds a description, a renewal kind, a period, a blocking flag and a grace period,
 * ordered in editors by EditorSequence 1 to 5. QualificationLink carries the same values as
 * read-only columns next to the ID, so a holder of a link, such as RoleQualification or
 * JobQualification, sees them alongside the reference. Both types implement IQualification, so
 * code written against that interface accepts either one.
 */
using ObmeLor.Core;

namespace Selnoto.Classes
{
    [UserTracking("Qualifications & Tickets")]
    public class Qualification : Entity, IRemotable, IPersistent, IQualification, ILicense<HumanResourcesLicense>, IExportable, IImportable, IMergeable
    {
        /// <summary>
        /// Hidden from the editor, yet QualificationLookups uses it as the sort key.
        /// </summary>
        [TextBoxEditor(Visible = Visible.None)]
        [EditorSequence(1)]
        public string Description
        {
            get => GetValue<string>(nameof(Description));
            set
            {
                // Ordinal comparison is case-sensitive, so changing "cpr" to "CPR" counts as a
                // change and raises a notification.
                if(string.Equals(Description, value, StringComparison.Ordinal))
                    return;
                var oldValue = Description;
                SetValue(nameof(Description), value);
                OnPropertyChanged(nameof(Description), oldValue, Description);
            }
        }

        [EnumLookupEditor(typeof(QualificationRenewal), Visible = Visible.Standard)]
        [EditorSequence(2)]
        public QualificationRenewal Renewal
        {
            get => GetValue<QualificationRenewal>(nameof(Renewal));
            set
            {
                // Renewal is an enum compared by value, so assigning the same member does nothing.
                if(Renewal == value) return;
                var oldValue = Renewal;
                SetValue(nameof(Renewal), value);
                OnPropertyChanged(nameof(Renewal), oldValue, Renewal);
            }
        }

        [IntegerEditor(Visible = Visible.Standard)]
        [EditorSequence(3)]
        public int Period
        {
            // Period is a bare integer with no unit attached here. The setter stores any value,
            // including zero or a negative number.
            get => GetValue<int>(nameof(Period));
            set
            {
                if (Period == value)
                    return;
                var oldValue = Period;
                SetValue(nameof(Period), value);
                OnPropertyChanged(nameof(Period), oldValue, Period);
            }
        }

        [Comment("Indicates whether this qualification blocks clocking in.")]
        [EditorSequence(4)]
        public bool IsBlocking
        {
            get => GetValue<bool>(nameof(IsBlocking));
            set
            {
                if(IsBlocking == value)
                    return;
                var oldValue = IsBlocking;
                SetValue(nameof(IsBlocking), value);
                OnPropertyChanged(nameof(IsBlocking), oldValue, IsBlocking);
            }
        }

        [Comment("Grace period for qualifications blocking clocking in, measured in days.")]
        [Caption("Grace Period (days)")]
        [EditorSequence(5)]
        public int GracePeriod
        {
            // As with Period, the setter accepts any int and skips only a value equal to the
            // current one.
            get => GetValue<int>(nameof(GracePeriod));
            set
            {
                if(GracePeriod == value)
                    return;
                var oldValue = GracePeriod;
                SetValue(nameof(GracePeriod), value);
                OnPropertyChanged(nameof(GracePeriod), oldValue, GracePeriod);
            }
        }
    }

    /// <summary>
    /// Every field here other than ID is read-only and shown through the join, so changes to
    /// Period, Renewal, IsBlocking or GracePeriod belong on the Qualification itself.
    /// </summary>
    public class QualificationLink: EntityLink<Qualification>, IQualification
    {
        /// <summary>
        /// The lookup used to pick the ID names Period and Renewal as extra columns.
        /// </summary>
        [LookupEditor(typeof(Qualification), "Period", "Renewal")]
        public override Guid ID
        {
            get => GetValue<Guid>(nameof(ID));
            set
            {
                if (ID == value)
                    return;
                var oldValue = ID;
                SetValue(nameof(ID), value);
                OnPropertyChanged(nameof(ID), oldValue, ID);
            }
        }

        /// <summary>
        /// Unlike the four fields below, Description has no RequiredColumn mark and is hidden.
        /// </summary>
        [TextBoxEditor(Visible = Visible.None, Editable = Editable.ReadOnly)]
        public string Description
        {
            get => GetValue<string>(nameof(Description));
            set
            {
                if(string.Equals(Description, value, StringComparison.Ordinal)) return;
                var oldValue = Description;
                SetValue(nameof(Description), value);
                OnPropertyChanged(nameof(Description), oldValue, Description);
            }
        }

        [IntegerEditor(Visible = Visible.Join, Editable = Editable.ReadOnly)]
        [RequiredColumn]
        public int Period
        {
            get => GetValue<int>(nameof(Period));
            set
            {
                if (Period == value)
                    return;
                var oldValue = Period;
                SetValue(nameof(Period), value);
                OnPropertyChanged(nameof(Period), oldValue, Period);
            }
        }

        [EnumLookupEditor(typeof(QualificationRenewal), Visible = Visible.Join, Editable = Editable.ReadOnly)]
        [RequiredColumn]
        public QualificationRenewal Renewal
        {
            get => GetValue<QualificationRenewal>(nameof(Renewal));
            set
            {
                if(Renewal == value)
                    return;
                var oldValue = Renewal;
                SetValue(nameof(Renewal), value);
                OnPropertyChanged(nameof(Renewal), oldValue, Renewal);
            }
        }

        [CheckBoxEditor(Visible = Visible.Join, Editable = Editable.ReadOnly)]
        [RequiredColumn]
        public bool IsBlocking
        {
            get => GetValue<bool>(nameof(IsBlocking));
            set
            {
                if(IsBlocking == value) return;
                var oldValue = IsBlocking;
                SetValue(nameof(IsBlocking), value);
                OnPropertyChanged(nameof(IsBlocking), oldValue, IsBlocking);
            }
        }

        [IntegerEditor(Visible = Visible.Join, Editable = Editable.ReadOnly)]
        [RequiredColumn]
        public int GracePeriod
        {
            get => GetValue<int>(nameof(GracePeriod));
            set
            {
                if (GracePeriod == value)
                    return;
                var oldValue = GracePeriod;
                SetValue(nameof(GracePeriod), value);
                OnPropertyChanged(nameof(GracePeriod), oldValue, GracePeriod);
            }
        }
    }
}
