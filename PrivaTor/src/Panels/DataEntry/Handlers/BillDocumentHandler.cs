/*
 * Carries an AI-extracted bill through data entry. EnrichAsync marks the extraction as a duplicate
 * when its bill number already exists, or looks up the referenced purchase order, derives a
 * payment date from the supplier's terms and maps bill lines to PO items. PreFill, Build and
 * BuildAlertMessage read the flags and mappings EnrichAsync sets; when they were never set, their
 * defaults send Build down the standalone path. PreFill copies header fields and a supplier onto
 * the Bill, and Build turns the lines into a CoreTable of BillLine rows. OnAfterLoad shows
 * warnings once, stores them as an issue note and paints rows red from the _redRows set that Build
 * fills.
 */
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using PrivaTor.Panels.DataEntry.AI;
using PrivaTor.Panels.DataEntry.AI.Mappers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;

namespace PrivaTor.Panels.DataEntry.Handlers
{
    public class BillDocumentHandler : DataEntryDocumentHandler
    {
        public override string                ExtractionType  => "Bill";
        public override Type                  ChildEntityType => typeof(BillLine);
        /// <summary>
        /// IDs of PO items whose rows are painted red. Build rebuilds the set and OnAfterLoad's
        /// row-style callback reads it, so the highlight follows the most recent PO-linked Build on
        /// this instance.
        /// </summary>
        private HashSet<Guid> _redRows = new HashSet<Guid>();

        /// <summary>
        /// Picks the first tag whose AppliesTo list contains "Bill", or null if none does.
        /// </summary>
        public override DataEntryTag? ResolveTag(IEnumerable<DataEntryTag> tags)
            => tags.FirstOrDefault(t => t.AppliesTo.Contains("Bill"));

        // ------------------------------------------------------------------ PreFill

        public override void PreFill(Entity entity, DocumentExtractionResult extraction)
        {
            // Copies extracted header values onto the Bill, leaving any field the extraction lacks
            // as it was. A duplicate gets only the issue note, so an existing bill's details are
            // not copied onto a new one.
            if (entity is not Bill bill
                || extraction is not BillDocumentExtractionResult billResult)
                return;

            // Store a pre-formatted log entry immediately so it's included in issue notes
            // even when the user cancels the edit form.
            if (!string.IsNullOrWhiteSpace(billResult.IssueNote))
                ApplyIssueNote(bill, billResult.IssueNote!);

            // If duplicate, don't prefill
            if (billResult.IsDuplicate)
                return;

            if (!string.IsNullOrWhiteSpace(billResult.Number))
                bill.Number = billResult.Number;
            if (billResult.BillDate.HasValue)
                bill.BillDate = billResult.BillDate.Value;
            if (billResult.PaymentDate.HasValue)
                bill.PaymentDate = billResult.PaymentDate.Value;

            // An extracted accounting date wins; otherwise it is the last day of the bill date's
            // month, got by going to the 1st, adding a month and stepping back a day, so a bill
            // dated the 14th of a 30-day month gets the 30th.
            if (billResult.AccountingDate.HasValue)
                bill.AccountingDate = billResult.AccountingDate.Value;
            else if (billResult.BillDate.HasValue)
                bill.AccountingDate = new DateTime(billResult.BillDate.Value.Year, billResult.BillDate.Value.Month, 1).AddMonths(1).AddDays(-1); // last day of month

            // A supplier taken from the matched PO takes precedence, and the early return skips
            // the name search entirely.
            if (billResult.POSupplierId.HasValue)
            {
                var supplierId = billResult.POSupplierId.Value;
                bill.Supplier.ID = supplierId;
                return;
            }
            // Fallback: match by name
            if (billResult.SupplierNames is { Length: > 0 })
            {
                var found = FindSupplier(billResult.SupplierNames);
                if (found.HasValue)
                    bill.Supplier.ID = found.Value;
            }
        }

