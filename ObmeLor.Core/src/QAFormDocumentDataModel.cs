/*
 * A model holding documents and their entity links, raising OnDocumentsLoaded with itself as the
 * argument.
 */
using System.Collections.Generic;

namespace ObmeLor.Core;

public delegate void QAFormDocumentsLoadedHandler(IQAFormDocumentDataModel model);

public interface IQAFormDocumentDataModel
{
    List<Document> Documents { get; }
    List<IEntityDocument> DocumentLinks { get; }

    event QAFormDocumentsLoadedHandler OnDocumentsLoaded;
}
