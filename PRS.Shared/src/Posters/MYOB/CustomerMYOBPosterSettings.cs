/*
 * Supplies the customer poster's settings and the default script template it starts from. The
 * template declares a BeforePost hook and a per-customer ProcessCustomer hook, which receives both
 * the local and the MYOB customer.
 */
using System;
using ObmeLor.Core;
using ObmeLor.Poster.MYOB;
using ObmeLor.Scripting;
using MYOB.AccountRight.SDK.Services.Contact;
using MYOB.AccountRight.SDK.Contracts.Version2.Contact;
using MYOBAddress = MYOB.AccountRight.SDK.Contracts.Version2.Contact.Address;
using MYOBCustomer = MYOB.AccountRight.SDK.Contracts.Version2.Contact.Customer;
using EntityValidationException = MYOB.AccountRight.SDK.EntityValidationException;

namespace PRS.Shared.Posters.MYOB
{
    using Selnoto.Classes;

    public class CustomerMYOBPosterSettings : MYOBPosterSettings
    {
        /// <summary>
        /// The same template is returned whatever the TPostable argument is.
        /// </summary>
        public override string DefaultScript(Type TPostable)
        {
            return @"using MYOBCustomer = MYOB.AccountRight.SDK.Contracts.Version2.Contact.Customer;

public class Module
{
    public void BeforePost(IDataModel<Customer> model)
    {
        // Perform pre-processing
    }

    public void ProcessCustomer(IDataModel<Customer> model, Customer customer, MYOBCustomer myobCustomer)
    {
        // Do extra processing for a customer; throw an exception to fail this customer.
    }
}";
        }
    }

}
