/*
 * Links quotes to documents. QuoteDocument is an empty EntityDocument keyed by QuoteLink that
 * marks a many-to-many between Quote and Document. Its link type exposes the document both as
 * Document and as an obsolete DocumentLink alias that reads through to it, and the lookup shows
 * document ID and file name sorted by file name.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    /// <summary>
    /// All three rights come from Quote, and deletion needs CanEdit&lt;Quote&gt;; UserTracking also
    /// names Quote.
    /// </summary>
    [EntitySecurity(CanView = typeof(CanView<Quote>), CanEdit = typeof(CanEdit<Quote>), CanDelete = typeof(CanEdit<Quote>))]
    [UserTracking(typeof(Quote))]
    public class QuoteDocument : EntityDocument<QuoteLink>, IManyToMany<Quote, Document>, ILicense<QuotesManagementLicense>
    {
    }

    public class QuoteDocumentLink : EntityLink<QuoteDocument>
    {
        private Guid _ID;
        [LookupEditor(typeof(QuoteDocument))]
        public override Guid ID
        {
            get { return GetValue(ref _ID); }
            set
            {
                if (_ID == value)
                    return;
                var e = ID;
                SetValue(ref _ID, value);
                OnPropertyChanged(nameof(ID), e, ID);
            }
        }

        private DocumentLink _Document;
        [NullEditor]
        public DocumentLink Document
        {
            get { return GetValue(ref _Document); }
            set
            {
                // Returning early on an equal value skips both notifications below.
                if (Equals(_Document, value))
                    return;
                var e = Document;
                // Both old values are read before SetValue. Because DocumentLink's getter returns
                // Document, they hold the same reference.
                var e2 = DocumentLink; // Obsolete . OnPropertyChanged is more than just on the changed item - it updates bound properties
                SetValue(ref _Document, value);
                var s = DocumentLink; // Obsolete . OnPropertyChanged is more than just on the changed item - it updates bound properties
                // Notifications are raised under both the obsolete name and the current name, so
                // anything bound to either one is updated.
                OnPropertyChanged(nameof(DocumentLink), e, s); // Obsolete . OnPropertyChanged is more than just on the changed item - it updates bound properties
                OnPropertyChanged(nameof(Document), e2, Document);

            }
        }

        [Obsolete("Replaced with Document")]
        [ObsoleteProperty(nameof(Document))]
        [NullEditor]
        public DocumentLink DocumentLink
        {
            // No backing field: reading DocumentLink always returns the current Document.
            get { return Document; }
            set
            {
                if (Equals(DocumentLink, value))
                    return;
                var e = DocumentLink;
                OnPropertyChanged(nameof(DocumentLink), e, DocumentLink);
            }
        }
    }

    public class QuoteDocumentLookups : EntityLookup<QuoteDocument>
    {
        public override Columns<QuoteDocument> DefineColumns()
        {
            // Columns.None means only these three columns are loaded; Document.FileName is loaded
            // for the sort order below.
            return Columns.None<QuoteDocument>().Add(x => x.ID, x => x.Document.ID, x => x.Document.FileName);
        }

        public override Filter<QuoteDocument> DefineFilter()
        {
            return FilterBuilder.IsEqualTo(Filter<QuoteDocument>.Where(x => x.ID), Guid.Empty);
        }

        public override SortOrder<QuoteDocument> DefineSortOrder()
        {
            // Documents are listed by file name, A to Z.
            return new SortOrder<QuoteDocument>(x => x.Document.FileName, SortDirection.Ascending);
        }
    }
}
