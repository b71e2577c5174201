/*
 * Shows consignments in a dynamic grid whose leading image column opens each row's bill-of-lading
 * document. Reload narrows the query with three caller-set properties, ShowAll, SelectedCategory
 * and SelectedType, where CoreUtils.FullGuid in either Guid property means no filter on that
 * field. The image and its click handler both test the row's BillOfLading link. When editors open,
 * the currency and ex-tax fields are enabled according to whether the selected items' suppliers
 * carry a currency.
 */
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using PRS.Shared;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace PrivaTor
{
    class ConsignmentGrid : DynamicDataGrid<Consignment>
    {
        public ConsignmentGrid()
        {
            this.ActionColumns.Add(new DynamicImageColumn(ConsignmentImage, ShowBillOfLading) { Position = DynamicActionColumnPosition.Start });
            // Kept as a hidden column so that BillOfLading.ID is present in each row for
            // ShowBillOfLading and ConsignmentImage to read.
            HiddenColumns.Add(x => x.BillOfLading.ID);
            HiddenColumns.Add(x => x.Closed);
            HiddenColumns.Add(x => x.Supplier.Code);
        }

        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);
            options.RecordCount = true;
            options.SelectColumns = true;
            options.FilterRows = true;
        }
        public bool ShowAll { get; set; }
        public Guid SelectedCategory { get; set; }
        public Guid SelectedType { get; set; }

        protected override void Reload(Filters<Consignment> criteria, Columns<Consignment> columns, ref SortOrder<Consignment> sort, System.Threading.CancellationToken token, Action<CoreTable, Exception> action)
        {
            if (!ShowAll)
            {
                // Unless ShowAll is set, only consignments whose ActualWarehouseArrival is still
                // DateTime.MinValue are loaded.
                criteria.Add(Filter<Consignment>.Where(x => x.ActualWarehouseArrival).IsEqualTo(DateTime.MinValue));
            }
            // FullGuid is the 'any' value; any other Guid, including Guid.Empty, filters to that
            // exact category.
            if (SelectedCategory != CoreUtils.FullGuid)
            {
                criteria.Add(Filter<Consignment>.Where(x => x.Category.ID).IsEqualTo(SelectedCategory));
            }
            if (SelectedType != CoreUtils.FullGuid)
            {
                criteria.Add(Filter<Consignment>.Where(x => x.Type.ID).IsEqualTo(SelectedType));
            }
            base.Reload(criteria, columns, ref sort, token, action);
        }

        /// <summary>
        /// Writes the linked document's bytes to a temp file renamed to the stored file name's
        /// extension, so a temp name ending .tmp becomes .pdf, then opens it with the shell's
        /// default handler. Returns false on every path.
        /// </summary>
        private bool ShowBillOfLading(CoreRow arg)
        {
            if (arg == null) return false;

            Guid ID = arg.Get<Consignment, Guid>(x => x.BillOfLading.ID);

            if (!Entity.IsEntityLinkValid<Consignment, PDFDocumentLink>(x => x.BillOfLading, arg))
            {
                return false;
            }
            else
            {
                Document doc = new Client<Document>().Load(Filter<Document>.Where(x => x.ID).IsEqualTo(ID)).FirstOrDefault();
                if (doc == null)
                {
                    MessageBox.Show("Unable to Load Document");
                    return false;
                }
                string extension = Path.GetExtension(doc.FileName);
                string path = Path.ChangeExtension(Path.GetTempFileName(), extension);
                File.WriteAllBytes(path, doc.Data);

                Process proc = new Process();
                proc.StartInfo = new ProcessStartInfo() { Verb = "open", WindowStyle = ProcessWindowStyle.Normal, FileName = path, UseShellExecute = true };
                proc.Start();
            }
            return false;
        }

        private ImageSource ConsignmentImage(CoreRow arg)
        {
            if (arg == null) return Lucide.pdf;

            Guid ID = arg.Get<Consignment, Guid>(x => x.BillOfLading.ID);

            if (Entity.IsEntityLinkValid<Consignment, PDFDocumentLink>(x => x.BillOfLading, arg))
            {
                return Lucide.pdf;
            }
            return null;
        }

        protected override void DoReconfigureEditors(DynamicEditorGrid grid, Consignment[] items)
        {
            base.DoReconfigureEditors(grid, items);
            // Foreign-currency cost is enabled only when every selected item's supplier has a
            // currency, and ExTax only when none does. A mixed selection, such as one supplier
            // with a currency and one without, disables both.
            if (grid.FindEditor("ForeignCurrencyCost") is CurrencyEditorControl theFCController)
            {
                theFCController.SetEnabled(items.All(x => x.Supplier.Currency.ID != Guid.Empty));
                theFCController.CurrencySymbol = items.First().Supplier.Currency.Symbol;
            }
            var theTaxController = grid.FindEditor("ExTax");
            if (theTaxController != null)
            {
                theTaxController.SetEnabled(items.All(x => x.Supplier.Currency.ID == Guid.Empty));
            }
        }
    }
}
