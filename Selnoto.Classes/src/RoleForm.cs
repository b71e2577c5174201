/*
 * Joins a Role to a DigitalForm as one persisted row, declared many-to-many in both directions.
 * Access rights come from Role's view and edit checks. Unlike RoleActivity, neither link carries a
 * relationship attribute, and the class has no user tracking.
 */
using ObmeLor.Core;

namespace Selnoto.Classes
{
    [EntitySecurity(CanView = typeof(CanView<Role>), CanEdit = typeof(CanEdit<Role>), CanDelete = typeof(CanEdit<Role>))]
    public class RoleForm : Entity, IRemotable, IPersistent, IManyToMany<Role, DigitalForm>, ILicense<CoreLicense>, IManyToMany<DigitalForm, Role>
    {
        #region Local Properties

        private RoleLink _role;
        public RoleLink Role
        {
            get => GetValue(ref _role, nameof(Role));
            set
            {
                if (Equals(_role, value)) return;
                var orig = Role;
                SetValue(ref _role, nameof(Role), value);
                OnPropertyChanged(nameof(Role), orig, Role);
            }
        }

        /// <summary>
        /// Compared with Equals, so whether a set is skipped depends on DigitalFormLink's equality.
        /// </summary>
        private DigitalFormLink _form;
        public DigitalFormLink Form
        {
            get => GetValue(ref _form, nameof(Form));
            set
            {
                if (Equals(_form, value)) return;
                var orig = Form;
                SetValue(ref _form, nameof(Form), value);
                OnPropertyChanged(nameof(Form), orig, Form);
            }
        }
        #endregion
    }
}
