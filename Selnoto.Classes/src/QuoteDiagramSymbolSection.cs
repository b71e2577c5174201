/*
 * Defines a named, sequenced section used to group diagram symbols, along with a link type that
 * points to a section by ID and a lookup definition for choosing one. The section is a persistent,
 * remotable entity whose view, edit and delete rights all come from QuoteDiagram. The link repeats
 * Name and Sequence next to the ID, and the lookup lists sections by Name.
 */
using System;
using System.Linq.Expressions;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    /// <summary>
    /// Delete is gated by CanEdit&lt;QuoteDiagram&gt;, not a separate delete permission, so anyone
    /// able to edit diagrams can also delete sections.
    /// </summary>
    [EntitySecurity(CanView = typeof(CanView<QuoteDiagram>), CanEdit = typeof(CanEdit<QuoteDiagram>), CanDelete = typeof(CanEdit<QuoteDiagram>))]
    public class QuoteDiagramSymbolSection : Entity, IRemotable, IPersistent, ISequenceable, ILicense<QuotesManagementLicense>
    {
        private string _Name;
        [TextBoxEditor]
        public string Name
        {
            get { return GetValue(ref _Name); }
            set
            {
                if (Equals(_Name, value)) return;
                var e = Name;
                SetValue(ref _Name, value);
                OnPropertyChanged(nameof(Name), e, Name);
            }
        }

        /// <summary>
        /// Sequence backs ISequenceable; NullEditor keeps it out of the normal property editor.
        /// </summary>
        private long _Sequence;
        [NullEditor]
        public long Sequence
        {
            get { return GetValue(ref _Sequence); }
            set
            {
                // A plain long comparison: re-assigning the current sequence does nothing and
                // raises no event.
                if (_Sequence == value)
                    return;
                var e = Sequence;
                SetValue(ref _Sequence, value);
                OnPropertyChanged(nameof(Sequence), e, Sequence);
            }
        }
    }

    /// <summary>
    /// A reference to a section by ID; Name and Sequence are held beside the ID on the link itself.
    /// </summary>
    public class QuoteDiagramSymbolSectionLink : EntityLink<QuoteDiagramSymbolSection>
    {
        private Guid _ID;

        /// <summary>
        /// The LookupEditor picks the ID from QuoteDiagramSymbolSection records, which the lookup
        /// class below lists.
        /// </summary>
        [LookupEditor(typeof(QuoteDiagramSymbolSection))]
        public override Guid ID
        {

            get { return GetValue(ref _ID); }
            set
            {
                if (_ID == value) return;
                var e = ID;
                SetValue(ref _ID, value);
                OnPropertyChanged(nameof(ID), e, ID);
            }
        }

        private string _Name;

        /// <summary>
        /// Name is hidden and not editable on the link, so it can only be set in code, not by the
        /// user.
        /// </summary>
        [TextBoxEditor(Visible = Visible.No, Editable = Editable.No)]
        public string Name
        {
            get { return GetValue(ref _Name); }
            set
            {
                if (Equals(_Name, value)) return;
                var e = Name;
                SetValue(ref _Name, value);
                OnPropertyChanged(nameof(Name), e, Name);
            }
        }

        private long _Sequence;

        [NullEditor]
        public long Sequence
        {
            get { return GetValue(ref _Sequence); }
            set
            {
                if (_Sequence == value)
                    return;
                var e = Sequence;
                SetValue(ref _Sequence, value);
                OnPropertyChanged(nameof(Sequence), e, Sequence);
            }
        }
    }

    public class QuoteDiagramSymbolSectionLookups : EntityLookup<QuoteDiagramSymbolSection>
    {
        public override Columns<QuoteDiagramSymbolSection> DefineColumns()
        {
            // Starts from the base column set and adds Name, unlike the quote lookups, which start
            // from Columns.None.
            return base.DefineColumns().Add(x => x.Name);
        }

        public override Filter<QuoteDiagramSymbolSection> DefineFilter()
        {
            // Returning null defines no filter for this lookup.
            return null;
        }

        public override SortOrder<QuoteDiagramSymbolSection> DefineSortOrder()
        {
            // Sections are sorted alphabetically by Name, ascending.
            return new SortOrder<QuoteDiagramSymbolSection>(x => x.Name, SortDirection.Ascending);
        }
    }
}
