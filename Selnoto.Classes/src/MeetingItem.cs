/*
 * Defines the agenda item of a meeting, a document type keyed to it, and a link type that carries
 * a subset of its fields. MeetingItem belongs to one Meeting and can name another MeetingItem as
 * its Parent, so items can nest, and it holds title, notes and minutes text. MeetingItemLink
 * repeats ID, Title, Notes and Meeting but has no Parent or Minutes. Every property reads its
 * private field through GetValue and writes it through SetAndNotify, passing an expression that
 * names the property.
 */
using System;
using System.Xml.Serialization;

using ObmeLor.Core;
using ObmeLor.Integration;

namespace Selnoto.Classes
{
    /// <summary>
    /// Access follows Meeting permissions: viewing uses CanView&lt;Meeting&gt; and both other slots
    /// use CanEdit&lt;Meeting&gt;, so an item has no rights separate from its meeting.
    /// </summary>
    [EntitySecurity(typeof(CanView<Meeting>), typeof(CanEdit<Meeting>), typeof(CanEdit<Meeting>))]
    public class MeetingItem : Entity, IRemotable, IPersistent, ILicense<MeetingLicence>, IMeetingItem
    {
        private MeetingLink _Meeting;

        [NullEditor]
        [EntityRelationship(DeleteAction.Block)]
        public MeetingLink Meeting
        {
            get => GetValue(ref _Meeting);
            set => SetAndNotify(ref _Meeting, value, () => Meeting);
        }

        /// <summary>
        /// The parent is itself a MeetingItem reached through MeetingItemLink, which lets items
        /// form a tree; like Meeting it has no visible editor and a Block delete action.
        /// </summary>
        private MeetingItemLink _Parent;

        [NullEditor]
        [EntityRelationship(DeleteAction.Block)]

        public MeetingItemLink Parent
        {
            get => GetValue(ref _Parent);
            set => SetAndNotify(ref _Parent, value, () => Parent);
        }

        private string _Title;

        [TextBoxEditor]
        [EditorSequence(1)]
        public string Title
        {
            get => GetValue(ref _Title);
            set => SetAndNotify(ref _Title, value, () => Title);
        }

        private string _Notes;

        [MemoEditor]
        [EditorSequence(2)]
        public string Notes
        {
            get => GetValue(ref _Notes);
            set => SetAndNotify(ref _Notes, value, () => Notes);
        }

        /// <summary>
        /// Only the full entity carries Minutes; MeetingItemLink has no such property, so the
        /// minutes cannot be read from a link.
        /// </summary>
        private string _Minutes;

        [MemoEditor]
        [EditorSequence(3)]
        public string Minutes
        {
            get => GetValue(ref _Minutes);
            set => SetAndNotify(ref _Minutes, value, () => Minutes);
        }
    }

    /// <summary>
    /// Declares no members; it gets everything from EntityDocument keyed by MeetingItemLink, reuses
    /// the Meeting permissions and records user tracking against Meeting.
    /// </summary>
    [EntitySecurity(typeof(CanView<Meeting>), typeof(CanEdit<Meeting>), typeof(CanEdit<Meeting>))]
    [UserTracking(typeof(Meeting))]
    public class MeetingItemDocument : EntityDocument<MeetingItemLink>, ILicense<MeetingLicence>
    {

    }

    /// <summary>
    /// Title, Notes and Meeting here use the same editors and sequence numbers as on MeetingItem,
    /// so both types lay out their shared fields in the same order.
    /// </summary>
    public class MeetingItemLink : EntityLink<MeetingItem>, IMeetingItem
    {
        private Guid _ID;
        /// <summary>
        /// NullEditor on the overridden ID gives the key no visible editor.
        /// </summary>
        [NullEditor]
        public override Guid ID
        {
            get => GetValue(ref _ID);
            set => SetAndNotify(ref _ID, value, () => ID);
        }

        private string _Title;

        [TextBoxEditor]
        [EditorSequence(1)]
        public string Title
        {
            get => GetValue(ref _Title);
            set => SetAndNotify(ref _Title, value, () => Title);
        }

        private string _Notes;

        [MemoEditor]
        [EditorSequence(2)]
        public string Notes
        {
            get => GetValue(ref _Notes);
            set => SetAndNotify(ref _Notes, value, () => Notes);
        }


        private MeetingLink _Meeting;

        [NullEditor]
        [EntityRelationship(DeleteAction.Block)]
        public MeetingLink Meeting
        {
            get => GetValue(ref _Meeting);
            set => SetAndNotify(ref _Meeting, value, () => Meeting);
        }
    }
}
