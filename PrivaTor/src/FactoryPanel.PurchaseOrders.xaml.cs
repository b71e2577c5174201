/*
 * Turns factory kanbans into a treatment purchase order, together with its items and a delivery.
 * DoCreatePurchaseOrder loads treatments for the chosen packets and lets the user pick some in a
 * dialog. It then fetches prices, the product and job styles in one batched query and saves the
 * order. Next it saves the items, with images taken from packet drawings by
 * AssignItemImagesFromPacketDrawings, then the packets linked back to their items, then the
 * delivery. Finally it prints barcodes and opens the delivery for editing. Each save comes after
 * the one whose IDs it references.
 */
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using ObmeLor.WPF;
using Syncfusion.Pdf;
using Syncfusion.Pdf.Parsing;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection.PortableExecutable;
using System.Runtime.InteropServices.JavaScript;
using System.Text;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using Document = ObmeLor.Core.Document;
using MessageBox = System.Windows.MessageBox;

namespace PrivaTor
{
    public partial class FactoryPanel : UserControl, IPanel<ManufacturingPacket>
    {
        /// <summary>
        /// Runs the whole purchase flow. Nothing is saved if the dialog is cancelled, but later
        /// failures can leave earlier records already saved.
        /// </summary>
        private void DoCreatePurchaseOrder(PanelAction obj)
        {
            
            // Kanbans with the QA colour are excluded, and every remaining kanban ID must parse as
            // a Guid or Guid.Parse throws.
            var serials = Kanbans.Where(x => !x.ColorKey.Equals(QA_COLOR)).Select(x => Guid.Parse(x.ID)).ToArray();
            
            // Job, packet and product columns are loaded here because the dialog, the description
            // grouping and the item text all read them later.
            var treatments = Client.Query<ManufacturingTreatment>(
                Filter<ManufacturingTreatment>.Where(x => x.Packet.ID).InList(serials),
                Columns<ManufacturingTreatment>.None()
                    .Add(x => x.ID)
                    .Add(x => x.Parameter)
                    .Add(x => x.Product.ID)
                    .Add(x => x.Product.Code)
                    .Add(x => x.Product.Name)
                    .Add(x => x.Packet.ID)
                    .Add(x => x.Packet.Setout.Job.ID)
                    .Add(x => x.Packet.Setout.Job.JobNumber)
                    .Add(x => x.Packet.Setout.Job.Name)
                    .Add(x => x.Packet.Serial)
                    .Add(x => x.Packet.Title)
                    .Add(x => x.Packet.Quantity)
            );

            // The dialog also supplies the chosen supplier and treatment product that drive the
            // pricing queries below.
            var window = new ManufacturingTreatmentWindow(treatments);
            // ShowDialog returns a nullable bool, so both false and null count as a cancel.
            if (window.ShowDialog() != true) return; // User Cancelled

            Progress.Show("Creating Purchase Order");

            // The loaded settings supply only the default purchase order category.
            var config = new ObmeLor.Configuration.GlobalConfiguration<TreatmentPOSettings>().Load();

            var selected = window.Selected.Select(x => x.ToObject<ManufacturingTreatment>()).ToArray();

            // Distinct job IDs limit the JobStyle query to the jobs actually selected.
            var jobs = selected.Select(x => x.Packet.Setout.Job.ID).Distinct().ToArray();

            var mq = new MultiQuery();

            // Supplier prices for the chosen product and supplier; a row with an empty Job.ID is
            // the supplier's default rate, and other rows are job-specific.
            mq.Add<SupplierProduct>(Filter<SupplierProduct>
                    .Where(x => x.Product.ID).IsEqualTo(window.ProductID)
                    .And(x => x.Supplier.ID).IsEqualTo(window.SupplierID),
                Columns<SupplierProduct>.None()
                    .Add(x => x.Job.ID)
                    .Add(x => x.CostPrice)
                    .Add(x => x.Product.NettCost)
                );
            mq.Add<Product>(Filter<Product>
                    .Where(x => x.ID).IsEqualTo(window.ProductID),
                LookupFactory.DefineLookupColumns<PurchaseOrderItem, Product, ProductLink>(x => x.Product)
                    .Add(x => x.NettCost));
            // Only styles linked to the chosen treatment product through ProductStyle are
            // returned, via a subquery on the style ID.
            mq.Add<JobStyle>(Filter<JobStyle>
                    .Where(x => x.Job.ID).InList(jobs)
                    .And(x => x.Style.ID).InQuery<JobStyle, Guid, ProductStyle>(
                        Filter<ProductStyle>
                            .Where(x => x.ManufacturingTreatmentProduct.ID).IsEqualTo(window.ProductID),
                        x => x.ID),
                Columns<JobStyle>.None()
                    .Add(x => x.Job.ID)
                    .Add(x => x.Style.Code)
                    .Add(x => x.Style.Description));

            // All three queries run together here, and their tables are read only after this call.
            mq.Query();

            var supprods = mq.Get<SupplierProduct>().Rows.Select(x => x.ToObject<SupplierProduct>()).ToArray();
            var supprice = supprods.FirstOrDefault(x => x.Job.ID.Equals(Guid.Empty));
            var product = mq.Get<Product>().Rows.FirstOrDefault()?.ToObject<Product>();
            var jobStyles = mq.Get<JobStyle>().ToObjects<JobStyle>().ToArray();
            
            // The fallback cost is the supplier default rate, else the product nett cost, else 0.
            var stdcost = supprice is not null ? supprice.CostPrice : product?.NettCost ?? 0.0;
            
            // Builds one description line per job. For example, a job with a job-specific supplier
            // price of 4.5 ends with "Job price: " and 4.50 in the current culture's currency
            // format.
            var description = selected.GroupBy(x => x.Packet.Setout.Job.ID).Select(g =>
            {
                var job = g.First().Packet.Setout.Job;
                
                var styles = jobStyles.Where(x => x.Job.ID == job.ID).ToArray();
                // The type lists the job's matching styles as "code - description"; if there are
                // none, it uses the product code and name.
                string type = styles.Length > 0 ? string.Join(", ", styles.Select(x => x.Style.Code+" - "+x.Style.Description)) : product?.Code + " - " + product?.Name;
                
                var jobsupp = supprods.FirstOrDefault(x => x.Job.ID == job.ID);
                // The price source is chosen per job, from a job-specific supplier price, then the
                // default rate, then the product cost.
                var (rate, label) = jobsupp is not null ? (jobsupp.CostPrice, "Job price") : supprice is not null ? (supprice.CostPrice, "Default rate") : (stdcost, "Product cost");
                
                return $"{type} | {job.JobNumber} - {job.Name} | {label}: {rate:C2}";
            });

            var order = new PurchaseOrder();

            order.Supplier.ID = window.SupplierID;
            order.Supplier.Name = window.SupplierName;
            
            order.RaisedBy.ID = App.EmployeeID;
            order.IssuedBy.ID = App.EmployeeID;
            
            order.IssuedDate = DateTime.Today;
            // Due one week from the issue date.
            order.DueDate = DateTime.Today.AddDays(7);
            
            order.Category.CopyFrom(config.DefaultTreatmentPurchaseOrderCategory);
            order.Description = string.Join("\n", description);
            
            order.Notes = [ $"Materials Processing Request raised by {App.EmployeeName} from Factory Floor" ];
            
            // The order is saved before any item is built, because every item references order.ID.
            Client.Save(order, $"Materials Processing Request raised by {App.EmployeeName} from Factory Floor");
            
            Progress.SetMessage("Processing Order");
            
            var items = new List<PurchaseOrderItem>();
            var packets = new List<ManufacturingPacket>();
            
            foreach (var row in window.Selected)
            {
                var treatment = row.ToObject<ManufacturingTreatment>();
                
                // The packet comes from the panel's loaded Packets collection, not from the query
                // result, so the item and the later packet save use that instance.
                var packet = Packets[treatment.Packet.ID];
                packets.Add(packet);
                
                var item = new PurchaseOrderItem();

                item.PurchaseOrder.ID = order.ID;
                
                item.Job.ID = treatment.Packet.Setout.Job.ID;
                item.Packet.ID = packet.ID;
                
                item.Product.ID = window.ProductID;

                if (product is not null)
                    item.Product.Synchronise(product);
                
                item.Qty = packet.BarcodeQty;
                // A zero parameter becomes a length of 1.0, so the cost below is not multiplied
                // down to zero.
                item.Dimensions.Length = treatment.Parameter == 0 ? 1.0 : treatment.Parameter;

                // Only a job-specific supplier price overrides stdcost, which already holds the
                // default rate when there is one, so items price the same way as the description
                // lines.
                var supprod = supprods.FirstOrDefault(x => x.Job.ID.Equals(item.Job.ID));
                
                // The rate is scaled by the line length (the treatment parameter, or 1.0 when it is
                // zero). For example, a rate of 3.00 with a parameter of 2.5 gives a cost of 7.50.
                item.Cost = (supprod is not null ? supprod.CostPrice : stdcost) * item.Dimensions.Length;

                var lines = new List<string>();
                // This first line is later copied into the delivery notes as the item summary, so
                // its format matters there.
                lines.Add($"{packet.BarcodeQty} x {packet.Serial} - {packet.Title}");
                // Height is reported as the overall length, and the "0.##" format drops trailing
                // zeros.
                if (packet.Height > 0.0) lines.Add($"Overall Length - {packet.Height:0.##}mm");
                
                var dimensions = new List<string>();

                if (packet.Height > 0.0) dimensions.Add( $"H:{packet.Height:F2}mm");
                if (packet.Width > 0.0) dimensions.Add( $"W:{packet.Width:F2}mm");
                if (packet.Length > 0.0) dimensions.Add( $"L:{packet.Length:F2}mm");
                
                // The parameter is always listed with four decimals, even when it is zero.
                dimensions.Add( $"Param:{treatment.Parameter:F4}");
                                
                if (dimensions.Any())
                    lines.Add($"Dimensions: {string.Join(" ", dimensions)}");

                lines.Add("Treatment: " + treatment.Product.Code + ": " + treatment.Product.Name);
                
                item.Description = string.Join("\n", lines);
                
                items.Add(item);
            }

            Progress.SetMessage("Converting Drawings");
            // Images are attached before the items are saved, so ItemImage is stored with them.
            AssignItemImagesFromPacketDrawings(items);
            
            Client.Save(items, "Created by Factory Floor Purchase");
            
            Progress.SetMessage("Updating Packets");

            // Runs after the items are saved, so each packet takes its saved item's ID; items
            // whose packet is not found are skipped.
            foreach (var orderItem in items)
            {
                var packet = packets.FirstOrDefault(x => x.ID == orderItem.Packet.ID);
                if (packet is not null)
                    packet.OrderItem.ID = orderItem.ID;
            }
            
            // Saving the packets persists their new OrderItem links.
            Client.Save(packets, "");
            
            Progress.SetMessage("Creating Delivery");

            var delivery = new Delivery();

            delivery.Date = DateTime.Today;
            delivery.Due = DateTime.Today;
            
            delivery.Employee.ID = App.EmployeeID;
            
            var notes = new StringBuilder();
            
            notes.Append("Serial # ");
            notes.AppendLine();
            notes.AppendLine();
            // Each item contributes its first description line, plus "(xN)" when Qty is above 1.
            // For example, Qty 3 with the line "3 x S1 - Frame" gives "3 x S1 - Frame (x3)".
            delivery.Notes = $"Delivery of Items for processing to {order.Supplier.Name}\n" +
                             $"Order #{order.PONumber} (raised on {delivery.Date:dd MMM yy} by {App.EmployeeName})\n" +
                                $"Items: {string.Join(", ", items.Select(x => $"{x.Description.Split('\n').FirstOrDefault()}{(x.Qty > 1 ? " (x" + x.Qty.ToString("F0") + ")" : "")}"))}";
            
            Client.Save(delivery, "Created by Factory Floor Purchase");

            // The progress display is closed before printing and the message box, which may need
            // user input.
            Progress.Close();
            
            PrintDeliveryBarcode(delivery, order);

            PrintOrderItemBarcodes(delivery, order);
            
            MessageWindow.ShowMessage("All Done", "Success");

            // Reopens the saved delivery for editing, then refreshes the panel so the changed
            // packets show up.
            ViewDelivery(delivery.ID);

            Refresh();
        }

