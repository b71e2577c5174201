/*
 * Posts purchase orders to MYOB AccountRight as service purchase orders. BeforePost narrows the
 * data model to the purchase order table plus its item and supplier relation tables, sets the
 * columns Process reads, and then runs the script's BeforePost hook. Process loads an existing
 * MYOB order (found through PostedReference) or creates a new one, and maps the supplier. It then
 * resolves a GL account and tax code for each line, runs a script hook for each line and for the
 * order, saves, and writes the returned UID back to PostedReference. Most failures mark only the
 * one PO as failed and move on, while resolved suppliers, GL codes and tax codes are added to the
 * result as fragments.
 */
using System;
using System.Linq;
using Selnoto.Classes;
using ObmeLor.Core;
using ObmeLor.Core.Postable;
using ObmeLor.Poster.MYOB;
using ObmeLor.Scripting;

namespace PRS.Shared.Posters.MYOB
{
    public class PurchaseOrderMYOBPoster : IMYOBPoster<PurchaseOrder, PurchaseOrderMYOBPosterSettings>
    {
        public ScriptDocument? Script { get; set; }
        /// <summary>
        /// Process dereferences ConnectionData with the null-forgiving operator, so it must be
        /// assigned before Process runs, and GlobalSettings must be too whenever a PO's supplier is
        /// present in the supplier table.
        /// </summary>
        public MYOBConnectionData? ConnectionData { get; set; }
        public PurchaseOrderMYOBPosterSettings? Settings { get; set; }
        public MYOBGlobalPosterSettings? GlobalSettings { get; set; }

        public bool BeforePost(IDataModel<PurchaseOrder> model)
        {
            // Every table's default flag is cleared first, so that afterwards only the three
            // tables set below are marked default.
            foreach (var (s, table) in model.ModelTables)
            {
                // Set Each table to not be the default
                table.IsDefault = false;
            }
            
            // Set the purchase order table to be the default
            model.SetIsDefault<PurchaseOrder>(true);
            model.SetColumns<PurchaseOrder>(RequiredPurchaseOrderColumns());
            // The relation names given here must match the names Process later passes to GetTable,
            // or Process would read different tables.
            model.SetIsDefault<PurchaseOrderItem>(true, "PurchaseOrder_PurchaseOrderItem");
            model.SetColumns<PurchaseOrderItem>(RequiredPurchaseOrderItemColumns(), "PurchaseOrder_PurchaseOrderItem");
            model.SetIsDefault<Supplier>(true, "PurchaseOrder_Supplier");
            model.SetColumns<Supplier>(RequiredSupplierColumns(), "PurchaseOrder_Supplier");
            

            // The script runs after the defaults and columns are set, so it can change them
            // further; the method returns true whatever the script does.
            Script?.Execute("Module", nameof(BeforePost), new[] { model });
            
            return true;
        }

        private Result<Exception> ProcessPurchaseOrder(IDataModel<PurchaseOrder> model, PurchaseOrder po, global::MYOB.AccountRight.SDK.Contracts.Version2.Purchase.ServicePurchaseOrder? myobPO)
        {
            // Hands this method's name and arguments to MYOBPosterUtils.WrapScript; the default
            // script declares a Module method of the same name and argument order, and Process
            // fails the PO when the returned Result is a failure.
            return MYOBPosterUtils.WrapScript(this, nameof(ProcessPurchaseOrder), model, po, myobPO);
        }

        private Result<Exception> ProcessPurchaseOrderItem(IDataModel<PurchaseOrder> model, PurchaseOrderItem poItem, global::MYOB.AccountRight.SDK.Contracts.Version2.Purchase.ServicePurchaseOrderLine? myobPOItem)
        {
            return MYOBPosterUtils.WrapScript(this, nameof(ProcessPurchaseOrderItem), model, poItem, myobPOItem);
        }