        /// <summary>
        /// Finds a supplier ID from candidate names in three passes: exact case-insensitive
        /// equality, then a supplier name containing the candidate, then the candidate containing a
        /// supplier name. Every candidate is tried in a pass before the next, looser pass starts,
        /// so an exact match on a later name beats a partial match on an earlier one. Within a pass
        /// the first matching row in query order wins. Blank names are dropped, and null is
        /// returned when nothing matches.
        /// </summary>
        private static Guid? FindSupplier(string[] names)
        {
            var toTry = names.Where(n => !string.IsNullOrWhiteSpace(n)).ToArray();
            if (toTry.Length == 0)
                return null;

            // Loads the ID and name of every supplier in one unfiltered query, and all three
            // passes search it in memory.
            var suppliers = new Client<Supplier>().Query(null,
                Columns.None<Supplier>().Add(x => x.ID).Add(x => x.Name), null).Rows;

            foreach (var name in toTry)
            {
                var byExact = suppliers.FirstOrDefault(r =>
                    string.Equals(r.Get<Supplier, string>(x => x.Name), name, StringComparison.OrdinalIgnoreCase));
                if (byExact != null)
                    return byExact.Get<Supplier, Guid>(x => x.ID);
            }

            foreach (var name in toTry)
            {
                var byContains = suppliers.FirstOrDefault(r =>
                {
                    var sName = r.Get<Supplier, string>(x => x.Name);
                    return !string.IsNullOrWhiteSpace(sName)
                           && sName.Contains(name, StringComparison.OrdinalIgnoreCase);
                });
                if (byContains != null)
                    return byContains.Get<Supplier, Guid>(x => x.ID);
            }

            foreach (var name in toTry)
            {
                var byReverse = suppliers.FirstOrDefault(r =>
                {
                    var sName = r.Get<Supplier, string>(x => x.Name);
                    return !string.IsNullOrWhiteSpace(sName)
                           && name.Contains(sName, StringComparison.OrdinalIgnoreCase);
                });
                if (byReverse != null)
                    return byReverse.Get<Supplier, Guid>(x => x.ID);
            }

            return null;
        }

        // ------------------------------------------------------------------ EnrichAsync

        public override async Task EnrichAsync(DocumentExtractionResult extraction, CancellationToken ct)
        {
            // Fills in lookup results that later steps read: duplicate status, PO flags, supplier,
            // payment date, unbilled PO items and line mappings.
            if (extraction is not BillDocumentExtractionResult bill)
                return;

            if (!string.IsNullOrWhiteSpace(bill.Number))
            {
                // Any existing bill with the same number marks this one a duplicate. Returning
                // here also skips the PO lookup and the mapping, so Build produces nothing for it.
                var existingBills = new Client<Bill>().Query(
                    FilterBuilder.IsEqualTo(Filter<Bill>.Where(x => x.Number), bill.Number),
                    Columns.None<Bill>().Add(x => x.ID), null).Rows;
                if (existingBills.Count > 0)
                {
                    bill.IsDuplicate = true;
                    return;
                }
            }

            bill.POReferenced = !string.IsNullOrWhiteSpace(bill.PurchaseOrderNumber);

            if (!bill.POReferenced)
                return;

            // A null result means no PO matched the extracted number. POFound is then false, and
            // BuildAlertMessage reports that the lines could not be matched.
            var po = PurchaseOrderFinder.Find(bill.PurchaseOrderNumber!, loadPaymentTerms: true);
            if (po == null)
            {
                bill.POFound = false;
                Logger.Send(LogType.Warn, "",
                    $"BillDocumentHandler: PO '{bill.PurchaseOrderNumber}' not found in database.");
                return;
            }

            bill.POFound = true;

            // An empty supplier ID on the PO leaves POSupplierId unset, so PreFill falls back to
            // matching by name.
            if (po.SupplierId != Guid.Empty)
                bill.POSupplierId = po.SupplierId;

            // The PO's supplier terms are used only when the document itself gave no payment term
            // and a bill date exists to count from. The resolved date replaces any PaymentDate
            // already extracted.
            if (!bill.PaymentTermFound && bill.BillDate != null)
            {
                if (!string.IsNullOrWhiteSpace(po.SupplierPaymentTermDescription) ||
                    !string.IsNullOrWhiteSpace(po.SupplierPaymentTermCalculation))
                {
                    var extractor = new PaymentDateExtractor(
                        po.SupplierPaymentTermCode,
                        po.SupplierPaymentTermDescription,
                        po.SupplierPaymentTermCalculation,
                        bill.BillDate.Value);
                    bill.PaymentDate = await extractor.ResolveAsync(ct);
                }
            }

            // PoItems holds only unbilled items, while the mapper sees every PO item. A line
            // mapped to an already-billed item therefore finds no match in PoItems, and Build
            // drops it.
            bill.PoItems = po.UnbilledItems;

            // Mappings stays null when there are no lines or the PO has no items.
            if (bill.Lines.Count > 0 && po.AllItems.Count > 0)
            {
                var mapper = new BillLineMapper(bill.Lines, po.AllItems);
                bill.Mappings = await mapper.MapAsync(ct);
            }
        }

