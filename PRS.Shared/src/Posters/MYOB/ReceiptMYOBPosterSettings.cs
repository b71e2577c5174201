/*
 * Settings for a receipt poster: an Account code edited in a text box, plus a default script whose
 * Module class holds BeforePost, ProcessReceipt and ProcessInvoiceReceipt hooks.
 */
using System;
using ObmeLor.Core;
using ObmeLor.Poster.MYOB;

namespace PRS.Shared.Posters.MYOB
{
    public class ReceiptMYOBPosterSettings : MYOBPosterSettings
    {
        /// <summary>
        /// The value is stored as typed, with no check in this class that the code exists in MYOB.
        /// </summary>
        [ EditorSequence(1)]
        [ Comment("The MYOB account code for receipts")]
        [TextBoxEditor]
        public String Account { get; set; } 

        public override string DefaultScript(Type TPostable)
        {
            // Aliases map the script's receipt types to MYOB's CustomerPayment and
            // CustomerPaymentLine; TPostable is ignored, so this text is returned whatever type is
            // passed.
            return @"using MYOBReceipt = MYOB.AccountRight.SDK.Contracts.Version2.Sale.CustomerPayment;
using MYOBInvoiceReceipt = MYOB.AccountRight.SDK.Contracts.Version2.Sale.CustomerPaymentLine;

public class Module
{
    public void BeforePost(IDataModel<Receipt> model)
    {
        // Perform pre-processing
    }

    public void ProcessReceipt(IDataModel<Receipt> model, Receipt receipt, MYOBReceipt myobReceipt)
    {
        // Do extra processing for a receipt; throw an exception to fail this receipt.
    }

    public void ProcessInvoiceReceipt(IDataModel<Receipt> model, InvoiceReceipt invoiceReceipt, MYOBInvoiceReceipt myobInvoiceReceipt)
    {
        // Do extra processing for an invoice receipt; throw an exception to fail this invoice receipt (and thus fail the entire receipt)
    }
}";
        }
    }
}