        private static Columns<PurchaseOrder> RequiredPurchaseOrderColumns()
        {
            // Supplier.ID is used to look up the supplier dictionary, and PostedReference decides
            // between updating an existing MYOB order and creating a new one.
            return Columns.None<PurchaseOrder>()
                .Add(x => x.ID)
                .Add(x => x.PostedReference)
                .Add(x => x.IssuedDate)
                .Add(x => x.PONumber)
                .Add(x => x.Supplier.ID)
                .Add(x => x.Description);
        }

        private static Columns<PurchaseOrderItem> RequiredPurchaseOrderItemColumns()
        {
            // PurchaseOrder.ID groups lines under their order, and each Code and PostedReference
            // pair lets a GL code or tax code be resolved to a MYOB UID.
            return Columns.None<PurchaseOrderItem>()
                .Add(x => x.ID)
                .Add(x => x.PurchaseOrder.ID)
                .Add(x => x.Description)
                .Add(x => x.IncTax)
                .Add(x => x.PurchaseGL.ID)
                .Add(x => x.PurchaseGL.Code)
                .Add(x => x.PurchaseGL.PostedReference)
                .Add(x => x.TaxCode.ID)
                .Add(x => x.TaxCode.Code)
                .Add(x => x.TaxCode.PostedReference);
        }
        
        private static Columns<Supplier> RequiredSupplierColumns()
        {
            // Reuses the supplier poster's column list so MapSupplier receives the supplier fields
            // it reads.
            return SupplierMYOBPoster.RequiredColumns();
        }
        
