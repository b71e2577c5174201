/*
 * Shell contract for a quote, typed to Quote and usable as a lookup: read-only number, title,
 * customer, string-array notes, and a street address.
 */
using System.ComponentModel;
using Selnoto.Classes;
using ObmeLor.Avalonia;

namespace PRS.Avalonia;

public interface IQuoteShell : IShell, INotifyPropertyChanged, IShell<Quote>, ILookupShell
{
    public string Number { get; }
    public string Title { get; set; }
    public System.Guid CustomerID { get; set; }
    public string CustomerName { get; set; }
    public string[] Notes { get; set; }
    public string Street { get; set; }
    public string City { get; set; }
    public string State { get; set; }
    public string PostCode { get; set; }
}
