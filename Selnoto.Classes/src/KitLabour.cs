/*
 * Records one labour line for a kit: which kit, which activity and how long it takes. Setters skip
 * equal values and otherwise store the value and raise OnPropertyChanged, and the static
 * constructor sets the columns shown by default.
 */
using System;
using ObmeLor.Core;

namespace Selnoto.Classes
{

    public class KitLabour : Entity, IRemotable, IPersistent
    {

        [EditorSequence(1)]
        [EntityRelationship(DeleteAction.Delete)]
        public KitLink Kit
        {
            get { return GetValue<KitLink>(nameof(Kit)); }
            set
            {
                if (Equals(Kit, value)) return;
                var __oldvalue = Kit;
                SetValue(nameof(Kit), value);
                OnPropertyChanged(nameof(Kit), __oldvalue, Kit);
            }
        }

        [EditorSequence(2)]
        public ActivityLink Activity
        {
            get { return GetValue<ActivityLink>(nameof(Activity)); }
            set
            {
                if (Equals(Activity, value)) return;
                var __oldvalue = Activity;
                SetValue(nameof(Activity), value);
                OnPropertyChanged(nameof(Activity), __oldvalue, Activity);
            }
        }

        [EditorSequence(3)]
        public TimeSpan Duration
        {
            get { return GetValue<TimeSpan>(nameof(Duration)); }
            set
            {
                // Equals boxes both TimeSpans and compares their ticks, so 90 minutes and 1.5
                // hours count as the same duration.
                if (Equals(Duration, value)) return;
                var __oldvalue = Duration;
                SetValue(nameof(Duration), value);
                OnPropertyChanged(nameof(Duration), __oldvalue, Duration);
            }
        }

        /// <summary>
        /// Runs once, before the type is first used, and adds the kit code, then the activity code
        /// and description reached through the two links, then Duration.
        /// </summary>
        static KitLabour()
        {
            DefaultColumns.Add((KitLabour x) => x.Kit.Code);
            DefaultColumns.Add((KitLabour x) => x.Activity.Code);
            DefaultColumns.Add((KitLabour x) => x.Activity.Description);
            DefaultColumns.Add((KitLabour x) => x.Duration);
        }

    }
}
