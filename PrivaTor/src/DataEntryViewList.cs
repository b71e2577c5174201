/*
 * Adapts the generic document list to data entry items: documents come from DataEntryCache, and
 * each item supplies its own ID and its document's ID.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Selnoto.Classes;

using ObmeLor.Core;
using ObmeLor.WPF;

namespace PrivaTor
{
    public class DataEntryViewList : DocumentViewList<DataEntryDocument>
    {
        protected override IEnumerable<Document> LoadDocuments(IEnumerable<Guid> ids)
        {
            return DataEntryCache.Cache.LoadDocuments(ids, true);
        }

        protected override Guid GetID(DataEntryDocument document) => document.ID;

        protected override Guid GetDocumentID(DataEntryDocument document) => document.Document.ID;

        protected override string GetDocumentFileName(IEnumerable<DataEntryDocument> documents, Document document)
        {
            // Searches Documents by the document's ID rather than the passed list, returning an
            // empty string when nothing matches.
            return Documents.FirstOrDefault(x => x.Document.ID == document.ID)?.Document.FileName ?? "";
        }
    }
}