        // ------------------------------------------------------------------ Build

        public override CoreTable? Build(DocumentExtractionResult extraction)
        {
            // Returns null for no lines or a duplicate. A bill with no PO reference gets
            // free-standing lines, while a PO-linked bill gets only lines mapped to unbilled PO
            // items.
            if (extraction is not BillDocumentExtractionResult billResult || billResult.Lines.Count == 0)
                return null;

            if (billResult.IsDuplicate)
                return null;

            if (!billResult.POReferenced)
                return BuildStandaloneLines(billResult);

            // Starts a fresh set so highlights from an earlier extraction do not carry over.
            _redRows = new HashSet<Guid>();

            if (billResult.Mappings != null)
            {
                foreach (var m in billResult.Mappings)
                {
                    // Skips lines with no PO item and lines flagged as not in the PO. Of the rest,
                    // a line is flagged red when its quantity differs from the PO or its item's
                    // ReceivedDate is DateTime.MinValue, which this code treats as not yet
                    // received.
                    if (m.PoItemId == null || m.NotInPO)
                        continue;
                    var p = billResult.PoItems.FirstOrDefault(p => p.Id == m.PoItemId!.Value);
                    if (p == null)
                        continue;
                    // Unreceived OR quantity mismatch — highlight red
                    if (!m.QuantityMatches || p.ReceivedDate == DateTime.MinValue)
                        _redRows.Add(m.PoItemId!.Value);
                }
            }

            // Column names are BillLine property paths, matching the expressions passed to row.Set
            // below.
            var table = new CoreTable();
            table.AddColumn<Guid>("OrderItem.ID");
            table.AddColumn<double>("OrderItem.ExTax");
            table.AddColumn<double>("OrderItem.Tax");
            table.AddColumn<double>("OrderItem.IncTax");
            table.AddColumn<string>("Description");
            table.AddColumn<Guid>("TaxCode.ID");
            table.AddColumn<Guid>("CostCentre.ID");
            table.AddColumn<Guid>("PurchaseGL.ID");
            table.AddColumn<double>("IncTax");
            table.AddColumn<double>("Tax");
            table.AddColumn<double>("ExTax");

            for (var i = 0; i < billResult.Lines.Count; i++)
            {
                var line = billResult.Lines[i];
                // A line is matched to the first mapping with its index. Unmapped lines, and lines
                // flagged as not in the PO, produce no row.
                var mapping = billResult.Mappings?.FirstOrDefault(m => m.LineIndex == i);
                if (mapping?.PoItemId == null || mapping.NotInPO)
                    continue;

                var poItem = billResult.PoItems.FirstOrDefault(p => p.Id == mapping.PoItemId.Value);
                if (poItem == null)
                    continue;

                var row = table.NewRow(false);

                // Rows are created without populated defaults, so any value not set below stays
                // unset.
                row.Set<BillLine, Guid>(x => x.OrderItem.ID, mapping.PoItemId!.Value);

                // The PO item supplies the description, the order amounts and the tax code, cost
                // centre and GL. Zero amounts and empty IDs are skipped.
                if (poItem.Description != null) row.Set<BillLine, string>(x => x.Description, poItem.Description);

                if (poItem.ExTax != 0) row.Set<BillLine, double>(x => x.OrderItem.ExTax, poItem.ExTax);
                if (poItem.Tax != 0) row.Set<BillLine, double>(x => x.OrderItem.Tax, poItem.Tax);
                if (poItem.IncTax != 0) row.Set<BillLine, double>(x => x.OrderItem.IncTax, poItem.IncTax);

                if (poItem.TaxCodeId != Guid.Empty) row.Set<BillLine, Guid>(x => x.TaxCode.ID, poItem.TaxCodeId);
                if (poItem.CostCentreId != Guid.Empty) row.Set<BillLine, Guid>(x => x.CostCentre.ID, poItem.CostCentreId);
                if (poItem.PurchaseGLId != Guid.Empty) row.Set<BillLine, Guid>(x => x.PurchaseGL.ID, poItem.PurchaseGLId);

                // The line's Total is taken as ex-tax and a missing value counts as zero, so Total
                // 100 with Tax 10 gives IncTax 110, Tax 10 and ExTax 100.
                var lineTotals = line.Total ?? 0;
                var lineTax    = line.Tax   ?? 0;
                var lineIncTax = lineTotals + lineTax;
                if (lineIncTax != 0) row.Set<BillLine, double>(x => x.IncTax, lineIncTax);
                if (lineTax    != 0) row.Set<BillLine, double>(x => x.Tax,    lineTax);
                if (lineTotals != 0) row.Set<BillLine, double>(x => x.ExTax,  lineTotals);

                table.Rows.Add(row);
            }

            // An empty table is returned as null.
            return table.Rows.Count > 0 ? table : null;
        }

