/*
 * Model and shell for digital forms attached to quotes, built on the generic form-instance base
 * classes and typed on Quote, QuoteLink and QuoteForm.
 */
using System;
using System.Linq;

using ObmeLor.Avalonia;
using ObmeLor.Core;

using Selnoto.Classes;

namespace PRS.Avalonia
{
    public class QuoteFormModel : DigitalFormInstanceModel<QuoteFormModel, QuoteFormShell, QuoteForm>
    {
        public QuoteFormModel(IModelHost host, Func<Filter<QuoteForm>> filter, Func<String>? filename = null) : 
            base(host, filter, filename)
        {
        }

        /// <summary>
        /// Builds a new array on each read, holding only the items that implement
        /// IDigitalFormInstanceShell.
        /// </summary>
        public IDigitalFormInstanceShell[] Forms => [.. Items.OfType<IDigitalFormInstanceShell>()];
    }
    public class QuoteFormShell : DigitalFormInstanceShell<QuoteFormModel, Quote, QuoteLink, QuoteForm>
    {
    }
}
