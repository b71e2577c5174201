/*
 * Lists delivery items that are ready to go: not yet delivered, and either without a manufacturing
 * packet or with a completed one. The list can be narrowed to one job and to a text search, and is
 * sorted by barcode. Reload builds that filter on every refresh from the Master job and the Search
 * text that the hosting panel sets. Action columns print a barcode label report for a row or open
 * the setout documents of its packet. An edit button stamps a chosen delivered date onto the
 * selected rows, and hidden columns are loaded so these actions can read link IDs, the watermark
 * and the factory name from each row.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using Selnoto.Classes;

using ObmeLor.Core;
using ObmeLor.Core.Reports;
using ObmeLor.Clients;
using ObmeLor.DynamicGrid;
using ObmeLor.WPF;
using ObmeLor.Wpf;
using ObmeLor.Wpf.Reports;

using PRS.Shared;
using Lucide = PRS.Shared.Lucide;

namespace PrivaTor
{
    public class ReadyToGoGrid : DynamicDataGrid<DeliveryItem>, IMasterDetailControl<Job, DeliveryItem>, IDataModelSource
    {
        /// <summary>
        /// Icons shared by the image callbacks and the edit button below, so every row reuses the
        /// same image instances.
        /// </summary>
        private readonly ImageSource barcode = Lucide.barcode;
        private readonly ImageSource setout = Lucide.pencil_ruler;
        private readonly ImageSource Tick = Lucide.check_circle;
        private readonly ImageSource Truck = Lucide.truck;
        
        public ReadyToGoGrid()
        {
            // Starts with an empty search so Reload adds no text filter until the panel supplies
            // one.
            Search = "";
        }

        protected override void Init()
        {
            base.Init();

            // Shows the same barcode icon on every row; a click looks up and previews the label
            // report for that row.
            ActionColumns.Add(new DynamicImageColumn(BarcodeImage, BarcodeClick)
            {
                AllowHeaderClick = true
            });

            ActionColumns.Add(new DynamicMapColumn<DeliveryItem>(this, x => x.Location));
                        
            // Works on the current selection; see MarkAsDelivered.
            AddEditButton("Mark as Delivered", Truck, MarkAsDelivered);

            // Hidden columns are still fetched with each row, so the callbacks can read them even
            // when the user has not chosen to show them. SetoutClick reads the setout ID and
            // watermark, and BarcodeClick reads the factory name.
            HiddenColumns.Add(x => x.DeliveredDate);
            HiddenColumns.Add(x => x.Delivery.ID);
            
            // Shown only on rows with a valid packet link (see SetoutImage), pinned to the left
            // edge.
            ActionColumns.Add(new DynamicImageColumn(SetoutImage, SetoutClick)
            {
                Position = DynamicActionColumnPosition.Left,
            });
            
            HiddenColumns.Add(x => x.ManufacturingPacket.ID);
            
            HiddenColumns.Add(x => x.ManufacturingPacket.WaterMark);
            HiddenColumns.Add(x => x.ManufacturingPacket.Setout.ID);
            HiddenColumns.Add(x => x.ManufacturingPacket.ManufacturingTemplate.Factory.Name);

        }

        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);

            options.RecordCount = true;
            options.SelectColumns = true;
            options.AddRows = true;
            options.EditRows = true;
            options.FilterRows = true;
            options.DeleteRows = true;
            options.MultiSelect = true;
        }

        protected override void DoBeforeSave(IDynamicEditorForm editor, DeliveryItem[] items, CancelEventArgs cancel)
        {
            // Items being saved first go through a removal-from-delivery confirmation; declining
            // cancels the save, and the base handler is never reached.
            if (!RackDeliveryCheck.ConfirmRemoveFromDelivery(items))
            {
                cancel.Cancel = true;
                return;
            }

            base.DoBeforeSave(editor, items, cancel);
        }

        public Job Master { get; set; }

        /// <summary>
        /// No master job shows all items. A job with an empty ID, such as one not yet saved, shows
        /// none. Otherwise items are limited to that job's ID.
        /// </summary>
        public Filter<DeliveryItem> MasterDetailFilter 
            => Master == null 
                ? new Filter<DeliveryItem>().All() :
                    Master.ID != Guid.Empty 
                        ? Filter<DeliveryItem>.Where(x => x.Job.ID).IsEqualTo(Master.ID)
                        : new Filter<DeliveryItem>().None();

        public string Search { get; set; }
        public CoreTable Items { get; private set; }

        public event DataModelUpdateEvent OnUpdateDataModel;

        public string SectionName => "Ready To Go Grid";

        public DataModel DataModel(Selection selection)
        {
            // Takes the ID of every selected row and builds a data model covering just those
            // items.
            var ids = ExtractValues(x => x.ID, selection).ToArray();
            
            return new DeliveryItemDataModel(Filter<DeliveryItem>.Where(x => x.ID).InList(ids));
        }
        
        private ImageSource? BarcodeImage(CoreRow arg)
        {
            return barcode;
        }

        private ImageSource? SetoutImage(CoreRow arg)
        { 
            if(arg == null) return null;
            // Returns no icon when the row has no usable packet link, so there is no setout to
            // open.
            if(!arg.IsEntityLinkValid<DeliveryItem, ManufacturingPacketLink>(x => x.ManufacturingPacket)) return null;
            return setout;
        }
        
        private bool SetoutClick(CoreRow arg)
        {
            if(arg == null) return false;
            
            // Reads the setout ID through the packet; a missing link becomes Guid.Empty and
            // nothing opens.
            var id = arg.EntityLinkID<DeliveryItem, SetoutLink>(x => x.ManufacturingPacket.Setout) ?? Guid.Empty;
            
            if (id != Guid.Empty)
            {
                // Loads every document attached to that setout, with only the columns the editor
                // needs.
                var documents = Client.Query<SetoutDocument>(Filter<SetoutDocument>.Where(x => x.Entity.ID).IsEqualTo(id),
                        DocumentEditor.RequiredColumns<SetoutDocument>())
                    .ToArray<SetoutDocument>();
                // Saving depends on the user's factory-floor drawing permission, and the packet
                // watermark comes from a hidden column.
                var dialog = new DocumentEditor(documents) { SaveAllowed = Security.IsAllowed<CanSaveFactoryFloorDrawings>()                                  ,Watermark = arg.Get<DeliveryItem, string>(x => x.ManufacturingPacket.WaterMark)
                };
                dialog.ShowDialog();
            }

            // Returns false whether or not the editor was shown.
            return false;
        }

        
        
        private bool MarkAsDelivered(Button? sender, CoreRow?[] rows)
        {
            // An empty selection is rejected before any date prompt.
            if (!rows.Any())
            {
                MessageBox.Show("Please select at least one row to process");
                return false;
            }
            
            // Defaults to today; if the date dialog is dismissed, nothing is changed and false is
            // returned.
            var deliveredDate = DateTime.Today;
            
            if(DateEdit.Execute("Enter Delivered Date", ref deliveredDate))
            {
                if (deliveredDate.IsEmpty())
                {
                    MessageBox.Show("Please select a delivered date.");
                    return false;
                }
                                
                // Builds one OR chain of ID matches; rows A, B and C give ID = A OR ID = B OR ID =
                // C.
                Filter<DeliveryItem>? ids = null;
            
                foreach(var row in rows)
                {
                    var id = row.Get<DeliveryItem, Guid>(x => x.ID);
                    if (ids == null)
                    {
                        ids = Filter<DeliveryItem>.Where(x => x.ID).IsEqualTo(id);
                    }
                    else
                    {
                        ids = ids.Or(x => x.ID).IsEqualTo(id);
                    }
                }

                if (ids != null)
                {
                    // Fetches only ID and DeliveredDate, which is all the update touches.
                    var items = new Client<DeliveryItem>().Query(ids, Columns.None<DeliveryItem>().Add(x => x.ID, x => x.DeliveredDate))
                        .ToArray<DeliveryItem>();
                    foreach (var item in items)
                    {
                        item.DeliveredDate = deliveredDate;
                    }

                    // Saves all matched items in one call with an audit note.
                    new Client<DeliveryItem>().Save(items, "Items Marked as Delivered");

                    // Returns true only after the save has run.
                    return true;
                }
            }
            
            return false;
        }

        private bool BarcodeClick(CoreRow arg)
        {
            if(arg == null) return false;
            
            var id = arg.Get<DeliveryItem, Guid>(x => x.ID);
            var factoryName = arg.Get<DeliveryItem, string>(x => x.ManufacturingPacket.ManufacturingTemplate.Factory.Name);
            
            // A factory name "X" gives the label name "Print Bar Codes - X"; a blank name gives
            // "Print Bar Codes".
            var factorySuffix = string.IsNullOrWhiteSpace(factoryName) ? "" : $" - {factoryName}";
            var barcodeLabelName = $"Print Bar Codes{factorySuffix}";
            
            var datamodel = new DeliveryItemDataModel(Filter<DeliveryItem>.Where(x => x.ID).IsEqualTo(id));
            var repClient = new Client<ReportTemplate>();
            
            var report = repClient
                .Load(Filter<ReportTemplate>.Where(x => x.DataModel).IsEqualTo(datamodel.Name)
                        .And(x => x.Section).IsEqualTo(this.SectionName)
                        .And(x => x.Name).IsEqualTo(barcodeLabelName))
                .FirstOrDefault();
            
            // Falls back to the plain "Print Bar Codes" template for this data model and section
            // when no factory-specific template exists.
            if (report == null)
            {
                barcodeLabelName = $"Print Bar Codes";
                report = repClient.Load(Filter<ReportTemplate>.Where(x => x.DataModel).IsEqualTo(datamodel.Name)
                        .And(x => x.Section).IsEqualTo(this.SectionName)
                        .And(x => x.Name).IsEqualTo(barcodeLabelName))
                    .FirstOrDefault();
            }
            
            if (report == null)
            {
                // The message names the data model and the last template name tried.
                MessageBox.Show($@"{datamodel.Name} -> [{barcodeLabelName}] report does not exist!");
                return false;
            }

            // Previews the report for this one item, with designing allowed only to users holding
            // the report-design permission.
            ReportUtils.PreviewReport(report,
                datamodel, 
                false,
                Security.IsAllowed<CanDesignReports>());
            
            return false;
        }
        
        private bool DeliveredClick(CoreRow arg)
        {
            var id = arg.Get<DeliveryItem, Guid>(x => x.ID);
            var item = new Client<DeliveryItem>().Load(Filter<DeliveryItem>.Where(x => x.ID).IsEqualTo(id)).FirstOrDefault();
            if (item != null)
            {
                item.DeliveredDate = item.DeliveredDate.IsEmpty() ? DateTime.Now : DateTime.MinValue;
                new Client<DeliveryItem>().Save(item, item.DeliveredDate.IsEmpty() ? "Delivered Flag Cleared" : "Item Marked as Delivered");
            }
            return true;
        }

        private ImageSource? DeliveredImage(CoreRow arg)
        {
            if(arg == null) return Truck;
            return arg.Get<DeliveryItem, DateTime>(x => x.DeliveredDate).IsEmpty() ? null : Tick;
        }


        
        protected override void Reload(Filters<DeliveryItem> criteria, Columns<DeliveryItem> columns, ref SortOrder<DeliveryItem> sort, CancellationToken token, Action<CoreTable, Exception> action)
        {
            // An item shows only when it matches the master filter, still has DeliveredDate at
            // MinValue, and either has no packet or has a packet whose Completed date is set. An
            // undelivered item with an unfinished packet stays hidden.
            var filter =
                MasterDetailFilter
                    .And(Filter<DeliveryItem>.Where(x => x.DeliveredDate).IsEqualTo(DateTime.MinValue))
                    .And(Filter<DeliveryItem>.Where(x => x.ManufacturingPacket.ID).IsEqualTo(Guid.Empty)
                        .Or(x => x.ManufacturingPacket.Completed).IsNotEqualTo(DateTime.MinValue));
                
            
            // Matches the search text against barcode, job, address, packet, setout, reference and
            // shipment fields.
            if (!string.IsNullOrEmpty(Search))
            {
                filter = filter.TextSearch(Search, 
                        x => x.Barcode,
                        x => x.Description,
                        x => x.Job.JobNumber,
                        x => x.Job.Name,
                        x => x.Location.Address,
                        x => x.ManufacturingPacket.Serial,
                        x => x.ManufacturingPacket.Title,
                        x => x.ManufacturingPacket.Setout.Number,
                        x => x.Reference,
                        x => x.Title,
                        x => x.ShipmentCode,
                        x => x.Shipment.Code
                    );
            }
            
            criteria.Add(filter);
            // Replaces any requested sort, so the grid always loads ordered by barcode ascending.
            sort = new SortOrder<DeliveryItem>(x => x.Barcode, SortDirection.Ascending);
            
            base.Reload(criteria, columns, ref sort, token, action);
        }
    }
}
