/*
 * Stores per-group settings for security descriptors: each row enables or disables one descriptor
 * code for one security group. Security.CheckTokens reads these rows' Descriptor and Enabled
 * values by group ID, and rows are deleted with their group.
 */
using System.Data;
using System.Linq;
using ObmeLor.Clients;
using ObmeLor.Configuration;

namespace ObmeLor.Core
{
    [UserTracking(typeof(User))]
    [Caption("Security Defaults")]
    [Unrecoverable]
    public class SecurityToken : Entity, IPersistent, IRemotable, ILicense<CoreLicense>, ISecurityToken
    {
        private SecurityGroupLink _group;

        [NullEditor]
        [EntityRelationship(DeleteAction.Cascade)]
        public SecurityGroupLink Group => InitializeField(ref _group);

        /// <summary>
        /// Fills the Descriptor combo with the Code and Description of each descriptor scoped to
        /// groups; reading Descriptors runs the type scan if it has not run yet.
        /// </summary>
        private class SecurityRestrictionGenerator : LookupGenerator<object>
        {
            public SecurityRestrictionGenerator(object[] items) : base(items)
            {
                foreach (var descriptor in Security.Descriptors.Where(x => x.HasScope(SecurityDescriptorScope.Group)))
                {
                    AddValue(descriptor.Code, descriptor.Description);
                }
            }
        }

        private string _descriptor;

        [ComboLookupEditor(typeof(SecurityRestrictionGenerator))]
        public string Descriptor { get => _descriptor; set => SetProperty( ref _descriptor, value ); }
        
        private bool _enabled;

        [CheckBoxEditor]
        public bool Enabled { get => _enabled; set => SetProperty( ref _enabled, value ); }

        public override string ToString()
        {
            // Displays as the descriptor code.
            return Descriptor;
        }
    }
}
