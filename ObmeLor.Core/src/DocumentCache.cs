/*
 * Caches whole Document records, keyed by their ID, on top of the generic DocumentCache base.
 * Single loads fetch the full row. LoadDocuments works in batches: IDs already cached are checked
 * against the table's current timestamps with a light ID-and-TimeStamp query. Up-to-date entries
 * are served from the cache, while stale entries, failed cache reads and uncached IDs are fetched
 * in full and added to the cache. Fetched documents come first in the result, followed by the ones
 * served from the cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using ObmeLor.Clients;

namespace ObmeLor.Core
{
    public abstract class DocumentCache : DocumentCache<DocumentCachedDocument>
    {

        public DocumentCache(string tag) : base(tag)
        {
        }

        protected override DocumentCachedDocument LoadDocument(Guid id)
        {

            // Returns null when no Document has this ID, so nothing is cached for it.
            var doc = Client.Query<Document>(Filter<Document>.Where(x => x.ID).IsEqualTo(id)).ToObjects<Document>().FirstOrDefault();
            if (doc != null)
                return new DocumentCachedDocument(doc);
            return null;

        }

        public IEnumerable<Document> LoadDocuments(IEnumerable<Guid> ids,
            bool checkTimestamp = false)
        {

            // Have to query the documents table directly - otherwise we'll be in a recursive loop

            var existing = new List<Guid>();
            var notExisting = new List<Guid>();

            foreach (var id in ids)
            {
                // Has only checks presence; freshness is checked against the timestamps below.
                if (Has(id))
                    existing.Add(id);
                else
                    notExisting.Add(id);
            }

            var docList = new List<Document>();

            // Only TimeStamp and ID are fetched here, keeping the check cheap. Cached IDs no
            // longer in the table return no row and so are absent from the result.
            if (existing.Count > 0)
                foreach (var doc in Client.Query<Document>(
                             Filter<Document>.Where(x => x.ID).InList(existing.ToArray()),
                             Columns.None<Document>().Add(x => x.TimeStamp).Add(x => x.ID)).ToObjects<Document>())
                {
                    try
                    {
                        var header = GetHeader(doc.ID).Document;
                        // A newer stored timestamp than the cached header marks the entry stale,
                        // so it is queued for a full reload.
                        if (doc.TimeStamp > header.TimeStamp)
                            notExisting.Add(doc.ID);
                        else
                            docList.Add(GetFull(doc.ID).Document.Document);
                    }
                    catch (Exception e)
                    {
                        // Any failure reading the cached copy is logged and the ID is reloaded
                        // instead of failing the batch.
                        CoreUtils.LogException("", e, "Error loading cached file");
                        notExisting.Add(doc.ID);
                    }
                }


            if (notExisting.Count > 0)
            {
                var newDocs = Client.Query<Document>(Filter<Document>.Where(x => x.ID).InList(notExisting.ToArray()))
                    .ToObjects<Document>().ToList();

                foreach (var doc in newDocs)
                {
                    Add(new DocumentCachedDocument(doc));
                }

                // The result order is fetched documents then cached ones, not the order of the
                // incoming IDs.
                return newDocs.Concat(docList);
            }

            return docList;

        }

    }
}
