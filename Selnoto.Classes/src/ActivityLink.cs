/*
 * Provides the link type that points at an activity and the lookup that lists activities to pick
 * from. ActivityLink overrides ID with a lookup editor over Activity. ActivityLookups returns ID,
 * Code, Description and Color, defines no filter and sorts by Code.
 */
using ObmeLor.Core;
using System;
using System.Linq.Expressions;

namespace Selnoto.Classes
{
    public class ActivityLink : BaseActivityLink
    {
        private Guid _ID;
        [LookupEditor(typeof(Activity))]
        public override Guid ID
        {
            get => GetValue(ref _ID);
            set
            {
                // Assigning the same ID again skips SetValue and raises no notification.
                if (_ID != value)
                {
                    var _oldValue = ID;
                    SetValue(ref _ID, value);
                    OnPropertyChanged("ID", _oldValue, ID);
                }
            }
        }
    }

    public class ActivityLookups : EntityLookup<Activity>
    {
        public override Columns<Activity> DefineColumns()
        {
            return Columns.None<Activity>().Add(x => x.ID, x => x.Code, x => x.Description, x => x.Color);
        }

        public override Filter<Activity> DefineFilter()
        {
            return null;
        }

        public override SortOrder<Activity> DefineSortOrder()
        {
            return new SortOrder<Activity>(x => x.Code);
        }
    }
}