        public IPostResult<PurchaseOrder> Process(IDataModel<PurchaseOrder> model)
        {
            var result = new PostResult<PurchaseOrder>();

            // One service object is created per call and shared by every PO for both Get and Save.
            var pos = new global::MYOB.AccountRight.SDK.Services.Purchase.ServicePurchaseOrderService(ConnectionData!.Configuration, null, ConnectionData!.AuthKey);

            // Read POs
            var purchaseOrders = model.GetTable<PurchaseOrder>().ToArray<PurchaseOrder>();

            // This check throws instead of calling AddFailed, so a single unissued PO stops the
            // whole batch before any PO is sent.
            if (purchaseOrders.Any(x=>x.IssuedDate.IsEmpty()))
                throw new PostFailedMessageException("We can't process unissued purchase orders; please set [IssuedDate] for all purchase orders before processing.");
            
            // Read PurchaseOrderItems and group them by PO
            var purchaseOrderItems = model.GetTable<PurchaseOrderItem>("PurchaseOrder_PurchaseOrderItem").ToObjects<PurchaseOrderItem>()
                .GroupBy(x => x.PurchaseOrder.ID).ToDictionary(x => x.Key, x => x.ToArray());
            // Keyed by supplier ID; each supplier must appear only once in the relation table,
            // since ToDictionary throws on a repeated key.
            var suppliers = model.GetTable<Supplier>("PurchaseOrder_Supplier").ToObjects<Supplier>().ToDictionary(x => x.ID);

            foreach (var po in purchaseOrders)
            {
                global::MYOB.AccountRight.SDK.Contracts.Version2.Purchase.ServicePurchaseOrder? myobPO; 
                bool isNew;
                // A PostedReference that parses as a GUID marks a previously posted PO, whose MYOB
                // order is fetched and updated; an empty or non-GUID value creates a new order. If
                // the fetch fails, the PO fails and no new order is created in its place.
                if (Guid.TryParse(po.PostedReference,out var id))
                {
                    var getResult = MYOBPosterUtils.Get<global::MYOB.AccountRight.SDK.Contracts.Version2.Purchase.ServicePurchaseOrder>(pos, ConnectionData!, id);
                    if (!getResult.Get(out myobPO, out var ex))
                    {
                        CoreUtils.LogException("",ex, $"Failed to find Purchase Order in MYOB with id {id}");
                        result.AddFailed(po,$"Failed to find Purchase Order in MYOB with id {id}: {ex.Message}");
                        continue;
                    }
                    isNew = false;
                }
                else
                {
                    myobPO = new global::MYOB.AccountRight.SDK.Contracts.Version2.Purchase.ServicePurchaseOrder();
                    isNew = true;
                }

                // The PO number is cut to at most 13 characters, and the comment to at most 2000.
                myobPO.Number = CoreUtils.Truncate(po.PONumber,13);
                myobPO.Date = po.IssuedDate;

                // Have a look at the supplier/customer
                if (suppliers.TryGetValue(po.Supplier.ID, out var supplier))
                {
                    // Map the supplier so they exist / are up to date
                    var mapResult = SupplierMYOBPoster.MapSupplier(ConnectionData!, supplier, GlobalSettings!);
                    // A supplier mapping failure fails this PO; a PO whose supplier is missing
                    // from the dictionary keeps whatever supplier link its MYOB order already had.
                    if (!mapResult.Get(out var supplierUID, out var ex))
                    {
                        CoreUtils.LogException("",ex, $"Error while posting purchase order {po.ID}");
                        result.AddFailed(po, ex.Message);
                        continue;
                    }
                    myobPO.Supplier ??= new global::MYOB.AccountRight.SDK.Contracts.Version2.Contact.SupplierLink();
                    myobPO.Supplier.UID = supplierUID;
                    
                    // Add the supplier to the success queue
                    result.AddFragment(supplier, supplier.PostedStatus);
                }
                // Is tax inclusive
                myobPO.IsTaxInclusive = true;
                // Tax-inclusive is set to match line totals, which are taken from IncTax.
                myobPO.IsReportable = true;
                // The default freight tax code is set only on new orders, so an existing order
                // keeps its freight tax code.
                if (isNew)
                {
                    var taxCodeResult = MYOBPosterUtils.GetDefaultTaxCode(this);
                    if (!taxCodeResult.Get(out var taxcode, out var ex))
                    {
                        result.AddFailed(po, ex.Message);
                        continue;
                    }

                    myobPO.FreightTaxCode ??= new global::MYOB.AccountRight.SDK.Contracts.Version2.GeneralLedger.TaxCodeLink();
                    myobPO.FreightTaxCode.UID = taxcode;
                }
                
                // Set misc fields
                myobPO.Comment = CoreUtils.Truncate(po.Description,2000);
                // A PO with no items gets an empty Lines array, which replaces any lines an
                // existing MYOB order had.
                if (purchaseOrderItems.TryGetValue(po.ID, out var items))
                {
                    var myobItems = new global::MYOB.AccountRight.SDK.Contracts.Version2.Purchase.ServicePurchaseOrderLine[items.Length];
                    // Set servicePurchaseOrderLines
                    String? error = null;
                    // Any break leaves error set, so the partly filled line array is discarded and
                    // the whole PO is failed.
                    for (int i = 0; i < items.Length; i++)
                    {
                        var poi = items[i];
                        var servicePurchaseOrderLine = new global::MYOB.AccountRight.SDK.Contracts.Version2.Purchase.ServicePurchaseOrderLine();
                        servicePurchaseOrderLine.Type = global::MYOB.AccountRight.SDK.Contracts.Version2.Sale.OrderLineType.Transaction;
                        servicePurchaseOrderLine.Description = CoreUtils.Truncate(poi.Description, 1000);

                        if (poi.PurchaseGL.ID == Guid.Empty)
                        {
                            error = "Not all lines have a PurchaseGL code set.";
                            break;
                        }
                        
                        // When the GL code has no GUID PostedReference, the account is looked up
                        // by code; on success a GLCode fragment records the UID, so it can be
                        // stored as the GL code's PostedReference.
                        if (!Guid.TryParse(poi.PurchaseGL.PostedReference, out Guid accountUID))
                        {
                            var acResult = AccountMYOBUtils.GetAccount(ConnectionData!, poi.PurchaseGL.Code);
                            if (acResult.Get(out accountUID, out var ex))
                            {
                                result.AddFragment(new GLCode(){PostedReference = accountUID.ToString()}.SetID(poi.PurchaseGL.ID));
                            }
                            else
                            {
                                CoreUtils.LogException("",ex);
                                error = ex.Message;
                                break;
                            }
                        }
                        
                        servicePurchaseOrderLine.Account ??= new global::MYOB.AccountRight.SDK.Contracts.Version2.GeneralLedger.AccountLink();
                        servicePurchaseOrderLine.Account.UID = accountUID;
                        
                        // Rounded to two decimals with Math.Round's default to-even rule: for
                        // example, 12.345 becomes 12.34 and 12.355 becomes 12.36.
                        servicePurchaseOrderLine.Total = Math.Round(Convert.ToDecimal(poi.IncTax),2);
                        servicePurchaseOrderLine.TotalForeign = 0;
                        if (poi.TaxCode.ID == Guid.Empty)
                        {
                            error = "Not all lines have a TaxCode set.";
                            break;
                        }
                        
                        // The tax code is looked up by code when it has no GUID reference; both a
                        // failed lookup and an empty UID fail the PO, and a success is recorded as
                        // a TaxCode fragment.
                        if (!Guid.TryParse(poi.TaxCode.PostedReference, out Guid taxcodeUID))
                        {
                            if(!MYOBPosterUtils.GetUID<global::MYOB.AccountRight.SDK.Services.GeneralLedger.TaxCodeService, global::MYOB.AccountRight.SDK.Contracts.Version2.GeneralLedger.TaxCode>(ConnectionData!, 
                                   Filter<global::MYOB.AccountRight.SDK.Contracts.Version2.GeneralLedger.TaxCode>
                                       .Where(x=>x.Code).IsEqualTo(poi.TaxCode.Code)).Get(out taxcodeUID, out var ex))
                            {
                                CoreUtils.LogException("",ex,$"Failed to find TaxCode in MYOB with code {poi.TaxCode.Code}");
                                error = $"Failed to find TaxCode in MYOB with code {poi.TaxCode.Code}: {ex.Message}";
                                break;
                            }
                            
                            if (taxcodeUID == Guid.Empty)
                            {
                                error = $"Failed to find TaxCode in MYOB with code {poi.TaxCode.Code}";
                                break;
                            }

                            result.AddFragment(new TaxCode(){PostedReference = taxcodeUID.ToString()}.SetID(poi.TaxCode.ID));
                        }
                        servicePurchaseOrderLine.TaxCode ??= new global::MYOB.AccountRight.SDK.Contracts.Version2.GeneralLedger.TaxCodeLink();
                        servicePurchaseOrderLine.TaxCode.UID = taxcodeUID;

                        // The line script runs after every field is filled in, so it can override
                        // any of them; a failure here fails the whole PO.
                        var scriptResult = ProcessPurchaseOrderItem(model, poi, servicePurchaseOrderLine);
                        if (!scriptResult.Get(out var ex2))
                        {
                            error = ex2.Message;
                            break;
                        }
                        
                        myobItems[i] = servicePurchaseOrderLine;
                    }

                    if (error != null)
                    {
                        result.AddFailed(po, error);
                        continue;
                    }
                    // Lines are attached only when every item converted without error.
                    myobPO.Lines = myobItems;
                }
                else
                {
                    myobPO.Lines = Array.Empty<global::MYOB.AccountRight.SDK.Contracts.Version2.Purchase.ServicePurchaseOrderLine>();
                }

                // The order-level script runs after the lines are attached, so it sees the
                // complete MYOB order just before it is saved.
                var scriptResult2 = ProcessPurchaseOrder(model, po, myobPO);
                if (!scriptResult2.Get(out var ex3))
                {
                    result.AddFailed(po, ex3.Message);
                    continue;
                }
                
                // Save the PO
                var saveResult = MYOBPosterUtils.Save(pos, ConnectionData!,myobPO);
                if (saveResult.Get(out var servicePurchaseOrder, out var ex4))
                {
                    // Storing the returned UID makes the next post of this PO update the same MYOB
                    // order instead of creating a duplicate.
                    po.PostedReference = servicePurchaseOrder.UID.ToString()!;
                    result.AddSuccess(po);
                }
                else
                {
                    CoreUtils.LogException("",ex4, $"Error while posting purchase order {po.ID}");
                    result.AddFailed(po, ex4.Message);
                }
            }

            return result;
        }
    }
}
