/*
 * Handles receival documents in three steps that share state on the extraction result and on this
 * handler. EnrichAsync finds the referenced purchase order and maps the delivery lines to its
 * items. Build then turns the mapped lines into PurchaseOrderItem rows and records the mismatched
 * quantities in _redRows. OnAfterLoad shows a warning dialog once and colours those rows in the
 * editor's item grid. Build must run before OnAfterLoad for the highlighting to match the current
 * document.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Selnoto.Classes;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using PrivaTor.Panels.DataEntry.AI;
using PrivaTor.Panels.DataEntry.AI.Mappers;
using PrivaTor.Panels.DataEntry.Grids;


namespace PrivaTor.Panels.DataEntry.Handlers
{
    public class ReceivalDocumentHandler : DataEntryDocumentHandler
    {
        public override string ExtractionType => "Receival";
        public override Type ChildEntityType => typeof(PurchaseOrderItem);


        /// <summary>
        /// Picks the first tag whose AppliesTo contains "PurchaseOrder" and whose name contains
        /// "Receival" in any letter case, or null if no tag matches.
        /// </summary>
        public override DataEntryTag ResolveTag(IEnumerable<DataEntryTag> tags)
            => tags.FirstOrDefault(t => t.AppliesTo.Contains("PurchaseOrder") && t.Name.Contains("Receival", StringComparison.OrdinalIgnoreCase));


        public override Guid? ResolveEntityId(DocumentExtractionResult extraction)
        {
            var receival = extraction as ReceivalDocumentExtractionResult;
            // Other result types, and receivals whose purchase order was not found, yield null.
            return receival is { POFound: true } ? receival.PurchaseOrderId : null;
        }

        public override async Task EnrichAsync(DocumentExtractionResult extraction, CancellationToken ct)
        {
            var receival = extraction as ReceivalDocumentExtractionResult;
            if (receival == null) return;

            // POReferenced is recorded before the lookup, so OnAfterLoad can tell a document with
            // no number apart from a number that matched no order.
            receival.POReferenced = !string.IsNullOrWhiteSpace(receival.PONumber);
            if (!receival.POReferenced) return;

            var poResult = PurchaseOrderFinder.Find(receival.PONumber!, false);
            if (poResult == null)
            {
                // Mappings stays unset on this path, so Build returns null for this document.
                receival.POFound = false;
                Logger.Send(ObmeLor.Core.LogType.Warning, "", $"ReceivalDocumentHandler: PO '{receival.PONumber}' not found in database.");
                return;
            }

            receival.POFound = true;
            receival.PurchaseOrderId = poResult.Id;
            receival.PoItems = poResult.AllItems;

            // If either the delivery lines or the order's items are empty, no mapping is attempted
            // and Mappings stays null.
            if (receival.Items.Count > 0 && poResult.AllItems.Count > 0)
                receival.Mappings = await new ReceivalLineMapper(receival.Items, poResult.AllItems).MapAsync(ct);
        }

        public override CoreTable Build(DocumentExtractionResult extraction)
        {
            var receival = extraction as ReceivalDocumentExtractionResult;
            if (receival == null) return null;
            if (!receival.POFound || receival.Mappings == null || receival.Mappings.Count == 0) return null;

            // Populate highlight set — rows whose PO item qty mismatches the delivery qty
            _redRows = new HashSet<Guid>();
            foreach (var mapping in receival.Mappings)
                if (mapping.PoItemId != null && !mapping.NotInPO && !mapping.QuantityMatches)
                    _redRows.Add(mapping.PoItemId.Value);

            var table = new CoreTable();
            table.AddColumn<Guid>("ID");
            table.AddColumn<Guid>("PurchaseOrder.ID");
            table.AddColumn<string>("Description");
            table.AddColumn<double>("Qty");
            table.AddColumn<DateTime>("ReceivedDate");
            table.AddColumn<Guid>("Product.ID");
            table.AddColumn<string>("Product.Code");
            table.AddColumn<string>("Product.Name");
            table.AddColumn<string>("Dimensions.UnitSize");

            foreach (var mapping in receival.Mappings)
            {
                // Unmatched delivery lines get no row here; BuildAlertMessage lists them instead.
                if (mapping.PoItemId == null || mapping.NotInPO) continue;

                // A mapping that points at an ID missing from PoItems is skipped. Its ID may still
                // be in _redRows, but no row will carry it.
                var poItem = receival.PoItems.FirstOrDefault(p => p.Id == mapping.PoItemId.Value);
                if (poItem == null) continue;

                var row = table.NewRow(false);
                row.Set<PurchaseOrderItem, Guid>(x => x.ID, poItem.Id);
                row.Set<PurchaseOrderItem, Guid>(x => x.PurchaseOrder.ID, receival.PurchaseOrderId);
                // Optional fields are set only when they have a value, so a blank description, a
                // zero Qty or an empty product ID stay at the row's default.
                if (!string.IsNullOrWhiteSpace(poItem.Description))
                    row.Set<PurchaseOrderItem, string>(x => x.Description, poItem.Description);
                if (poItem.Qty != 0)
                    row.Set<PurchaseOrderItem, double>(x => x.Qty, poItem.Qty);
                row.Set<PurchaseOrderItem, DateTime>(x => x.ReceivedDate, poItem.ReceivedDate);
                if (poItem.ProductId != Guid.Empty)
                    row.Set<PurchaseOrderItem, Guid>(x => x.Product.ID, poItem.ProductId);
                if (!string.IsNullOrWhiteSpace(poItem.ProductCode))
                    row.Set<PurchaseOrderItem, string>(x => x.Product.Code, poItem.ProductCode);
                if (!string.IsNullOrWhiteSpace(poItem.ProductName))
                    row.Set<PurchaseOrderItem, string>(x => x.Product.Name, poItem.ProductName);
                if (!string.IsNullOrWhiteSpace(poItem.UnitSize))
                    row.Set<PurchaseOrderItem, string>(x => x.Dimensions.UnitSize, poItem.UnitSize);

                table.Rows.Add(row);
            }

            // Returns null when no mapping produced a row, for example when every delivery line is
            // marked NotInPO.
            return table.Rows.Count > 0 ? table : null;
        }

        public override void OnAfterLoad(DocumentExtractionResult extraction, IDynamicEditorForm editor)
        {
            var receival = extraction as ReceivalDocumentExtractionResult;
            if (receival == null) return;

            // Alert dialog (once only)
            if (!receival.AlertShown)
            {
                // The flag lives on the extraction result, so loading the same result again does
                // not repeat the dialog, while the highlighting below is applied on every load.
                receival.AlertShown = true;

                // The checks run in order: no PO number read, then number not found, then
                // line-level warnings, so each load shows at most one dialog.
                if (!receival.POReferenced)
                {
                    MessageBox.Show("Could not read a Purchase Order Number from this document.\n\nItems could not be automatically matched to a Purchase Order.",
                        "Purchase Order Number Not Found", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                else if (!receival.POFound)
                {
                    MessageBox.Show($"Purchase Order '{receival.PONumber}' was not found in the PRS system.\n\nItems could not be automatically matched.",
                        "Purchase Order Not Found", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                else if (receival.Mappings != null)
                {
                    var msg = BuildAlertMessage(receival);
                    if (msg != null)
                        MessageBox.Show(msg, "Receival Import Warnings", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }

            // Apply red highlight style to mismatched qty rows
            if (_redRows.Count > 0 && editor.Pages.TryGetPage<DynamicOneToManyGrid<PurchaseOrder, PurchaseOrderItem>>(out var poGrid))
            {
                // The handler reads _redRows each time a row is styled, so a later Build changes
                // which rows turn red.
                poGrid.OnGetRowStyle = (row, style) =>
                {
                    var id = row.Get<PurchaseOrderItem, Guid>(x => x.ID, true);
                    if (!_redRows.Contains(id)) return style;
                    // Only flagged rows get a new style, built from the base style with a red
                    // background. All other rows keep the style they were given.
                    var customStyle = new DynamicGridRowStyle(style);
                    customStyle.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.IndianRed);
                    return customStyle;
                };
                // The refresh makes rows that are already loaded pick up the new style.
                poGrid.Refresh(false, false);
            }
        }

        private HashSet<Guid> _redRows = new HashSet<Guid>();


        private static string BuildAlertMessage(ReceivalDocumentExtractionResult receival)
        {
            if (receival.Mappings == null || receival.Mappings.Count == 0) return null;

            var lines = new List<string>();

            var notInPO = receival.Mappings
                .Where(m => m.NotInPO)
                .Select(m =>
                {
                    var item = m.LineIndex < receival.Items.Count ? receival.Items[m.LineIndex] : null;
                    return item?.Description ?? $"Line {m.LineIndex + 1}";
                })
                .ToList();

            if (notInPO.Count > 0)
            {
                lines.Add("Items in delivery note NOT found in Purchase Order:");
                lines.AddRange(notInPO.Select(d => "  • " + d));
            }

            var mismatches = receival.Mappings
                .Where(m => m.PoItemId != null && !m.NotInPO && !m.QuantityMatches)
                .Select(m =>
                {
                    // Mismatches whose PO item is missing from PoItems return null here, and the
                    // Where below drops them.
                    var poItem = receival.PoItems.FirstOrDefault(p => p.Id == m.PoItemId!.Value);
                    if (poItem == null) return null;
                    var line = m.LineIndex < receival.Items.Count ? receival.Items[m.LineIndex] : null;
                    var name = !string.IsNullOrWhiteSpace(poItem.ProductName) ? poItem.ProductName : poItem.Description;
                    // The product name is used when present, otherwise the PO description. A
                    // missing delivery line reports quantity 0, giving for example "Bolt: Delivery
                    // qty 8, PO qty 10".
                    return $"{name}: Delivery qty {line?.Quantity ?? 0}, PO qty {poItem.Qty}";
                })
                .Where(s => s != null)
                .ToList();

            if (mismatches.Count > 0)
            {
                // A blank line separates the mismatch section from the not-in-PO section only when
                // both are present.
                if (lines.Count > 0) lines.Add(string.Empty);
                lines.Add("Quantity mismatches (highlighted red — please review before saving):");
                lines.AddRange(mismatches.Select(s => "  • " + s));
            }

            // Returns null when neither section has entries, so OnAfterLoad shows no dialog.
            return lines.Count > 0 ? string.Join("\n", lines) : null;
        }
    }
}
