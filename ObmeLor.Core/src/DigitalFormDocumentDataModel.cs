/*
 * Extends the form data model with documents attached to the parent entity. Loading adds a query
 * for link records whose Entity.ID matches the entity. While parsing, it then queries the Document
 * rows those links point to and raises OnDocumentsLoaded once they are added. Saving puts
 * documents with an empty ID into the first batch beside the entity. The second batch creates a
 * link for each document that lacks one, sets every link's Entity.ID, and saves the links that
 * changed.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using ObmeLor.Clients;
using ObmeLor.Core;

namespace ObmeLor.Core
{
    public class DigitalFormDocumentDataModel<TEntity, TEntityLink, TInstance, TDocument> :
        DigitalFormDataModel<TEntity, TEntityLink, TInstance>, IQAFormDocumentDataModel
        where TEntity : Entity, IRemotable, IPersistent, new()
        where TEntityLink : EntityLink<TEntity>
        where TInstance : Entity, IRemotable, IPersistent, IDigitalFormInstance<TEntityLink>, new()
        where TDocument : Entity, IRemotable, IPersistent, IEntityDocument, new()
    {
        #region Constructor

        public DigitalFormDocumentDataModel(Guid entityid, Guid instanceid, DigitalFormVariable[] variables) : base(entityid, instanceid, variables)
        {
            // Both lists start empty; ParseQueries appends to them, and documents added to
            // Documents later are linked and saved by Update.
            Documents = new List<Document>();
            DocumentLinks = new List<IEntityDocument>();
        }

        #endregion

        #region Properties

        public List<Document> Documents { get; }
        public List<IEntityDocument> DocumentLinks { get; }

        #endregion

        #region Events

        public event QAFormDocumentsLoadedHandler OnDocumentsLoaded;

        #endregion

        #region AddQueries and ParseQueries

        public override void AddQueries(MultiQuery client)
        {
            base.AddQueries(client);
            // Uses Entity.ID as it stands before loading, which with this constructor is the ID
            // that was passed in.
            client.Add(new QueryDef<TDocument>(
                FilterBuilder.IsEqualTo(
                    Filter<TDocument>.Where(x => x.Entity.ID),
                    Entity.ID
                )
            ), typeof(TDocument));
        }

        public override void ParseQueries(MultiQuery client)
        {
            base.ParseQueries(client);

            // We need a list of Documents
            if (client.Contains(typeof(TDocument)))
            {
                // AddRange appends, so links already in the list are kept alongside the loaded
                // ones.
                DocumentLinks.AddRange(client.Get(typeof(TDocument)).Rows.Select(x => x.ToObject<TDocument>()));
                var docids = DocumentLinks.Select(x => x.Document.ID).ToArray();
                // Documents is filled only inside this callback; OnDocumentsLoaded fires once
                // after all rows are added, and neither happens when the query reports an error.
                new Client<Document>().Query(
                    FilterBuilder.InList(
                        Filter<Document>.Where(x => x.ID), docids),
                    null, null, CoreRange.All,
                    (table, error) =>
                    {
                        if (table is not null)
                        {
                            foreach (var row in table.Rows)
                                Documents.Add(row.ToObject<Document>());
                            OnDocumentsLoaded?.Invoke(this);
                        }
                        else if (error is not null)
                        {
                            Logger.Send(LogType.Error, "", CoreUtils.FormatException(error));
                        }
                    }
                );
            }
        }

        #endregion

        protected override void AddPrimaryUpdates(MultiSave client)
        {
            base.AddPrimaryUpdates(client);
            // Only unsaved documents, still at Guid.Empty, join the first batch, so they are saved
            // before the second batch links them.
            foreach (var doc in Documents.Where(x => x.ID.Equals(Guid.Empty)))
            {
                client.Add(typeof(Document), doc);
            }
        }

        #region Save

        protected override void AddSecondaryUpdates(MultiSave client)
        {
            base.AddSecondaryUpdates(client);
            // First - check for any new Documents and add them into our Link list
            foreach (var doc in Documents)
            {
                // A document is matched to a link by ID; when no link matches, a new TDocument
                // link is created holding only the document ID.
                if (!DocumentLinks.Any(x => x.Document.ID.Equals(doc.ID)))
                {
                    var docLink = new TDocument();
                    docLink.Document.ID = doc.ID;
                    DocumentLinks.Add(docLink);
                }
            }

            foreach (var link in DocumentLinks)
            {
                // Every link is repointed at the current entity, which may have gained its ID in
                // the first batch; only the links that IsChanged reports are saved.
                CoreUtils.SetPropertyValue(link, "Entity.ID", Entity.ID);
                if (link.IsChanged())
                {
                    client.Add(typeof(TDocument), (Entity)link);
                }
            }

        }
        #endregion
    }
    
}
