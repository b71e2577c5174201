/*
 * Holds the title, description and activity of a reusable meeting definition. It implements
 * IMeeting like MeetingLink, so code that takes IMeeting can read these fields from either type.
 */
using System.ComponentModel;
using System.Xml.Serialization;

using ObmeLor.Core;
using ObmeLor.Integration;

namespace Selnoto.Classes
{
    /// <summary>
    /// A standalone entity with no link to a Meeting; its permissions come from the base type, as
    /// it has no EntitySecurity attribute.
    /// </summary>
    public class MeetingTemplate : Entity, IRemotable, IPersistent, ILicense<MeetingLicence>, IMeeting
    {
        private string _Title;

        [TextBoxEditor]
        [EditorSequence(1)]
        public string Title
        {
            get => GetValue(ref _Title);
            set => SetAndNotify(ref _Title, value, () => Title);
        }

        private string _Description;

        [MemoEditor]
        [EditorSequence(2)]
        public string Description
        {
            get => GetValue(ref _Description);
            set => SetAndNotify(ref _Description, value, () => Description);
        }

        /// <summary>
        /// Has an editor position but no editor attribute, unlike Title and Description.
        /// </summary>
        private ActivityLink _Activity;

        [EditorSequence(3)]
        public ActivityLink Activity
        {
            get => GetValue(ref _Activity);
            set => SetAndNotify(ref _Activity, value, () => Activity);
        }
    }
}
