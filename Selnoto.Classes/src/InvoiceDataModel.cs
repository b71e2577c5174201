/*
 * Data model over Invoice records, named "Invoices", adding no tables of its own.
 */
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public class InvoiceDataModel : BaseDataModel<Invoice>
    {

        public InvoiceDataModel(Filter<Invoice> filter) : base(filter) { }
        public override string Name => "Invoices";
    }
}
