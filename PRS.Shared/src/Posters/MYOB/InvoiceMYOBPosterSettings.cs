/*
 * Supplies the starter script for invoice posting. Its Module methods have the same names and
 * parameter order that InvoiceMYOBPoster invokes: BeforePost with the model, ProcessInvoice with
 * an invoice and its MYOB invoice, and ProcessInvoiceLine with a line and its MYOB line. The
 * aliases MYOBInvoice and MYOBInvoiceLine stand for the SDK's ServiceInvoice and
 * ServiceInvoiceLine, the types the poster passes in.
 */
using System;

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
    public class InvoiceMYOBPosterSettings : MYOBPosterSettings
    {
        /// <summary>
        /// The text returned is the same whatever type is passed in. Its empty method bodies change
        /// nothing, so every invoice posts with only the poster's own mapping until the script is
        /// edited.
        /// </summary>
        public override string DefaultScript(Type TPostable)
        {
            return
                "using MYOBInvoice = MYOB.AccountRight.SDK.Contracts.Version2.Sale.ServiceInvoice;\r\n" +
                "using MYOBInvoiceLine = MYOB.AccountRight.SDK.Contracts.Version2.Sale.ServiceInvoiceLine;\r\n" +
                "\r\n" +
                "public class Module\r\n" +
                "{\r\n" +
                "    public void BeforePost(IDataModel<Invoice> model)\r\n" +
                "    {\r\n" +
                "        // Perform pre-processing\r\n" +
                "    }\r\n" +
                "\r\n" +
                "    public void ProcessInvoice(IDataModel<Invoice> model, Invoice invoice, MYOBInvoice myobInvoice)\r\n" +
                "    {\r\n" +
                "        // Do extra processing for an invoice; throw an exception to fail this invoice.\r\n" +
                "    }\r\n" +
                "\r\n" +
                "    public void ProcessInvoiceLine(IDataModel<Invoice> model, InvoiceLine invoiceLine, MYOBInvoiceLine myobInvoiceLine)\r\n" +
                "    {\r\n" +
                "        // Do extra processing for an invoice line; throw an exception to fail this invoice line (and thus fail the entire invoice)\r\n" +
                "    }\r\n" +
                "}";
        }
    }
}
