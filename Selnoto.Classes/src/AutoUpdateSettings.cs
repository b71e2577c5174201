/*
 * Keeps auto-update settings in two forms that share IAutoUpdateSettings. One is a plain
 * auto-property class implementing ILocalConfigurationSettings. The other is built on BaseObject,
 * with setters that raise change notifications and attributes that choose the editors. ToEditable
 * copies the four values into a new editable object and FromEditable copies them back, so edits to
 * the copy leave this instance untouched until FromEditable is called.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using ObmeLor.Configuration;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public class AutoUpdateSettings : ILocalConfigurationSettings, IAutoUpdateSettings
    {
        /// <summary>
        /// Channel determines which versions of the application updates will be accepted for
        /// </summary>
        public AutoUpdateChannel Channel { get; set; }
        
        /// <summary>
        /// Type determines the kind of source that update files are received from
        /// </summary>
        public AutoUpdateType Type { get; set; }
        
        /// <summary>
        /// Location determines where to receive update files from - either a https address or a local folder
        /// </summary>
        public string Location { get; set; }
        
        /// <summary>
        /// Elevated determines if the update process needs to be run as a local administrator
        /// </summary>
        public bool Elevated { get; set; }

        /// <summary>
        /// Builds a fresh editable copy through an object initializer, so each assignment runs its
        /// setter. A value equal to the field's default, such as Elevated false, hits the early
        /// return and raises no notification.
        /// </summary>
        public EditableAutoUpdateSettings ToEditable()
        {
            return new EditableAutoUpdateSettings()
            {
                Channel = Channel,
                Type = Type,
                Location = Location,
                Elevated = Elevated,
            };
        }

        /// <summary>
        /// Overwrites all four values from the editable object without comparing them; a null
        /// argument throws NullReferenceException on the first read.
        /// </summary>
        public void FromEditable(EditableAutoUpdateSettings editable)
        {
            Channel = editable.Channel;
            Type = editable.Type;
            Location = editable.Location;
            Elevated = editable.Elevated;
        }
    }

    [Caption("Auto Update Settings")]
    public class EditableAutoUpdateSettings: BaseObject, IAutoUpdateSettings
    {
        private AutoUpdateType fType;
        
        /// <summary>
        /// EditorSequence values 1 to 4 run across Type, Location, Channel and Elevated in that
        /// order, which differs from the declaration order in AutoUpdateSettings.
        /// </summary>
        [EditorSequence(1), EnumLookupEditor(typeof(AutoUpdateType))]
        public AutoUpdateType Type
        {
            get => GetValue(ref fType);
            set
            {
                if (fType == value)
                    return;
                // The original value is read before SetValue so the change notification carries
                // both the old and the new value.
                var originalValue = Type;
                SetValue(ref fType, value);
                OnPropertyChanged(nameof(Type), originalValue, Type);
            }
        }

        private string fLocation;
        [EditorSequence(2), TextBoxEditor]
        public string Location
        {
            get => GetValue(ref fLocation);
            set
            {
                // The comparison is ordinal, so two locations that differ only in letter case
                // count as a change and raise a notification.
                if (String.Equals(fLocation, value, StringComparison.Ordinal))
                    return;
                var originalValue = Location;
                SetValue(ref fLocation, value);
                OnPropertyChanged(nameof(Location), originalValue, Location);
            }

        }

        private AutoUpdateChannel fChannel;
        [EditorSequence(3), EnumLookupEditor(typeof(AutoUpdateChannel))]
        public AutoUpdateChannel Channel
        {
            get => GetValue(ref fChannel);
            set
            {
                if (fChannel == value)
                    return;
                var originalValue = Channel;
                SetValue(ref fChannel, value);
                OnPropertyChanged(nameof(Channel), originalValue, Channel);
            }
        }

        private bool fElevated;
        [EditorSequence(4), CheckBoxEditor]
        public bool Elevated
        {
            get => GetValue(ref fElevated);
            set
            {
                if (fElevated == value)
                    return;
                var originalValue = Elevated;
                SetValue(ref fElevated, value);
                OnPropertyChanged(nameof(Elevated), originalValue, Elevated);
            }
        }
    }
}
