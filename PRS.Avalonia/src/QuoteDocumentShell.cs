/*
 * Declares a repository and shell for quote documents that add no members, so their behaviour
 * comes from CoreRepository and EntityDocumentShell, typed on Quote, QuoteLink and QuoteDocument.
 */
using System;

using ObmeLor.Avalonia;
using ObmeLor.Core;

using Selnoto.Classes;

namespace PRS.Avalonia
{
    public class QuoteDocumentModel : CoreRepository<QuoteDocumentModel, QuoteDocumentShell, QuoteDocument>
    {
        public QuoteDocumentModel(IModelHost host, Func<Filter<QuoteDocument>> filter) : base(host, filter)
        {
        }
    }

    public class QuoteDocumentShell : EntityDocumentShell<QuoteDocumentModel, Quote, QuoteLink, QuoteDocument>
    {
    }
}
