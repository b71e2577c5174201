/*
 * Syncs customers between the local database and MYOB AccountRight in both directions. Process
 * posts each customer in a data model: it finds the MYOB customer by stored UID, then by display
 * ID, then by company name among MYOB customers with a blank display ID. It then fills that MYOB
 * customer through UpdateCustomer, lets the script adjust it and saves it. Pull pages through all
 * MYOB customers, links them to local customers by posted reference, code or name, and creates
 * local customers with generated unique codes for the rest. MapCustomer resolves or creates the
 * MYOB UID for a single customer.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.Core.Postable;
using ObmeLor.Database;
using ObmeLor.Scripting;
using ObmeLor.Poster.MYOB;

using MYOB.AccountRight.SDK.Services;
using MYOB.AccountRight.SDK.Services.Contact;
using MYOB.AccountRight.SDK.Contracts.Version2;
using MYOB.AccountRight.SDK.Contracts.Version2.GeneralLedger;
using Contact = MYOB.AccountRight.SDK.Contracts.Version2.Contact;

using Selnoto.Classes;
using ObmeLor.Poster;

namespace PRS.Shared.Posters.MYOB
{
    /// <summary>
    /// Posts and pulls Customer records for MYOB; the settings and connection properties are read
    /// by Process, Pull and MapCustomer.
    /// </summary>
    public class CustomerMYOBPoster : IMYOBPoster<Customer, CustomerMYOBPosterSettings>, IAutoRefreshPoster<Customer, CustomerMYOBAutoRefresher>
    {
        /// <summary>
        /// Optional script; when set, BeforePost calls its Module.BeforePost with the model.
        /// </summary>
        public ScriptDocument? Script { get; set; }
        public CustomerMYOBPosterSettings Settings { get; set; }
        public MYOBGlobalPosterSettings GlobalSettings { get; set; }
        public MYOBConnectionData ConnectionData { get; set; }


        /// <summary>
        /// Clears IsDefault on every table, then marks only Customer as default with
        /// RequiredColumns loaded, then runs the script hook; it always returns true.
        /// </summary>
        public bool BeforePost(IDataModel<Customer> model)
        {
            foreach (var (_, table) in model.ModelTables)
            {
                table.IsDefault = false;
            }
            model.SetIsDefault<Customer>(true);
            model.SetColumns<Customer>(RequiredColumns());
            if (Script is not null)
                Script.Execute("Module", "BeforePost", new[] { (object)model });
            return true;
        }

        /// <summary>
        /// Lists the fields UpdateCustomer reads, plus PostedReference and PostedStatus, which
        /// MapCustomer writes back, and CustomerStatus.ID, which lets UpdateCustomer treat a
        /// customer with no status as active.
        /// </summary>
        public static Columns<Customer> RequiredColumns()
        {
            return Columns
                .None<Customer>()
                .Add(x => x.ID)
                .Add(x => x.PostedReference)
                .Add(x => x.PostedStatus)
                .Add(x => x.DefaultContact.Name)
                .Add(x => x.Name)
                .Add(x => x.Code)
                .Add(x => x.CustomerStatus.ID)
                .Add(x => x.CustomerStatus.Active)
                .Add(x => x.Delivery.Street)
                .Add(x => x.Delivery.City)
                .Add(x => x.Delivery.State)
                .Add(x => x.Delivery.PostCode)
                .Add(x => x.Postal.Street)
                .Add(x => x.Postal.City)
                .Add(x => x.Postal.State)
                .Add(x => x.Postal.PostCode)
                .Add(x => x.DefaultContact.Mobile)
                .Add(x => x.DefaultContact.Telephone)
                .Add(x => x.DefaultContact.Email)
                .Add(x => x.DefaultContact.Name)
                .Add(x => x.DefaultContact.Mobile)
                .Add(x => x.ABN);
        }

        /// <summary>
        /// Process calls this after UpdateCustomer and before saving, so a script can still change
        /// myobCustomer; an error result here stops the save.
        /// </summary>
        private Result<Exception> ProcessCustomer(IDataModel<Customer> model, Customer customer,
            global::MYOB.AccountRight.SDK.Contracts.Version2.Contact.Customer myobCustomer)
        {
            return this.WrapScript("ProcessCustomer", model, customer, myobCustomer);
        }

        /// <summary>
        /// Copies local fields onto the MYOB customer, truncating each to a fixed length (50, 30,
        /// 20, 15 and 14 characters); it fails only when a new customer's default tax code can't be
        /// found.
        /// </summary>
        public static Result<Exception> UpdateCustomer(MYOBConnectionData data,
            MYOBGlobalPosterSettings settings,
            Customer customer,
            global::MYOB.AccountRight.SDK.Contracts.Version2.Contact.Customer myobCustomer,
            bool isNew)
        {
            // Loads any of RequiredColumns not yet present on the customer, since the fields below
            // are read from it.
            Client.EnsureColumns(customer, RequiredColumns());
            // The default contact's single name is split into the separate first and last names
            // MYOB stores.
            ContactMYOBUtils.SplitName(customer.DefaultContact.Name, out var firstname, out var lastname);

            myobCustomer.CompanyName = CoreUtils.Truncate(customer.Name, 50);
            myobCustomer.FirstName = CoreUtils.Truncate(firstname, 30);
            myobCustomer.LastName = CoreUtils.Truncate(lastname, 20);
            myobCustomer.IsIndividual = false;

            myobCustomer.DisplayID = CoreUtils.Truncate(customer.Code, 15);
            // A customer with no status assigned (empty ID) counts as active; otherwise the
            // status's Active flag decides.
            myobCustomer.IsActive = customer.CustomerStatus.ID == Guid.Empty || customer.CustomerStatus.Active;

            // Postal goes to location 1 and delivery to location 2, the same locations Pull reads
            // them back from.
            myobCustomer.Addresses = new[]
            {
                ContactMYOBUtils.ConvertAddress(customer.Postal, 1, customer.DefaultContact),
                ContactMYOBUtils.ConvertAddress(customer.Delivery, 2, customer.DefaultContact)
            };

            // Existing selling details are kept and only overwritten field by field; a new object
            // is made only when there is none.
            myobCustomer.SellingDetails ??= new Contact.CustomerSellingDetails();
            myobCustomer.SellingDetails.SaleLayout = global::MYOB.AccountRight.SDK.Contracts.Version2.Sale.InvoiceLayoutType.Product;
            myobCustomer.SellingDetails.InvoiceDelivery =
                global::MYOB.AccountRight.SDK.Contracts.Version2.Sale.DocumentAction.Item3;
            myobCustomer.SellingDetails.ABN = CoreUtils.Truncate(customer.ABN, 14);

            // Tax codes are set only on creation, so an existing MYOB customer's tax codes are not
            // changed by this method.
            if (isNew)
            {
                // Find tax code
                if (!MYOBPosterUtils.GetDefaultTaxCode(data, settings).Get(out var taxCodeID, out var ex))
                    return Result.Error(ex);
                // Both the sale and freight tax codes get the same default tax code UID.
                myobCustomer.SellingDetails.TaxCode ??= new();
                myobCustomer.SellingDetails.TaxCode.UID = taxCodeID;
                myobCustomer.SellingDetails.FreightTaxCode ??= new();
                myobCustomer.SellingDetails.FreightTaxCode.UID = taxCodeID;
            }
            return Result.Ok();
        }

        /// <summary>
        /// Returns the MYOB UID for a customer; a PostedReference that parses as a GUID is returned
        /// without contacting MYOB.
        /// </summary>
        public static Result<Guid, Exception> MapCustomer(MYOBConnectionData data, Customer customer, MYOBGlobalPosterSettings settings)
        {
            if (Guid.TryParse(customer.PostedReference, out var postedGuid))
            {
                return Result.Ok(postedGuid);
            }

            // Otherwise one customer whose DisplayID equals the local Code is queried for.
            var service = new CustomerService(data.Configuration, null, data.AuthKey);
            return Result.Flatten(MYOBPosterUtils.Query(service, data, FilterBuilder.IsEqualTo<Contact.Customer, string>(Filter<Contact.Customer>.Where(x => x.DisplayID), customer.Code), 1).MapOk<Result<Guid, Exception>>(
                customers =>
                {
                    if (customers.Items.Length == 0)
                    {
                        // Codes over 15 characters are refused because UpdateCustomer truncates
                        // DisplayID to 15, and a later lookup by the full code would not find the
                        // created customer.
                        if (customer.Code.Length > 15)
                        {
                            return Result.Error(new Exception("Customer code is longer than 15 characters"));
                        }
                        Contact.Customer myobCustomer = new Contact.Customer();
                        // Creates the MYOB customer as new, so tax codes are set, and saves it;
                        // reference and status are written only after the save succeeds.
                        return Result.Flatten(UpdateCustomer(data, settings, customer, myobCustomer, true).MapOk(() =>
                            MYOBPosterUtils.Save(service, data, myobCustomer).MapOk(x =>
                            {   
                                customer.PostedStatus = PostedStatus.Posted;
                                customer.PostedReference = x.UID.ToString();
                                return x.UID;
                            })
                        ));
                    }
                    // An existing match is linked to the local customer without changing anything
                    // in MYOB.
                    customer.PostedReference = customers.Items[0].UID.ToString();
                    customer.PostedStatus = PostedStatus.Posted;
                    return Result.Ok(customers.Items[0].UID);

                }));
        }

        /// <summary>
        /// Null, whitespace and the literal "*None" all count as no code; Process's name lookup
        /// uses the same three blank forms.
        /// </summary>
        private static bool IsBlankCode(string code)
        {
            return CoreUtils.IsNullOrWhiteSpace(code) || code.Equals("*None");
        }

        /// <summary>
        /// Reads MYOB customers in batches of 400 until a batch comes back empty; any query failure
        /// is logged and thrown as PullFailedMessageException, discarding what was gathered.
        /// </summary>
        public IPullResult<Customer> Pull()
        {
            var result = new PullResult<Customer>();
            var pageSize = 400;
            var page = 0;

            // Codes handed out during this pull across all batches, so new customers in later
            // batches don't reuse them.
            var codes = new HashSet<string>();

            var service = new CustomerService(ConnectionData.Configuration, null, ConnectionData.AuthKey);
            while (true)
            {
                if (!MYOBPosterUtils.Query(service, ConnectionData, null, pageSize, page).Get(out var customers,
                        out var ex))
                {
                    CoreUtils.LogException("", ex);
                    throw new PullFailedMessageException(ex.Message);
                }

                if (customers.Items.Length == 0)
                    break;

                var ids = CoreUtils.ToArray(customers.Items, x => x.UID.ToString());
                // Non-blank MYOB display IDs are matched to local codes; company names are matched
                // only for MYOB customers without a code.
                var codes2 = customers.Items.Select(x => x.DisplayID).Where(x => !IsBlankCode(x)).ToArray();
                var names = customers.Items.Where(x => IsBlankCode(x.DisplayID) && !CoreUtils.IsNullOrWhiteSpace(x.CompanyName)).Select(x => x.CompanyName).ToArray();

                // One local query finds customers whose PostedReference is one of the batch's
                // UIDs, whose Code is one of its display IDs, or whose Name is one of its
                // blank-coded names.
                var customersSQL = Client.Query<Customer>(FilterBuilder.InList(
                    FilterBuilder.InList(
                        FilterBuilder.InList(Filter<Customer>.Where(x => x.PostedReference), ids).Or(x => x.Code),
                        codes2).Or(x => x.Name),
                    names),
                    Columns
                        .None<Customer>()
                        .Add(x => x.ID)
                        .Add(x => x.PostedReference)
                        .Add(x => x.Code)
                        .Add(x => x.Name))
                    .ToArray<Customer>();

                // ToDictionary throws on a duplicate key, so each posted reference must belong to
                // one local customer.
                var postedRefs = customersSQL.Where(x => !CoreUtils.IsNullOrWhiteSpace(x.PostedReference))
                    .ToDictionary(x => x.PostedReference, x => x);

                // Local customers not yet linked are the candidates for matching by code or name.
                var newCustomers = customersSQL.Where(x => CoreUtils.IsNullOrWhiteSpace(x.PostedReference)).ToArray();

                var alterCodes = new Dictionary<string, (string, int, Customer)>();

                foreach (var myobCustomer in customers.Items)
                {
                    // A local customer already holding this UID needs no change and is not
                    // reported.
                    if (!postedRefs.TryGetValue($"{myobCustomer.UID}", out var customer))
                    {
                        if (!IsBlankCode(myobCustomer.DisplayID))
                        {
                            customer = newCustomers.FirstOrDefault(x => string.Equals(x.Code, myobCustomer.DisplayID));
                        }
                        else
                        {
                            customer = newCustomers.FirstOrDefault(x => string.Equals(x.Name, myobCustomer.CompanyName));
                        }

                        if (customer is not null)
                        {
                            // An unlinked local customer with the same code or name is linked to
                            // this MYOB customer and reported as an update.
                            customer.PostedReference = $"{myobCustomer.UID}";
                            result.AddEntity(PullResultType.Update, customer);
                        }
                        else
                        {
                            customer = new Customer();

                            // The code prefix is the MYOB display ID, else the first three letters
                            // of the company name in upper case (for example "Acme" gives "ACM"),
                            // else "CUS".
                            string prefix;
                            if (!IsBlankCode(myobCustomer.DisplayID))
                            {
                                prefix = myobCustomer.DisplayID.ToString();
                            }
                            else if (!CoreUtils.IsNullOrWhiteSpace(myobCustomer.CompanyName))
                            {
                                prefix = myobCustomer.CompanyName[..Math.Min(3, myobCustomer.CompanyName.Length)].ToUpper();
                            }
                            else
                            {
                                prefix = "CUS";
                            }
                            // The bare prefix is tried first; if taken, a three-digit counter is
                            // appended: with "ACM" taken the loop sets "ACM001" and leaves code at
                            // 2.
                            var code = 1;
                            customer.Code = prefix;
                            while (codes.Contains(customer.Code))
                            {
                                customer.Code = $"{prefix}{code:d3}";
                                code++;

                            }
                            codes.Add(customer.Code);

                            customer.Name = myobCustomer.CompanyName;
                            customer.ABN = myobCustomer.SellingDetails?.ABN ?? "";

                            if (myobCustomer.Addresses is not null)
                            {
                                var deliveryAddress =
                                    (from x in myobCustomer.Addresses where x.Location == 2 select x)
                                    .FirstOrDefault();
                                if (deliveryAddress is not null)
                                {
                                    customer.Delivery.CopyFrom(ContactMYOBUtils.ConvertAddress(deliveryAddress));
                                }

                                var postalAddress =
                                    (from x in myobCustomer.Addresses where x.Location == 1 select x)
                                    .FirstOrDefault();
                                if (postalAddress is not null)
                                {
                                    customer.Postal.CopyFrom(ContactMYOBUtils.ConvertAddress(postalAddress));
                                }

                                // The email comes from the delivery address first, then the postal
                                // address, else empty.
                                customer.Email = deliveryAddress?.Email ?? postalAddress?.Email ?? "";
                            }

                            customer.PostedReference = myobCustomer.UID.ToString();
                            result.AddEntity(PullResultType.New, customer);
                            // Holds each new customer's prefix and next counter so its code can be
                            // renumbered if it clashes with the database; keys are unique because
                            // every code was first checked against codes.
                            alterCodes.Add(customer.Code, (prefix, code, customer));
                        }
                    }
                }

                // Repeats until no pending code exists in the database: clashing customers are
                // renumbered and checked again, while non-clashing ones drop out when alterCodes
                // is replaced by add.
                while (alterCodes.Count > 0)
                {
                    var duplicates = Client.Query<Customer>(FilterBuilder.InList(Filter<Customer>.Where(x => x.Code),
                        alterCodes.Values.Select(x => x.Item3.Code).ToArray()),
                        Columns.None<Customer>().Add(x => x.Code));

                    var add = new Dictionary<string, (string, int, Customer)>();
                    foreach (var row in duplicates.Rows)
                    {
                        var duplicate = row.Get<Customer, string>(x => x.Code, true);
                        // Only codes returned as existing are removed and renumbered.
                        if (alterCodes.Remove(duplicate, out var value))
                        {
                            var counter = value.Item2;
                            // The do-while always advances at least once since the current code
                            // clashed; for example "ACM001" with counter 2 becomes "ACM002",
                            // skipping codes used in this pull.
                            do
                            {
                                value.Item3.Code = $"{value.Item1}{counter:d3}";
                                counter++;
                            } while (codes.Contains(value.Item3.Code));
                            codes.Add(value.Item3.Code);
                            add.Add(value.Item3.Code, (value.Item1, counter, value.Item3));
                        }
                    }
                    alterCodes = add;
                }
                // page is a record offset, not a page number, so it grows by the batch size.
                page += pageSize;
            }

            return result;
        }

        /// <summary>
        /// Posts each customer in the model's Customer table; a failure is recorded for that
        /// customer and the loop moves on to the next.
        /// </summary>
        public IPostResult<Customer> Process(IDataModel<Customer> model)
        {
            var result = new PostResult<Customer>();

            var service = new CustomerService(ConnectionData.Configuration, null, ConnectionData.AuthKey);

            foreach (var customer in model.GetTable<Customer>().ToArray<Customer>())
            {
                // Rejected for the same reason as in MapCustomer: DisplayID is truncated to 15
                // characters.
                if (customer.Code.Length > 15)
                {
                    result.AddFailed(customer, "Code is longer than 15 characters.");
                    continue;
                }
                Contact.Customer myobCustomer;
                bool isNew;
                // A stored GUID means the MYOB customer is fetched by UID; if that fails the
                // customer fails, with no fallback to the code lookup.
                if (Guid.TryParse(customer.PostedReference, out var guid))
                {
                    if (!MYOBPosterUtils.Get(service, ConnectionData, guid).Get(out var myobCustomer2, out var ex))
                    {
                        CoreUtils.LogException("", ex, $"Failed to find Customer in MYOB with id {guid}");
                        result.AddFailed(customer, $"Failed to find Customer in MYOB with id {guid}: {ex.Message}");
                        continue;
                    }
                    
                    myobCustomer = myobCustomer2;
                    isNew = false;
                }
                else
                {
                    
                    // Without a stored UID, the MYOB customer whose DisplayID equals the local
                    // code is looked for first.
                    if (!MYOBPosterUtils.Query(service, ConnectionData, FilterBuilder.IsEqualTo<Contact.Customer, string>(Filter<Contact.Customer>.Where(x => x.DisplayID), customer.Code), 1).Get(out var contacts, out var ex))
                    {
                        CoreUtils.LogException("", ex);
                        result.AddFailed(customer, ex.Message);
                        continue;
                    }
                    else if (contacts.Items.Length == 0)
                    {
                        // Next a MYOB customer with the same company name and a display ID that is
                        // null, empty or "*None" is looked for.
                        if (!MYOBPosterUtils.Query(service, ConnectionData,
                                FilterBuilder.IsEqualTo<Contact.Customer, string>(Filter<Contact.Customer>.Where(x => x.CompanyName),
                                    customer.Name).And(FilterBuilder.IsEqualTo<Contact.Customer, string>(
                                    FilterBuilder.IsEqualTo<Contact.Customer, string>(
                                        FilterBuilder.IsEqualTo<Contact.Customer, string>(
                                            Filter<Contact.Customer>.Where(x => x.DisplayID), null).Or(x => x.DisplayID), "").Or(x => x.DisplayID), "*None")), 1)
                                .Get(out contacts, out ex))
                        {
                            CoreUtils.LogException("", ex);
                            result.AddFailed(customer, ex.Message);
                            continue;
                        }
                        if (contacts.Items.Length == 0)
                        {
                            myobCustomer = new Contact.Customer();
                            isNew = true;
                        }
                        else
                        {
                            // A blank-coded match is adopted and given the local code as its
                            // display ID.
                            myobCustomer = contacts.Items[0];
                            myobCustomer.DisplayID = customer.Code;
                            isNew = false;
                        }
                    }
                    else
                    {
                        myobCustomer = contacts.Items[0];
                        isNew = false;
                    }
                }

                // Runs UpdateCustomer, then the script, then the save; the first error stops the
                // chain, and on success myobCustomer becomes the saved record.
                if (Result.Flatten(Result.Flatten(UpdateCustomer(ConnectionData, GlobalSettings, customer, myobCustomer, isNew)
                    .MapOk(() => ProcessCustomer(model, customer, myobCustomer)))
                    .MapOk(() => MYOBPosterUtils.Save(service, ConnectionData, myobCustomer))).Get(out myobCustomer, out var exception))
                {
                    // The saved record's UID is stored so the next post fetches this customer by
                    // UID.
                    customer.PostedReference = myobCustomer.UID.ToString();
                    result.AddSuccess(customer);
                }
                else
                {
                    result.AddFailed(customer, exception.Message);
                }
            }

            return result;
        }
    }
}
