/*
 * Enumerates invoice item filters; each member carries a Caption attribute that gives its display
 * text.
 */
using Selnoto.Classes;
using ObmeLor.Core;

namespace PrivaTor
{
    public enum InvoiceItemFilterType 
    {
        [Caption("Only Selected")]
        OnlySelected,
        [Caption("Other Invoices")]
        OtherInvoices,
        [Caption("Uninvoiced")]
        Uninvoiced,
        [Caption("All")]
        All
    }    

}