        /// <summary>
        /// Builds one row per extracted line for a bill with no PO reference. Every row gets the
        /// extraction's bill-level tax code when it is not empty.
        /// </summary>
        private static CoreTable? BuildStandaloneLines(BillDocumentExtractionResult billResult)
        {
            var table = new CoreTable();
            table.AddColumn<Guid>("TaxCode.ID");
            table.AddColumn<string>("Description");
            table.AddColumn<double>("IncTax");
            table.AddColumn<double>("Tax");
            table.AddColumn<double>("ExTax");

            foreach (var line in billResult.Lines)
            {
                var total    = line.Total  ?? 0;
                var tax      = line.Tax    ?? 0;
                var incTax   = total + tax;

                // A line is kept if it has a description or a non-zero inc-tax total. A line with
                // Total 10, Tax -10 and no description sums to 0 and is dropped.
                if (string.IsNullOrWhiteSpace(line.Description) && incTax == 0)
                    continue;

                var row = table.NewRow(populate: false);
                if (billResult.TaxCodeId != Guid.Empty)
                    row.Set<BillLine, Guid>(x => x.TaxCode.ID, billResult.TaxCodeId);
                if (!string.IsNullOrWhiteSpace(line.Description))
                    row.Set<BillLine, string>(x => x.Description, line.Description!);
                if (incTax != 0)
                    row.Set<BillLine, double>(x => x.IncTax, incTax);
                if (tax != 0)
                    row.Set<BillLine, double>(x => x.Tax, tax);
                if (total != 0)
                    row.Set<BillLine, double>(x => x.ExTax, total);

                table.Rows.Add(row);
            }

            return table.Rows.Count > 0 ? table : null;
        }

        // ------------------------------------------------------------------ OnAfterLoad

