/*
 * Links a Role to a Qualification as one many-to-many row. Viewing follows Qualification view
 * rights, while both editing and deleting require Qualification edit rights. Rows can be exported
 * and imported.
 */
using ObmeLor.Core;

namespace Selnoto.Classes
{
    [EntitySecurity(
        CanView = typeof(CanView<Qualification>),
        CanEdit = typeof(CanEdit<Qualification>),
        CanDelete = typeof(CanEdit<Qualification>))]
    [UserTracking(typeof(Qualification))]
    public class RoleQualification : Entity, IRemotable, IPersistent, IManyToMany<Role, Qualification>, ILicense<HumanResourcesLicense>, IExportable, IImportable
    {
        /// <summary>
        /// EditorSequence 0 and 1 place Role before Qualification in editors.
        /// </summary>
        [EditorSequence(0)]
        [EntityRelationship(DeleteAction.DoNothing)]
        public RoleLink? Role
        {
            get => GetValue<RoleLink?>(nameof(Role));
            set
            {
                // As in every setter in these files, an equal value returns before SetValue, so
                // assigning the current value raises no change event.
                if (Equals(Role, value))
                    return;
                var oldValue = Role;
                SetValue(nameof(Role), value);
                OnPropertyChanged(nameof(Role), oldValue, Role);
            }
        }

        [EditorSequence(1)]
        [EntityRelationship(DeleteAction.DoNothing)]
        public QualificationLink? Qualification
        {
            get => GetValue<QualificationLink?>(nameof(Qualification));
            set
            {
                if (Equals(Qualification, value))
                    return;
                var oldValue = Qualification;
                SetValue(nameof(Qualification), value);
                OnPropertyChanged(nameof(Qualification), oldValue, Qualification);
            }
        }
    }
}
