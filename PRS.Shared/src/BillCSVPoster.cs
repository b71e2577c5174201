/*
 * Exports bills as CSV rows: Process declares six named columns mapped from Bill properties, then
 * queues every Bill row in the model as a successful export. BeforePost always allows posting and
 * AfterPost does nothing.
 */
using System.Linq.Expressions;
using Selnoto.Classes;
using ObmeLor.Core;
using ObmeLor.Poster.CSV;

namespace PRS.Shared;

public class BillCSVPoster : ICSVPoster<Bill>
{
    public bool BeforePost(IDataModel<Bill> model)
    {
        return true;
    }

    public ICSVExport<Bill> Process(IDataModel<Bill> model)
    {
        var result = new CSVExport<Bill, Bill>();
        result.DefineMapping(new List<Tuple<string, Expression<Func<Bill, object>>>>()
        {
            new("Number", x => x.Number),
            new("SupplierCode", x => x.Supplier.Code),
            new("Date", x => x.BillDate),
            new(nameof(Bill.ExTax), x => x.ExTax),
            new(nameof(Bill.Tax), x => x.Tax),
            new(nameof(Bill.IncTax), x => x.IncTax)
        });
        // The generic model is cast to IDataModel to reach GetTable, and each bill is passed as
        // both source item and exported row, since CSVExport<Bill, Bill> maps a bill onto itself.
        foreach (var bill in ((IDataModel)model).GetTable<Bill>().ToObjects<Bill>())
            result.AddSuccess(bill, bill);
        return result;
    }

    public void AfterPost(IDataModel<Bill> model, IPostResult<Bill> result)
    {
        
    }

    public CSVPosterSettings Settings { get; set; }
}
