/*
 * Links a piece of equipment to an activity as a one-to-many child record of Equipment. Both
 * properties use the same setter pattern. The setter skips a value equal to the stored one;
 * otherwise it captures the old value, stores the new one through SetValue and raises a change
 * notification with old and new values. A nested lookup narrows which activities can be picked.
 */
using System.Linq.Expressions;
using ObmeLor.Core;
using ObmeLor.Integration;

namespace Selnoto.Classes
{
    [EntitySecurity(CanView = typeof(CanView<Equipment>), CanEdit = typeof(CanEdit<Equipment>),
        CanDelete = typeof(CanEdit<Equipment>))]

    public class EquipmentActivity : Entity, IRemotable, IPersistent, IOneToMany<Equipment>, ILicense<EquipmentLicense>
    {


        private EquipmentLink _equipment;

        [NullEditor]
        public EquipmentLink Equipment
        {
            get => GetValue<EquipmentLink>(nameof(Equipment), ref _equipment);
            set
            {
                if (Equals(_equipment, value))
                    return;

                var oldValue = Equipment;
                SetValue<EquipmentLink>(nameof(Equipment), ref _equipment, value);
                OnPropertyChanged("Equipment", oldValue, Equipment);
            }
        }

        private ActivityLink _activity;

        [EditorSequence(1)] [LookupDefinition(typeof(ActivityLookup))]
        public ActivityLink Activity
        {
            get => GetValue<ActivityLink>(nameof(Activity), ref _activity);
            set
            {
                if (Equals(_activity, value))
                    return;

                var oldValue = Activity;
                SetValue<ActivityLink>(nameof(Activity), ref _activity, value);
                OnPropertyChanged("Activity", oldValue, Activity);
            }
        }
        /// <summary>
        /// Supplies the Activity picker. The filter keeps only activities whose IsLeave is false.
        /// It ignores the items argument, so the same filter applies whatever records are selected.
        /// </summary>
        private class ActivityLookup : LookupDefinitionGenerator<Activity, EquipmentActivity>
        {
            public override Filter<Activity> DefineFilter(EquipmentActivity[] items)
            {
                return new Filter<Activity>(x => x.IsLeave)
                    .IsEqualTo(false);
            }

            /// <summary>
            /// Columns used when filtering are the record ID plus the chosen activity's code and
            /// description.
            /// </summary>
            public override Columns<EquipmentActivity> DefineFilterColumns()
            {
                return Columns.None<EquipmentActivity>()
                    .Add(x => x.ID)
                    .Add(x => x.Activity.Code)
                    .Add(x => x.Activity.Description);
            }
        }

    }
}