        /// <summary>
        /// Reloads the delivery with the columns its editor needs and opens it in an editor grid.
        /// It returns quietly if no delivery is found.
        /// </summary>
        private void ViewDelivery(Guid deliveryId)
        {
            var cols = DynamicGridUtils.LoadEditorColumns<Delivery>(Columns<Delivery>.None());
            var delivery = Client.Query<Delivery>(
                Filter<Delivery>.Where(x => x.ID).IsEqualTo(deliveryId),
                cols
            ).ToObjects<Delivery>().FirstOrDefault();
            
            if (delivery is null) return;

            var grid = new DynamicDataGrid<Delivery>();
            grid.EditItems(new[] { delivery });
        }
        
        /// <summary>
        /// Gives each order item an image made from its packet's drawing. Packets are mapped to
        /// drawings, the drawing bytes are fetched, and each drawing is converted once and shared
        /// among items. Only the ItemImage fields are set here; saving is left to the caller.
        /// </summary>
        private void AssignItemImagesFromPacketDrawings(List<PurchaseOrderItem> orderItems)
        {
            var packetIds = orderItems.Select(x => x.Packet.ID).Where(x => x != Guid.Empty).Distinct()
                .ToArray();
            
            // With no packet IDs, no queries are made.
            if (packetIds.Length == 0) return;
            
            var packetDocInfo = new Dictionary<Guid, System.Tuple<Guid, string>>();
            
            foreach (var packet in Client.Query<ManufacturingPacket>(
                Filter<ManufacturingPacket>.Where(x => x.ID).InList(packetIds),
                Columns<ManufacturingPacket>.None()
                    .Add(x => x.ID)
                    .Add(x => x.Drawing.ID)
                    .Add(x => x.Drawing.FileName)
            ).Rows)
            {
                var packetId = packet.Get<ManufacturingPacket, Guid>(x => x.ID);
                var docId = packet.Get<ManufacturingPacket, Guid>(x => x.Drawing.ID);
                var fileName = packet.Get<ManufacturingPacket, string>(x => x.Drawing.FileName);
                
                // Packets without a drawing are left out, so their items get no image.
                if (docId != Guid.Empty)
                    packetDocInfo[packetId] = new System.Tuple<Guid, string>(docId, fileName);
            }
            
            if (packetDocInfo.Count == 0) return;
            
            // Several packets can share a drawing, so each document's data is fetched only once.
            var uniqueDocIds = packetDocInfo.Values.Select(x => x.Item1).Distinct().ToArray();
            
            var documentData = new Dictionary<Guid, byte[]>();

            foreach (var doc in Client.Query<Document>(
                Filter<Document>.Where(x => x.ID).InList(uniqueDocIds),
                Columns<Document>.None()
                    .Add(x => x.ID)
                    .Add(x => x.Data)
            ).Rows)
            {
                var docId = doc.Get<Document, Guid>(x => x.ID);
                var data = doc.Get<Document, byte[]>(x => x.Data);
                
                // Documents with null or empty data are dropped, and items that use them are
                // skipped below.
                if (data is not null && data.Any())
                    documentData[docId] = data;
                
            }
            
            // Maps a source document ID to its created image document's ID and file name. A
            // conversion that returns null is not cached, so it is tried again for each item that
            // uses that drawing.
            var createdDocCache = new Dictionary<Guid, System.Tuple<Guid, string>>();
            
            foreach (var orderItem in orderItems)
            {
                if (!packetDocInfo.TryGetValue(orderItem.Packet.ID, out var docInfo)) continue;
                
                if (!createdDocCache.TryGetValue(docInfo.Item1, out var imageDoc))
                {
                    if (!documentData.TryGetValue(docInfo.Item1, out var pdfData)) continue;
                    
                    // Converts the PDF bytes, using the drawing's file name, and returns the new
                    // document's ID and file name, or null on failure.
                    imageDoc = CreateImageDocumentFromPdf(pdfData, docInfo.Item2);
                    
                    if (imageDoc is null) continue;
                    
                    createdDocCache[docInfo.Item1] = imageDoc;
                }
                
                // Only the image document's ID and file name are set on the item's link.
                orderItem.ItemImage.ID = imageDoc.Item1;
                orderItem.ItemImage.FileName = imageDoc.Item2;
            }
        }
    }
}
