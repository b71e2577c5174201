/*
 * Persistent entity that switches one security descriptor on or off for one user, the descriptor
 * being picked from user-scoped descriptors. Setters raise change notifications only when the
 * value differs, passing old and new values.
 */
using System;
using System.Linq;

namespace ObmeLor.Core
{
    [UserTracking(typeof(User))]
    [Caption("Security Overrides")]
    [Unrecoverable]
    public class UserSecurityToken : Entity, IPersistent, IRemotable, ILicense<CoreLicense>, ISecurityToken
    {

        private UserLink _user;

        /// <summary>
        /// Read-only link created through InitializeField on first access; deletion cascades
        /// through this relationship.
        /// </summary>
        [EntityRelationship(DeleteAction.Cascade), NullEditor]
        public UserLink User => InitializeField(ref _user);
        
        private String _Descriptor;

        [ComboLookupEditor(typeof(SecurityRestrictionGenerator))]
        public String Descriptor
        {
            get { return _Descriptor; }
            set
            {
                if(_Descriptor != value)
                {
                    // Old value is read before assignment so the notification carries both values.
                    var old = Descriptor;
                    _Descriptor = value;
                    OnPropertyChanged(nameof(Descriptor), old, Descriptor);
                }
            }
        }

        private bool _Enabled;
        
        [CheckBoxEditor]
        public bool Enabled
        {
            get { return _Enabled; }
            set
            {
                if (_Enabled != value)
                {
                    var old = Enabled;
                    _Enabled = value;
                    OnPropertyChanged(nameof(Enabled), old, Enabled);
                }
            }
        }

        /// <summary>
        /// Fills the combo with the code and description of each descriptor whose scope includes
        /// User; the items passed in go to the base unchanged.
        /// </summary>
        private class SecurityRestrictionGenerator : LookupGenerator<object>
        {
            public SecurityRestrictionGenerator(Object[] items) : base(items)
            {
                foreach (var descriptor in Security.Descriptors.Where(x => x.HasScope(SecurityDescriptorScope.User)))
                {
                    AddValue(descriptor.Code, descriptor.Description);
                }
            }
        }

        /// <summary>
        /// Displays as the descriptor string alone, which can be null.
        /// </summary>
        public override String ToString()
        {
            return Descriptor;
        }
    }
}
