/*
 * Synchronises suppliers between the local data model and MYOB AccountRight in both directions.
 * For posting, BeforePost narrows the model to the supplier table and the columns that
 * UpdateSupplier reads. Process then finds each supplier's MYOB record in this order: stored UID,
 * then DisplayID equal to Code, then company name among records with a blank DisplayID. If none is
 * found it creates one, fills it with UpdateSupplier, runs the ProcessSupplier script hook, saves
 * it and stores the returned UID. Pull pages through all MYOB suppliers. It links them to local
 * suppliers by PostedReference, Code or Name, and generates unique codes for the ones it must add.
 * MapSupplier is a standalone helper that resolves or creates the MYOB supplier for one local
 * supplier.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.Poster.MYOB;
using MYOB.AccountRight.SDK.Contracts;
using MYOB.AccountRight.SDK.Contracts.Version2.Contact;
using MYOB.AccountRight.SDK.Contracts.Version2.GeneralLedger;
using MYOB.AccountRight.SDK.Services.Contact;

using Selnoto.Classes;

using Supplier = Selnoto.Classes.Supplier;
using Contact = Selnoto.Classes.Contact;

namespace PRS.Shared.Posters.MYOB;

public class SupplierMYOBPoster : IMYOBPoster<Supplier, SupplierMYOBPosterSettings>, IAutoRefreshPoster<Supplier, SupplierMYOBAutoRefresher>
{
    /// <summary>
    /// Optional script. When it is null, BeforePost skips the script call.
    /// </summary>
    public ObmeLor.Scripting.ScriptDocument Script { get; set; }
    
    /// <summary>
    /// Supplies the Configuration and AuthKey for every SupplierService built in Pull and Process,
    /// so it must be set before either is called.
    /// </summary>
    public MYOBConnectionData ConnectionData { get; set; }

    public SupplierMYOBPosterSettings Settings { get; set; }
    /// <summary>
    /// Passed to UpdateSupplier, where it is used only to look up the default tax code for new MYOB
    /// suppliers.
    /// </summary>
    public MYOBGlobalPosterSettings GlobalSettings  { get; set; }
    
    /// <summary>
    /// Clears IsDefault on every model table and marks only the Supplier table, limited to
    /// RequiredColumns, so the rows Process reads carry every field UpdateSupplier needs. The
    /// script's BeforePost runs last, so it sees and can change this setup. It always returns true.
    /// </summary>
    public bool BeforePost(IDataModel<Supplier> model)
    {
        foreach (var (tablename, table) in model.ModelTables) 
            table.IsDefault = false;

        model.SetIsDefault<Supplier>(true);
        model.SetColumns<Supplier>(RequiredColumns());
        Script?.Execute("Module", "BeforePost", new object[] { model }, false);
        return true;
    }
    
    /// <summary>
    /// Runs after UpdateSupplier has filled the MYOB record and before Save, so a script can adjust
    /// the record. An error result stops the save for that supplier.
    /// </summary>
    Result<Exception> ProcessSupplier(IDataModel<Supplier> model, Supplier supplier, global::MYOB.AccountRight.SDK.Contracts.Version2.Contact.Supplier myobSupplier)
    {
        return this.WrapScript("ProcessSupplier", model, supplier, myobSupplier);
    }

    /// <summary>
    /// Covers every local field read by UpdateSupplier, plus ID, PostedReference and PostedStatus
    /// used when posting. BeforePost and UpdateSupplier both use this one list.
    /// </summary>
    public static Columns<Supplier> RequiredColumns() =>
        ObmeLor.Core.Columns
            .None<Supplier>()
            .Add(x => x.ID)
            .Add(x => x.PostedReference)
            .Add(x => x.PostedStatus)
            .Add(x => x.Name)
            .Add(x => x.Code)
            .Add(x => x.SupplierStatus.ID)
            .Add(x => x.SupplierStatus.Active)
            .Add(x => x.Postal.Street)
            .Add(x => x.Postal.City)
            .Add(x => x.Postal.State)
            .Add(x => x.Postal.PostCode)
            .Add(x => x.Delivery.Street)
            .Add(x => x.Delivery.City)
            .Add(x => x.Delivery.State)
            .Add(x => x.Delivery.PostCode)
            .Add(x => x.Email)
            .Add(x => x.Telephone)
            .Add(x => x.ABN);

    /// <summary>
    /// Copies local supplier fields onto the MYOB record in place. The name, code and ABN go
    /// through Truncate with limits of 50, 15 and 14. It fails only when the default tax code
    /// lookup fails, and by then the other fields have already been written.
    /// </summary>
    public static Result<Exception> UpdateSupplier(MYOBConnectionData data, MYOBGlobalPosterSettings settings, Supplier supplier, global::MYOB.AccountRight.SDK.Contracts.Version2.Contact.Supplier myobSupplier, bool isNew)
    {
        Client.EnsureColumns(supplier, RequiredColumns());

        //A ‘Default’ Set of values
        myobSupplier.CompanyName = supplier.Name.Truncate(50);
        myobSupplier.IsIndividual = false;
        myobSupplier.DisplayID = supplier.Code.Truncate(15);
        //Status
        myobSupplier.IsActive = supplier.SupplierStatus.ID == Guid.Empty || supplier.SupplierStatus.Active;
        //Address Mapping
        myobSupplier.Addresses = [
            supplier.Postal.ConvertAddress(1, new Contact {Email = supplier.Email, Telephone = supplier.Telephone}),
            supplier.Delivery.ConvertAddress(2, new Contact {Email = supplier.Email, Telephone = supplier.Telephone})
        ];

        // A new record may have no buying details. They are created only when missing, so a
        // fetched record keeps its other buying details.
        myobSupplier.BuyingDetails ??= new SupplierBuyingDetails();
        myobSupplier.BuyingDetails.ABN = supplier.ABN.Truncate(14);

        // Only new suppliers get tax codes, and both the purchase and freight tax codes get the
        // same default UID. Existing suppliers keep the tax codes they already have in MYOB.
        if (isNew)
        {
            if (!MYOBPosterUtils.GetDefaultTaxCode(data, settings).Get(out var uid, out var exs))
                return Result.Error(exs);
            myobSupplier.BuyingDetails.TaxCode ??= new();
            myobSupplier.BuyingDetails.TaxCode.UID = uid;
            myobSupplier.BuyingDetails.FreightTaxCode ??= new();
            myobSupplier.BuyingDetails.FreightTaxCode.UID = uid;
        }

        return Result.Ok();
    }

    /// <summary>
    /// Returns the stored UID without any MYOB call when PostedReference parses as a Guid.
    /// Otherwise it looks up one MYOB supplier whose DisplayID equals Code and adopts it, or
    /// creates a new one. On success it sets PostedReference and PostedStatus on the local
    /// supplier. Unlike Process, it does not try a company-name match.
    /// </summary>
    public static Result<Guid, Exception> MapSupplier(MYOBConnectionData data, Supplier supplier, MYOBGlobalPosterSettings settings)
    {
        if (Guid.TryParse(supplier.PostedReference, out var guid))
            return Result.Ok(guid);

        var service = new SupplierService(data.Configuration, authKey: data.AuthKey);
        return Result.Flatten(MYOBPosterUtils.Query(service, data, FilterBuilder.IsEqualTo<global::MYOB.AccountRight.SDK.Contracts.Version2.Contact.Supplier, string>(Filter<global::MYOB.AccountRight.SDK.Contracts.Version2.Contact.Supplier>.Where(x => x.DisplayID), supplier.Code), 1)
            .MapOk<Result<Guid, Exception>>(suppliers =>
            {
                if (suppliers.Items.Length == 0)
                {
                    // A longer code would be saved cut down by UpdateSupplier and would then never
                    // equal DisplayID in the lookup above.
                    if (supplier.Code.Length > 15)
                        return Result.Error(new Exception("Customer code is longer than 15 characters"));
                    var myobSupplier = new global::MYOB.AccountRight.SDK.Contracts.Version2.Contact.Supplier();
                    // PostedReference and PostedStatus are set only after both UpdateSupplier and
                    // Save succeed. Flatten merges the nested results so the first error is
                    // returned.
                    return Result.Flatten(UpdateSupplier(data, settings, supplier, myobSupplier, true)
                        .MapOk(() => MYOBPosterUtils.Save(service, data, myobSupplier).MapOk(x =>
                        {
                            supplier.PostedReference = x.UID.ToString();
                            supplier.PostedStatus = PostedStatus.Success;
                            return x.UID;
                        })));
                }
                else
                {
                    //Success
                    supplier.PostedReference = suppliers.Items[0].UID.ToString();
                    supplier.PostedStatus = PostedStatus.Success;
                    return Result.Ok(suppliers.Items[0].UID);
                }
            }));
    }
    
    /// <summary>
    /// Treats null, whitespace or the literal "*None" as having no DisplayID. Such suppliers are
    /// then matched by company name instead of code.
    /// </summary>
    private static bool IsBlankCode(string code)
    {
        return code.IsNullOrWhiteSpace() || code.Equals("*None");
    }

    /// <summary>
    /// Pages through MYOB suppliers until a page comes back empty. Matches are reported as Pull and
    /// new local suppliers as Add. A failed page query is logged and raised as
    /// PullFailedMessageException, which discards partial results.
    /// </summary>
    public IPullResult<Supplier> Pull()
    {
        var result = new PullResult<Supplier>();

        // Each pass advances skip by this amount, so the pages start at 0, 400, 800 and so on.
        const int chunkSize = 400;

        int skip = 0;
        // Holds every code generated during the whole pull, across pages, so two MYOB suppliers
        // with the same prefix on different pages still get distinct codes.
        var codes = new HashSet<string>();
        var service = new SupplierService(ConnectionData.Configuration, authKey: ConnectionData.AuthKey);

        while (true)
        {
            if (!MYOBPosterUtils.Query(service, ConnectionData, null, chunkSize, skip)
                .Get(out var query, out var error))
            {
                error.LogException();
                throw new ObmeLor.Core.Postable.PullFailedMessageException(error.Message);
            }

            if (query.Items.Length == 0)
                break;

            // Collects three key sets: UIDs for all items, DisplayIDs for items with a non-blank
            // code, and names only for items with a blank code. One query then fetches every local
            // supplier matching any of them.
            var supplierIDs = query.Items.ToArray(x => x.UID.ToString());
            var supplierCodes = query.Items.Select(x => x.DisplayID)
                .Where(x => !IsBlankCode(x))
                .ToArray();
            var supplierNames = query.Items
                .Where(x => IsBlankCode(x.DisplayID) && !x.CompanyName.IsNullOrWhiteSpace())
                .Select(x => x.CompanyName)
                .ToArray();

            var companies = Client.Query<Supplier>(
                FilterBuilder.InList<Supplier, string>(
                    FilterBuilder.InList<Supplier, string>(
                        FilterBuilder.InList<Supplier, string>(Filter<Supplier>.Where(x => x.PostedReference), supplierIDs)
                            .Or(x => x.Code), supplierCodes)
                        .Or(x => x.Name), supplierNames),
                ObmeLor.Core.Columns.None<Supplier>().Add(x => x.ID).Add(x => x.PostedReference).Add(x => x.Code)
                    .Add(x => x.Name)).ToArray<Supplier>();

            // Requires PostedReference to be unique among the fetched suppliers, because
            // ToDictionary throws on a duplicate key.
            var companyLookupByUID = companies.Where(x => !x.PostedReference.IsNullOrWhiteSpace())
                .ToDictionary(x => x.PostedReference);
            var companyNew = companies.Where(x => x.PostedReference.IsNullOrWhiteSpace()).ToArray();

            // Keyed by generated code. Each entry keeps the prefix and next suffix so that a code
            // found to clash with an existing database supplier can be renumbered.
            var pendingChanges = new Dictionary<string, (string prefix, int suffix, Supplier)>();
                
            // Pull all the company's that are already in the database, or are new.
            foreach (var item in query.Items)
            {
                // Items already linked by UID are left untouched and add nothing to the result.
                if (!companyLookupByUID.TryGetValue(item.UID.ToString(), out var company))
                {
                    // An unlinked local supplier is matched by exact Code when the MYOB DisplayID
                    // is not blank, and otherwise by exact name.
                    company = !IsBlankCode(item.DisplayID)
                        ? companyNew.FirstOrDefault(x => string.Equals(x.Code, item.DisplayID))
                        : companyNew.FirstOrDefault(x => string.Equals(x.Name, item.CompanyName));
                    if (company != null)
                    {
                        company.PostedReference = item.UID.ToString();
                        result.AddEntity(PullResultType.Pull, company);
                    }
                    else
                    {
                        // Generate a new Code

                        company = new Supplier();

                        // For example, a company named "Acme Pty" with a blank DisplayID gets the
                        // prefix "ACM". With no name either, the prefix falls back to "SUP".
                        string prefix;
                        if (!IsBlankCode(item.DisplayID))
                            prefix = item.DisplayID.ToString();
                        else if (!item.CompanyName.IsNullOrWhiteSpace())
                            prefix = item.CompanyName.Substring(0, Math.Min(3, item.CompanyName.Length)).ToUpper();
                        else
                            prefix = "SUP";
                        
                        // If "ACM" is already in codes, the loop tries "ACM001", then "ACM002" and
                        // so on. suffix ends one past the last number tried, so after "ACM001" it
                        // is 2. If the prefix is free, the code is the prefix and suffix stays 1.
                        int suffix = 1;
                        
                        company.Code = prefix;
                        while (codes.Contains(company.Code))
                        {
                            company.Code = $"{prefix}{suffix:d3}";
                            suffix += 1;
                        }
                        codes.Add(company.Code);
                        
                        company.Name = item.CompanyName;
                        // The ABN is empty when the MYOB record has no buying details.
                        company.ABN = item.BuyingDetails?.ABN ?? "";
                        if (item.Addresses != null)
                        {
                            // Uses the same location numbers as UpdateSupplier. Email comes from
                            // the delivery address if present, otherwise from the postal address.
                            var delivery = item.Addresses.FirstOrDefault(x => x.Location == 2);
                            if (delivery != null)
                                company.Delivery.CopyFrom(delivery.ConvertAddress());
                            var postal = item.Addresses.FirstOrDefault(x => x.Location == 1);
                            if (postal != null)
                                company.Postal.CopyFrom(postal.ConvertAddress());
                            company.Email = delivery?.Email ?? postal?.Email ?? "";
                        }

                        company.PostedReference = item.UID.ToString();
                        result.AddEntity(PullResultType.Add, company);
                        // codes only knows codes generated in this pull, so each new code is
                        // queued here to be checked against suppliers already in the database.
                        pendingChanges.Add(company.Code, (prefix, suffix, company));
                    }
                }
            }
            
            // Each round queries the database for the pending codes. Any clashing code is
            // renumbered from its saved suffix, and the new code is checked again in the next
            // round. For example, a clash on "ACM" becomes "ACM001", then "ACM002" if that clashes
            // too. The loop ends when no pending code is found in the database.
            while (pendingChanges.Count > 0)
            {
                var query2 = Client.Query<Supplier>(FilterBuilder.InList(Filter<Supplier>.Where(x => x.Code), pendingChanges.Values.Select(x => x.Item3.Code).ToArray()), ObmeLor.Core.Columns.None<Supplier>().Add(x => x.Code));

                var add = new Dictionary<string, (string prefix, int suffix, Supplier)>();
                
                foreach (var row in query2.Rows)
                {
                    string code = row.Get<Supplier, string>(x => x.Code, true);
                    // Remove makes each clash handled once per round. Codes not found in the
                    // database are not carried into add, so they drop out as final.
                    if (pendingChanges.Remove(code, out var tuple))
                    {
                        var (prefix, suffix, company) = tuple;
                        do
                        {
                            company.Code = $"{prefix}{suffix:d3}";
                            suffix += 1;
                        } while (codes.Contains(company.Code));

                        codes.Add(company.Code);
                            
                        add.Add(company.Code, (prefix, suffix, company));
                    }
                }

                pendingChanges = add;
            }

            // Moves on to the next page. An empty page ends the loop.
            skip += chunkSize;
        }


        return result;
    }

    /// <summary>
    /// Handles each supplier on its own. Any failure is recorded with AddFailed and the loop moves
    /// on, so one bad supplier does not stop the rest.
    /// </summary>
    public IPostResult<Supplier> Process(IDataModel<Supplier> model)
    {
        var result = new PostResult<Supplier>();
        var service = new SupplierService(ConnectionData.Configuration, authKey: ConnectionData.AuthKey);

        foreach (var supplier in model.GetTable<Supplier>().ToArray<Supplier>())
        {
            // Checked before any MYOB call. The 15-character limit matches the Truncate(15)
            // applied to DisplayID in UpdateSupplier.
            if (supplier.Code.Length > 15)
            {
                result.AddFailed(supplier, "Code is longer than 15 characters.");
                continue;
            }

            bool supplierNew;
            global::MYOB.AccountRight.SDK.Contracts.Version2.Contact.Supplier myobSupplier;
            // A linked supplier is fetched only by its UID. If that fetch fails, the supplier
            // fails, with no fallback to a code lookup.
            if (Guid.TryParse(supplier.PostedReference, out var guid))
            {
                if (!MYOBPosterUtils.Get(service, ConnectionData, guid).Get(out var customer2, out var error))
                {
                    error.LogException("", $"Failed to find Supplier in MYOB with id {guid}");
                    result.AddFailed(supplier, $"Failed to find Supplier in MYOB with id {guid}: {error.Message}");
                    continue;
                }

                myobSupplier = customer2;

                supplierNew = false;
            }
            else
            {
                if (!MYOBPosterUtils.Query(service, ConnectionData, FilterBuilder.IsEqualTo<global::MYOB.AccountRight.SDK.Contracts.Version2.Contact.Supplier, string>(Filter<global::MYOB.AccountRight.SDK.Contracts.Version2.Contact.Supplier>.Where(x => x.DisplayID), supplier.Code), 1).Get(out var query, out var error))
                {
                    error.LogException();
                    result.AddFailed(supplier, error.Message);
                    continue;
                }

                if (query.Items.Length > 0)
                {
                    myobSupplier = query.Items[0];
                    supplierNew = false;
                }
                else
                {
                    // Falls back to an exact company-name match among MYOB suppliers whose
                    // DisplayID is null, empty or "*None". A match gets this supplier's Code as
                    // its DisplayID, so later lookups find it by code.
                    if (!MYOBPosterUtils.Query(service, ConnectionData, 
                            FilterBuilder.IsEqualTo<global::MYOB.AccountRight.SDK.Contracts.Version2.Contact.Supplier, string>(Filter<global::MYOB.AccountRight.SDK.Contracts.Version2.Contact.Supplier>.Where(x => x.CompanyName), supplier.Name)
                                .And(FilterBuilder.IsEqualTo<global::MYOB.AccountRight.SDK.Contracts.Version2.Contact.Supplier, string>(FilterBuilder.IsEqualTo<global::MYOB.AccountRight.SDK.Contracts.Version2.Contact.Supplier, string>(FilterBuilder
                                    .IsEqualTo<global::MYOB.AccountRight.SDK.Contracts.Version2.Contact.Supplier, string>(Filter<global::MYOB.AccountRight.SDK.Contracts.Version2.Contact.Supplier>.Where(x => x.DisplayID), null)
                                    .Or(x => x.DisplayID), "").Or(x => x.DisplayID), "*None")), 1).Get(out var suppliers, out error))
                    {
                        error.LogException();
                        result.AddFailed(supplier, error.Message);
                        continue;
                    }

                    if (suppliers.Items.Length > 0)
                    {
                        myobSupplier = suppliers.Items[0];
                        myobSupplier.DisplayID = supplier.Code;
                        supplierNew = false;
                    }
                    else
                    {
                        // With no match, a fresh record is created, and UpdateSupplier gives it
                        // the default tax codes.
                        myobSupplier = new global::MYOB.AccountRight.SDK.Contracts.Version2.Contact.Supplier();
                        supplierNew = true;
                    }
                }
            }

            // Runs UpdateSupplier, then ProcessSupplier, then Save, stopping at the first error.
            // Only a successful save stores the new UID in PostedReference.
            if (Result.Flatten(Result.Flatten(UpdateSupplier(ConnectionData, GlobalSettings, supplier, myobSupplier, supplierNew).MapOk(() => ProcessSupplier(model, supplier, myobSupplier))).MapOk(() => MYOBPosterUtils.Save(service, ConnectionData, myobSupplier))).Get(out var r, out var ex2))
            {
                supplier.PostedReference = r.UID.ToString();
                result.AddSuccess(supplier);
                continue;
            }

            // The log entry names the local supplier ID, while the result carries only the error
            // message.
            ex2.LogException("", $"Error while posting supplier {supplier.ID}");
            result.AddFailed(supplier, ex2.Message);
        }

        return result;
    }
}
