/*
 * Binds invoices, InvoiceMYOBPoster and InvoiceMYOBPosterSettings to the shared MYOB engine.
 * Unlike the customer engine, it adds no pull step.
 */
using MYOB.AccountRight.SDK;
using MYOB.AccountRight.SDK.Contracts;
using MYOB.AccountRight.SDK.Contracts.Version2.Sale;
using MYOB.AccountRight.SDK.Contracts.Version2.GeneralLedger;
using MYOB.AccountRight.SDK.Services.GeneralLedger;
using MYOB.AccountRight.SDK.Services.Sale;

using ObmeLor.Core;
using ObmeLor.Poster.MYOB;
using PRSClasses;
using Selnoto.Classes;
using ObmeLor.Scripting;
using ObmeLor.DynamicGrid;

using Invoice = Selnoto.Classes.Invoice;
using InvoiceLine = Selnoto.Classes.InvoiceLine;
using ServiceInvoice = MYOB.AccountRight.SDK.Contracts.Version2.Sale.ServiceInvoice;
using ServiceInvoiceLine = MYOB.AccountRight.SDK.Contracts.Version2.Sale.ServiceInvoiceLine;
using InvoiceTerms = MYOB.AccountRight.SDK.Contracts.Version2.Sale.InvoiceTerms;
using TermsPaymentType = MYOB.AccountRight.SDK.Contracts.Version2.TermsPaymentType;
using InvoiceLayoutType = MYOB.AccountRight.SDK.Contracts.Version2.Sale.InvoiceLayoutType;
using MYOB.AccountRight.SDK.Contracts.Version2.Contact;
using ObmeLor.Poster;


namespace PRS.Shared.Posters.MYOB
{
    /// <summary>
    /// The class declares no members of its own. All of its behaviour comes from MYOBPosterEngine
    /// with these three type arguments.
    /// </summary>
    public class InvoiceMYOBPosterEngine<T> : MYOBPosterEngine<Invoice, InvoiceMYOBPoster, InvoiceMYOBPosterSettings>
    {
    }
}
