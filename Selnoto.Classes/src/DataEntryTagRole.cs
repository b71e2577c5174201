/*
 * Stores many-to-many assignments of data-entry tags to roles.
 * DataEntryTagRoleEmployeeCrossGenerator joins these rows with EmployeeRole on the role ID to
 * derive tag-employee pairs, so adding or removing a row here changes those pairs. The permissions
 * mirror DataEntryTag's, with delete governed by CanEdit.
 */
using ObmeLor.Core;

namespace Selnoto.Classes
{
    [EntitySecurity(CanView = typeof(CanView<DataEntryTag>), CanEdit = typeof(CanEdit<DataEntryTag>), CanDelete = typeof(CanEdit<DataEntryTag>))]
    public class DataEntryTagRole: Entity, IRemotable, IPersistent, IManyToMany<DataEntryTag, Role>, ILicense<DataEntryLicense>
    {
        [EntityRelationship(DeleteAction.SilentCascade)]
        public DataEntryTagLink Tag
        {
            get => GetValue(ref _tag);
            set
            {
                if (Equals(_tag, value))
                    return;
                var oldValue = Tag;
                SetValue(ref _tag, value);
                OnPropertyChanged(nameof(Tag), oldValue, Tag);
            }
        }

        private DataEntryTagLink _tag;

        /// <summary>
        /// The role ID on this link is the key that the cross generator matches against
        /// EmployeeRole.
        /// </summary>
        [EntityRelationship(DeleteAction.SilentCascade)]
        public RoleLink Role
        {
            get => GetValue(ref _role);
            set
            {
                if (Equals(_role, value))
                    return;
                var oldValue = Role;
                SetValue(ref _role, value);
                OnPropertyChanged(nameof(Role), oldValue, Role);
            }
        }

        private RoleLink _role;
    }
}
