/*
 * Exports invoices as CSV rows: Process maps six columns straight from Invoice properties and adds
 * every Invoice row of the model as a success; BeforePost always returns true and AfterPost is
 * empty.
 */
using System.Linq.Expressions;
using Selnoto.Classes;
using ObmeLor.Core;
using ObmeLor.Poster.CSV;

namespace PRS.Shared;

public class InvoiceCSVPoster :ICSVPoster<Invoice>
{
    public bool BeforePost(IDataModel<Invoice> model)
    {
        return true;
    }

    public ICSVExport<Invoice> Process(IDataModel<Invoice> model)
    {
        var result = new CSVExport<Invoice, Invoice>();
        result.DefineMapping(new List<Tuple<string, Expression<Func<Invoice, object>>>>()
        {
            new("Number", x => x.Number),
            new("Date", x => x.Date),
            new("Description", x => x.Description),
            new("ExTax", x => x.ExTax),
            new("Tax", x => x.Tax),
            new("IncTax", x => x.IncTax)
        });
        // Every row is added, none filtered or rejected, so this export never records a failure.
        foreach (var invoice in ((IDataModel)model).GetTable<Invoice>().ToObjects<Invoice>())
            result.AddSuccess(invoice, invoice);
        return result;
    }

    public void AfterPost(IDataModel<Invoice> model, IPostResult<Invoice> result)
    {
        
    }

    public CSVPosterSettings Settings { get; set; }
}
