/*
 * Attaches a digital form to an activity and limits which forms can be picked for it. ActivityForm
 * is a one-to-many child of Activity holding the activity link, the form, an obsolete QA form link
 * and a sequence number, each with the same guarded change notification as Activity.
 * ActivityFormLookups narrows the DigitalForm choices to active forms whose AppliesTo names one of
 * the three document types that ActivityForm declares through IDigitalForm<T>.
 */
using System;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    /// <summary>
    /// Delete permission uses CanEdit&lt;Activity&gt;, the same type as edit permission, so whoever
    /// may edit activities may also delete these form links.
    /// </summary>
    [EntitySecurity(CanView = typeof(CanView<Activity>), CanEdit = typeof(CanEdit<Activity>), CanDelete = typeof(CanEdit<Activity>))]
    [UserTracking("Digital Forms")]
    [Caption("Digital Forms")]
    public class ActivityForm : Entity, IRemotable, IPersistent, IOneToMany<Activity>, IDigitalForm<Assignment>, IDigitalForm<TimeSheet>, IDigitalForm<LeaveRequest>
    {
        private ActivityLink _Activity;
        [NullEditor]
        public ActivityLink Activity {
            get => GetValue(ref _Activity);
            set
            {
                if (_Activity != value)
                {
                    var _oldValue = Activity;
                    SetValue(ref _Activity, value);
                    OnPropertyChanged("Activity", _oldValue, Activity);
                }
            }
        }

        private ObmeLor.Core.QAFormLink _QAForm;
        /// <summary>
        /// This is a warning-level obsolete property, and ObsoleteProperty names Form as the
        /// property that takes its place.
        /// </summary>
        [Obsolete("Being Replaced by Form")]
        [NullEditor]
        [ObsoleteProperty("Form")]
        public ObmeLor.Core.QAFormLink QAForm {
            get => GetValue(ref _QAForm);
            set
            {
                if (_QAForm != value)
                {
                    var _oldValue = QAForm;
                    SetValue(ref _QAForm, value);
                    OnPropertyChanged("QAForm", _oldValue, QAForm);
                }
            }
        }

        private ObmeLor.Core.DigitalFormLink _Form;
        public ObmeLor.Core.DigitalFormLink Form
        {
            get => GetValue(ref _Form);
            set
            {
                if (_Form != value)
                {
                    var _oldValue = Form;
                    SetValue(ref _Form, value);
                    OnPropertyChanged("Form", _oldValue, Form);
                }
            }
        }

        private long _Sequence;
        [NullEditor]
        public long Sequence
        {
            get => GetValue(ref _Sequence);
            set
            {
                if (_Sequence != value)
                {
                    var _oldValue = Sequence;
                    SetValue(ref _Sequence, value);
                    OnPropertyChanged("Sequence", _oldValue, Sequence);
                }
            }
        }
    }

    public class ActivityFormLookups : LookupDefinitionGenerator<DigitalForm, ActivityForm>
    {
        public override Filter<DigitalForm> DefineFilter(ActivityForm[] items)
        {
            // Active must be true, and AppliesTo must equal "Assignment", "TimeSheet" or
            // "LeaveRequest". The three string tests are ORed inside one sub-filter, so the Active
            // condition applies to each of them. For example, an active "Invoice" form is
            // excluded, and so is an inactive "TimeSheet" form.
            return Filter<DigitalForm>.Where(x => x.Active).IsEqualTo(true)
               .And(Filter<DigitalForm>.Where(x => x.AppliesTo).IsEqualTo("Assignment").Or(x => x.AppliesTo).IsEqualTo("TimeSheet").Or(x => x.AppliesTo).IsEqualTo("LeaveRequest"));
        }

        public override Columns<ActivityForm> DefineFilterColumns()
        {
            return Columns.None<ActivityForm>();
        }
    }
}
