/*
 * Persisted setting that records one descriptor code and whether it is enabled, under the core
 * license. Descriptor is edited through a combo box whose choices come from
 * SecurityRestrictionGenerator. The generator lists the code and description of each registered
 * descriptor in the Global scope. ToString shows the stored code.
 */
using System.Linq;
using ObmeLor.Core;

namespace ObmeLor.Core
{
    [Unrecoverable]
    [UserTracking(typeof(User))]
    [Caption("Security Defaults")]
    public class GlobalSecurityToken : Entity, IRemotable, IPersistent, ILicense<CoreLicense>, ISecurityToken
    {
        private class SecurityRestrictionGenerator : LookupGenerator<object>
        {
            public SecurityRestrictionGenerator(params object[] items) : base(items)
            {
                // The choices are read from Security.Descriptors when the generator is
                // constructed, so they reflect the descriptors registered at that moment.
                foreach (var sd in Security.Descriptors.Where(x=>x.HasScope(SecurityDescriptorScope.Global)))
                {
                    AddValue(sd.Code, sd.Description);
                }
            }
        }

        private string fDescriptor;

        private bool fEnabled;

        [ComboLookupEditor(typeof(SecurityRestrictionGenerator))] public string Descriptor
        {
            get => fDescriptor;
            set => this.Set(ref fDescriptor, value);
        }

        [CheckBoxEditor] public bool Enabled
        {
            get => fEnabled;
            set
            {
                // Returning early on an unchanged value keeps change notification from firing;
                // otherwise the old and new values are passed along.
                if (fEnabled == value)
                    return;
                var before = Enabled;
                fEnabled = value;
                OnPropertyChanged(nameof(Enabled), before, Enabled);
            }
        }

        /// <summary>
        /// Returns null until a Descriptor has been chosen.
        /// </summary>
        public override string ToString() => Descriptor;
    }
}