        public override void OnAfterLoad(DocumentExtractionResult extraction, IDynamicEditorForm editor)
        {
            // Applied each time the editor loads. The alert and note happen once per extraction
            // object, while the cleanup and red styling are reapplied every time.
            if (extraction is not BillDocumentExtractionResult billExt)
                return;

            if (!billExt.AlertShown)
            {
                billExt.AlertShown = true;
                var alertMessage = BuildAlertMessage(billExt);
                const string title = "Bill Import Warnings";

                if (alertMessage != null)
                {
                    // Timestamped note headed "AI Import". That marker is what ApplyIssueNote
                    // searches for, so a newer note replaces an older one instead of piling up.
                    billExt.IssueNote = $"[{DateTime.Now:yyyy-MM-dd HH:mm}] AI Import\n{alertMessage}";

                    // Persist immediately so the note survives even if the user cancels the edit form.
                    SaveIssueNote(editor, billExt.IssueNote);

                    var msg = alertMessage;
                    // Queued at ApplicationIdle, so OnAfterLoad returns without waiting. The box
                    // appears once the dispatcher has finished more urgent work.
                    Application.Current.Dispatcher.BeginInvoke(
                        System.Windows.Threading.DispatcherPriority.ApplicationIdle,
                        new Func<MessageBoxResult>(() =>
                            MessageBox.Show(msg, title, MessageBoxButton.OK, MessageBoxImage.Warning)));
                }
            }

            // Highlight unreceived and quantity-mismatched items in red
            if (editor.Pages.TryGetPage<DynamicOneToManyGrid<Bill, BillLine>>(out var grid))
            {
                // Clear PKs and OrderItem FK IDs from the source so PreFill/IsNew don't
                // think the line is already in the database.
                foreach (var item in grid.Items.Where(l => l.ID == Guid.Empty))
                {
                    // Only unsaved lines (empty ID) are reset; a reset is done on OrderItem only
                    // when it carries an ID.
                    item.OriginalValueList["ID"] = Guid.Empty;
                    if (item.OrderItem.ID != Guid.Empty)
                        item.OrderItem.OriginalValueList["ID"] = Guid.Empty;
                }

                // The style callback is only set when Build flagged rows. It reads _redRows each
                // time a row is styled, keying on the row's OrderItem ID.
                if (_redRows.Count > 0)
                {
                    grid.OnGetRowStyle = (row, style) =>
                    {
                        var id = row.Get<BillLine, Guid>(x => x.OrderItem.ID);
                        if (!_redRows.Contains(id)) return style;
                        // A new style is built from the incoming one with only the background
                        // changed. Rows not in the set get the incoming style unchanged.
                        var s = new DynamicGridRowStyle(style);
                        s.Background = new SolidColorBrush(Colors.IndianRed);
                        return s;
                    };
                    // Redraws the grid so the new row style takes effect on rows already shown.
                    grid.Refresh(false, false);
                }
            }
        }

        /// <summary>
        /// Writes the note onto the first Bill in the editor, then pushes the updated note array
        /// into the "Problem.Notes" editor field so the form shows it. Does nothing when the editor
        /// holds no Bill.
        /// </summary>
        private static void SaveIssueNote(IDynamicEditorForm editor, string formattedNote)
        {
            var bill = editor.Items.OfType<Bill>().FirstOrDefault();
            if (bill is null) return;
            ApplyIssueNote(bill, formattedNote);
            editor.SetEditorValue("Problem.Notes", bill.Problem.Notes);
        }

        /// <summary>
        /// A null note array is treated as empty. The first note containing the "] AI Import"
        /// marker followed by a newline is replaced in a new array; if none has it, the note is
        /// appended. For example, ["a", "[t] AI Import\nold"] becomes ["a", formattedNote].
        /// </summary>
        private static void ApplyIssueNote(Bill bill, string formattedNote)
        {
            var notes = bill.Problem.Notes ?? [];
            var idx = Array.FindIndex(notes, n => n?.Contains("] AI Import\n") ?? false);
            if (idx >= 0)
            {
                var updated = notes.ToArray();
                updated[idx] = formattedNote;
                bill.Problem.Notes = updated;
            }
            else
            {
                bill.Problem.Notes = notes.Concat([formattedNote]).ToArray();
            }
        }

