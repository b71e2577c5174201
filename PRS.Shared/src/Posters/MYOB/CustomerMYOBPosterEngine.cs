/*
 * Adds pulling customers from MYOB to the shared MYOB engine for customers. DoPull loads the
 * connection data first and then hands the work to the poster's Pull.
 */
using System.Collections.Concurrent;

using MYOB.AccountRight.SDK;
using MYOB.AccountRight.SDK.Services.Contact;
using MYOB.AccountRight.SDK.Contracts.Version2.Contact;
using MYOB.AccountRight.SDK.Contracts;

using PRSClasses;

using ObmeLor.Core;
using ObmeLor.Poster.MYOB;
using ObmeLor.Scripting;
using ObmeLor.Wpf;
using ObmeLor.Poster.CSV;
using ObmeLor.DynamicGrid;
using System.Windows;
using ObmeLor.Clients;

using Contact = MYOB.AccountRight.SDK.Contracts.Version2.Contact.Contact;
using ContactType = MYOB.AccountRight.SDK.Contracts.Version2.Contact.ContactType;
using Customer = Selnoto.Classes.Customer;

namespace PRS.Shared.Posters.MYOB
{
    public class CustomerMYOBPosterEngine<T> : MYOBPosterEngine<Customer, CustomerMYOBPoster, CustomerMYOBPosterSettings>, IPullerEngine<Customer, CustomerMYOBPoster>
    {
        public IPullResult<Customer> DoPull()
        {
            // This runs first so the connection is in place before the poster talks to MYOB.
            this.LoadConnectionData();
            return Poster.Pull();
        }
    }
}
