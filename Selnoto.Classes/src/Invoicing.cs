/*
 * Declares invoice statuses with an Approved flag, standard or progress-claim invoice types, and
 * records carrying an invoice link and actual charge.
 */
using System.ComponentModel.DataAnnotations;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public interface IInvoiceStatus: IEntity
    {
        string Code { get; set; }
        string Description { get; set; }
        bool Approved { get; set; }
    }

    public enum InvoiceType
    {
        Standard,
        ProgressClaim,
        Claim = ProgressClaim
    }

    public interface IInvoiceable
    {
        InvoiceLink Invoice { get; set; }
        ActualCharge Charge { get; set; }
    }
}
