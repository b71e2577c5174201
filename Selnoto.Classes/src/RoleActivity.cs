/*
 * Joins a Role to an Activity as a persisted row of its own, declared many-to-many in both
 * directions. View, edit and delete rights are taken from Role's view and edit checks.
 */
using ObmeLor.Core;

namespace Selnoto.Classes
{
    [UserTracking(typeof(Employee))]
    [EntitySecurity(CanView = typeof(CanView<Role>), CanEdit = typeof(CanEdit<Role>), CanDelete = typeof(CanEdit<Role>))]
    public class RoleActivity : Entity, IRemotable, IPersistent, IManyToMany<Role, Activity>, IManyToMany<Activity, Role>, ILicense<CoreLicense>
    {
        /// <summary>
        /// Both links carry a cascade relationship, so the join row is tied to the life of the role
        /// and of the activity it names.
        /// </summary>
        private RoleLink _role;
        [EntityRelationship(DeleteAction.Cascade)]
        public RoleLink Role
        {
            get { return GetValue(ref _role, "Role"); }
            set
            {
                if (Equals(_role, value)) return;
                var orig = Role;
                SetValue(ref _role, "Role", value);
                OnPropertyChanged("Role", orig, Role);
            }
        }

        private ActivityLink _activity;
        [EntityRelationship(DeleteAction.Cascade)]
        public ActivityLink Activity
        {
            get { return GetValue(ref _activity, "Activity"); }
            set
            {
                if (Equals(_activity, value)) return;
                var orig = Activity;
                SetValue(ref _activity, "Activity", value);
                OnPropertyChanged("Activity", orig, Activity);
            }
        }
    }
}