        /// <summary>
        /// Builds the warning text, or null when there is nothing to report. A duplicate returns
        /// its single sentence at once. Otherwise the text gathers, in order, PO problems,
        /// already-billed lines, lines not in the PO, unreceived items and quantity mismatches,
        /// each section a heading with bullet lines.
        /// </summary>
        private static string? BuildAlertMessage(BillDocumentExtractionResult billExt)
        {
            var issues = new List<string>();

            if (billExt.IsDuplicate)
                return $"Bill Number '{billExt.Number}' has already been processed.";

            if (!billExt.POReferenced)
            {
                if (issues.Count > 0) issues.Add(string.Empty);
                issues.Add("Purchase Order was not found in the document.");
            }
            else if (!billExt.POFound)
            {
                if (issues.Count > 0) issues.Add(string.Empty);
                issues.Add(
                    $"Purchase Order '{billExt.PurchaseOrderNumber}' was not found in the database.\n" +
                    "Bill lines could not be automatically matched to PO items.");
            }

            // Without mappings, only the PO message, if any, can be reported.
            if (billExt.Mappings == null || billExt.Mappings.Count == 0)
            {
                return issues.Count > 0 ? string.Join("\n", issues) : null;
            }

            // Already-billed items
            var alreadyBilled = billExt.Mappings
                .Where(m => m.AlreadyBilled)
                .Select(m =>
                    $"{billExt.Lines[m.LineIndex].Description ?? $"Line {m.LineIndex + 1}"}")
                .ToList();

            if (alreadyBilled.Count > 0)
            {
                issues.Add("Items already billed against this Purchase Order (excluded from import — please review):");
                issues.AddRange(alreadyBilled.Select(d => $"  • {d}"));
            }

            // Unrecognised
            var unrecognised = billExt.Mappings
                .Where(m => m.NotInPO)
                .Select(m =>
                    $"{billExt.Lines[m.LineIndex].Description ?? $"Line {m.LineIndex + 1}"}")
                .ToList();

            if (unrecognised.Count > 0)
            {
                // Adds an empty entry that becomes a blank line between sections once joined.
                if (issues.Count > 0) issues.Add(string.Empty);
                issues.Add("Items in invoice NOT found in Purchase Order:");
                issues.AddRange(unrecognised.Select(d => $"  • {d}"));
            }

            // Not received (shown in red)
            var notReceived = billExt.Mappings
                .Where(m => m.PoItemId != null && !m.NotInPO)
                .Select(m => billExt.PoItems.FirstOrDefault(p => p.Id == m.PoItemId!.Value))
                .Where(p => p != null && p.ReceivedDate == DateTime.MinValue)
                .Select(p => string.IsNullOrWhiteSpace(p!.ProductName) ? string.IsNullOrWhiteSpace(p.Description) ? p.Id.ToString() : p.Description : p.ProductName)
                .ToList();

            if (notReceived.Count > 0)
            {
                if (issues.Count > 0) issues.Add(string.Empty);
                issues.Add("Items NOT yet received (highlighted red — please review before saving):");
                issues.AddRange(notReceived.Select(n => $"  • {n}"));
            }

            // Quantity mismatches (highlighted red same as not-received)
            var qtyMismatches = billExt.Mappings
                .Where(m => m.PoItemId != null && !m.NotInPO && !m.QuantityMatches)
                .Select(m =>
                {
                    var p = billExt.PoItems.FirstOrDefault(p => p.Id == m.PoItemId!.Value);
                    if (p == null) return null;
                    // The index is bounds-checked. A missing line reports an invoice quantity of
                    // 0, so a mismatch reads, for example, "Bolts: Invoice qty 0, PO qty 5".
                    var line = m.LineIndex < billExt.Lines.Count ? billExt.Lines[m.LineIndex] : null;
                    var desc = !string.IsNullOrWhiteSpace(p.ProductName) ? p.ProductName : p.Description;
                    return $"{desc}: Invoice qty {line?.Quantity ?? 0}, PO qty {p.Qty}";
                })
                .Where(s => s != null)
                .Select(s => s!)
                .ToList();

            if (qtyMismatches.Count > 0)
            {
                if (issues.Count > 0) issues.Add(string.Empty);
                issues.Add("Quantity mismatches (highlighted red — please review before saving):");
                issues.AddRange(qtyMismatches.Select(s => $"  • {s}"));
            }

            // Sections and bullets are joined with newlines; null is returned when every section
            // was empty.
            return issues.Count > 0 ? string.Join("\n", issues) : null;
        }
    }
}
