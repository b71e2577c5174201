/*
 * Repository and shell for quotes, where every exposed property can be both read and written
 * through Get and Set under its column name. ConfigureColumns maps the quote's own number, title
 * and notes, along with the linked customer's identity and email. It also maps the customer's
 * delivery address and the quote's separate site address, flattening each nested path into a
 * single named column. No text search override is declared here.
 */
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Documents;
using Selnoto.Classes;
using System;

using ObmeLor.Avalonia;
using ObmeLor.Core;
using Avalonia.Controls.Notifications;
using Avalonia;

namespace PRS.Avalonia
{
    public class QuoteModel : CoreRepository<QuoteModel, QuoteShell, Quote>
    {
        public QuoteModel(IModelHost host, Func<Filter<Quote>> filter) : base(host, filter)
        {
        }
    }

    public class QuoteShell : ObmeLor.Avalonia.Shell<QuoteModel, Quote>
    {
        public String Number
        {
            get => Get<String>("Number");
            set => Set(value, true, "Number");
        }

        public String Title
        {
            get => Get<String>("Title");
            set => Set(value, true, "Title");
        }

        /// <summary>
        /// CustomerID, CustomerName and CustomerCode all come from the linked Customer, but this
        /// class sets each one independently, so nothing here updates the name or code when
        /// CustomerID changes.
        /// </summary>
        public Guid CustomerID
        {
            get => Get<Guid>("CustomerID");
            set => Set(value, true, "CustomerID");
        }

        public String CustomerName
        {
            get => Get<String>("CustomerName");
            set => Set(value, true, "CustomerName");
        }
        
        public String CustomerCode
        {
            get => Get<String>("CustomerCode");
            set => Set(value, true, "CustomerCode");
        }

        /// <summary>
        /// These Customer-prefixed address properties read the customer's Delivery address; the
        /// unprefixed Street, City, State and PostCode further down hold the quote's site address
        /// instead.
        /// </summary>
        public String CustomerStreetAddress
        {
            get => Get<String>("CustomerStreetAddress");
            set => Set(value, true, "CustomerStreetAddress");
        }

        public String CustomerCity
        {
            get => Get<String>("CustomerCity");
            set => Set(value, true, "CustomerCity");
        }

        public String CustomerState
        {
            get => Get<String>("CustomerState");
            set => Set(value, true, "CustomerState");
        }

        public String CustomerPostCode
        {
            get => Get<String>("CustomerPostCode");
            set => Set(value, true, "CustomerPostCode");
        }

        public String CustomerEmail
        {
            get => Get<String>("CustomerEmail");
            set => Set(value, true, "CustomerEmail");
        }

        /// <summary>
        /// The site address belongs to the quote itself and is mapped from SiteAddress. A customer
        /// delivered to one city can have a quote whose site is in another, and the two sets of
        /// columns stay distinct.
        /// </summary>
        public String Street
        {
            get => Get<String>("Street");
            set => Set(value, true, "Street");
        }

        public String City
        {
            get => Get<String>("City");
            set => Set(value, true, "City");
        }

        public String State
        {
            get => Get<String>("State");
            set => Set(value, true, "State");
        }

        public String PostCode
        {
            get => Get<String>("PostCode");
            set => Set(value, true, "PostCode");
        }

        public String[] Notes
        {
            get => Get<String[]>("Notes");
            set => Set(value, true, "Notes");
        }

        protected override void ConfigureColumns(ShellColumns<QuoteModel, Quote> columns)
        {
            // Each nested path, such as x.Customer.Delivery.Street, becomes one flat column whose
            // name is the key used by the matching property above, so a renamed key must change in
            // both places.
            columns.Map("Number", x => x.Number).
                Map("Title", x => x.Title).
                Map("CustomerID", x => x.Customer.ID).
                Map("CustomerName", x => x.Customer.Name).
                Map("CustomerCode", x => x.Customer.Code).
                Map("CustomerStreetAddress", x => x.Customer.Delivery.Street).
                Map("CustomerCity", x => x.Customer.Delivery.City).
                Map("CustomerState", x => x.Customer.Delivery.State).
                Map("CustomerPostCode", x => x.Customer.Delivery.PostCode).
                Map("CustomerEmail", x => x.Customer.Email).
                Map("Street", x => x.SiteAddress.Street).
                Map("City", x => x.SiteAddress.City).
                Map("State", x => x.SiteAddress.State).
                Map("PostCode", x => x.SiteAddress.PostCode).
                Map("Notes", x => x.Notes);
        }
    }
}
