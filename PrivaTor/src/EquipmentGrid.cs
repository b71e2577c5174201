/*
 * Shows equipment records in a dynamic grid that can be narrowed to one customer and one group. It
 * adds action columns for a specification sheet, schedules, attached documents and a tracker map,
 * plus a Duplicate button. CustomerID and GroupID are read in three places: Reload turns them into
 * filters, EditItems compares edited items against them to decide whether to refresh, and
 * GetEditor swaps the customer editor for a NullEditor when CustomerID is CoreUtils.FullGuid.
 * CoreUtils.FullGuid means no filter, while Guid.Empty is an ordinary filter value. Duplicating
 * saves the new equipment first, then reuses its ID for the copied schedules and document links.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using Selnoto.Classes;
using PRS.Shared;

using ObmeLor.Core;
using ObmeLor.Clients;

using ObmeLor.DynamicGrid;
using ObmeLor.WPF;
using Lucide = PRS.Shared.Lucide;


namespace PrivaTor
{
    public class EquipmentGrid : DynamicDataGrid<Equipment>
    {
        /// <summary>
        /// Set by the host before loading; CoreUtils.FullGuid turns the customer filter off, and
        /// any other value, Guid.Empty included, is matched exactly.
        /// </summary>
        public Guid CustomerID { get; set; }
        public Guid GroupID { get; set; }
        
        public EquipmentGrid()
        {
            // GroupID starts as FullGuid, so there is no group filter, but CustomerID starts as
            // Guid.Empty, so by default Reload still filters for equipment whose customer link is
            // empty.
            CustomerID = Guid.Empty;
            GroupID = CoreUtils.FullGuid;
        }

        protected override void Init()
        {
            base.Init();
            HiddenColumns.Add(x => x.Customer.ID);
            HiddenColumns.Add(x => x.Group.ID);
            
            // Each action column here is followed by a hidden column that carries the value its
            // image or click handler reads from the row.
            ActionColumns.Add(new DynamicImageColumn(SpecificationImage, ShowSpecificationSheet){Position = DynamicActionColumnPosition.Left});
            HiddenColumns.Add(x => x.SpecificationSheet.ID);
            
            ActionColumns.Add(new DynamicScheduleEditorColumn<Equipment>());
            HiddenColumns.Add(x => x.ActiveSchedules);
            
            ActionColumns.Add(new DynamicImageColumn(DocumentsImage, DocumentsClick));
            HiddenColumns.Add(x => x.Documents);
            
            // The map column plots each row from its Tracker.Location value.
            ActionColumns.Add(new DynamicMapColumn<Equipment>(this, x => x.Tracker.Location));

            AddEditButton("Duplicate", Lucide.copy, DuplicateEquipment);
        }
        
        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);

            options.RecordCount = true;
            options.SelectColumns = true;
            options.FilterRows = true;
        }
        
        private bool DocumentsClick(CoreRow arg)
        {
            // With no row there is nothing to open.
            if (arg is null) return false;

            EquipmentDocument[] rows;
            using (new WaitCursor())
            {
                // The ID read from the row is matched against EquipmentDocument.Entity.ID to find
                // the linked documents.
                var deliveryID = arg.Get<Delivery, Guid>(x => x.ID);
                rows = Client.Query(
                        FilterBuilder.IsEqualTo<EquipmentDocument, Guid>(
                            x => x.Entity.ID,
                            deliveryID
                        ),
                        DocumentEditor.RequiredColumns<EquipmentDocument>()
                    )
                    .ToArray<EquipmentDocument>();
            }

            // The editor opens with saving allowed only when at least one link exists; false is
            // returned in every path.
            if (rows.Length > 0)
                new DocumentEditor(rows) { SaveAllowed = true }.ShowDialog();
            else
                MessageBox.Show("No Documents Available!");

            return false;
        }

        private readonly ImageSource docs = Lucide.file_type_2;

        private ImageSource DocumentsImage(CoreRow arg)
        {
            if (arg is null) return docs;
            // Rows whose Documents count is zero or negative get no icon, so only rows with
            // attachments show one; a null row gets the icon.
            if (arg.Get<Equipment, int>(x => x.Documents) <= 0) return null;
            return docs;
        }
        
        private bool DuplicateEquipment(Button sender, CoreRow[] rows)
        {
            // Exactly one selected row is required; zero or several rows stop here with a message.
            if (rows.Length != 1)
            {
                MessageBox.Show("Please select one equipment item to duplicate!");
                return false;
            }

            var row = rows.First();
            var result = MessageBox.Show("Do you wish to copy the attached documents along with this item?","Copy Documents",MessageBoxButton.YesNoCancel);
            // Yes also copies document links, No still copies the equipment and its schedules, and
            // Cancel stops before anything is loaded.
            if (result == MessageBoxResult.Cancel) return false;
            
            Progress.Show("");
            var equipment = new Client<Equipment>().Load(
                FilterBuilder.IsEqualTo<Equipment, Guid>(
                    x => x.ID,
                    row.Get<Equipment, Guid>(x => x.ID)
                )
            ).FirstOrDefault();
            
            Progress.SetMessage("Duplicating Equipment");
            // refID keeps the source ID before it is cleared and is the key for finding the
            // source's schedules and documents below. For example, code PUMP-01 is saved as
            // "PUMP-01 - COPY" with ActiveSchedules reset to 0.
            var refID = equipment.ID;
            equipment.ID = Guid.Empty;
            equipment.Code = equipment.Code + " - COPY";
            equipment.ActiveSchedules = 0;
            equipment.CommitChanges();
            // The equipment must be saved before the schedules, because equipment.ID is read
            // afterwards as the new owner of each copied schedule.
            new Client<Equipment>().Save(equipment, "Equipment Item Duplicated");

            Progress.SetMessage("Duplicating Schedules");
            var scheds = new Client<Schedule>().Load(
                FilterBuilder.IsEqualTo<Schedule, Guid>(
                    x => x.DocumentID,
                    refID
                )
            );
            // Each schedule loses its ID and is repointed at the new equipment, then all of them
            // are saved in one call.
            foreach (var entity in scheds)
            {
                entity.ID = Guid.Empty;
                entity.DocumentID = equipment.ID;
                entity.CommitChanges();
            }
            
            new Client<Schedule>().Save(scheds, "Equipment Item Duplicated");

            if (result == MessageBoxResult.Yes)
            {
                Progress.SetMessage("Duplicating Document References");
                var docrefs = new Client<EquipmentDocument>().Load(
                    FilterBuilder.IsEqualTo<EquipmentDocument, Guid>(
                        x => x.Entity.ID,
                        refID
                    )
                );
                // Only the link records are copied, each with a cleared ID and its Entity.ID
                // pointing at the new equipment.
                foreach (var entity in docrefs)
                {
                    entity.ID = Guid.Empty;
                    entity.Entity.ID = equipment.ID;
                    entity.CommitChanges();
                }
                
                new Client<EquipmentDocument>().Save(docrefs, "Equipment Item Duplicated");
            }

            Progress.Close();
            MessageBox.Show($"{equipment.Code} created!");
            // True is returned only after the whole duplication finishes; every early exit returns
            // false.
            return true;
        }

        protected override void Reload(Filters<Equipment> criteria, Columns<Equipment> columns, ref SortOrder<Equipment> sort, CancellationToken token, Action<CoreTable, Exception> action)
        {
            // Both filters are added to the criteria before the base query runs, and each one is
            // skipped only when its ID is FullGuid.
            if(GroupID != CoreUtils.FullGuid)
                criteria.Add(FilterBuilder.IsEqualTo<Equipment, Guid>(x => x.Group.ID, GroupID));
            if (CustomerID != CoreUtils.FullGuid)
                criteria.Add(FilterBuilder.IsEqualTo<Equipment, Guid>(x => x.Customer.ID, CustomerID));
            base.Reload(criteria, columns, ref sort, token, action);
        }

        private bool ShowSpecificationSheet(CoreRow arg)
        {
            if (arg is null) return false;

            // documentid is nullable, so a row with no specification link returns without
            // querying.
            var documentid = arg.EntityLinkID<Equipment, ImageDocumentLink>(x => x.SpecificationSheet);
            if (documentid.HasValue == false) return false;
            var image = new Client<Document>().Load(
                FilterBuilder.IsEqualTo<Document, Guid>(
                    x => x.ID,
                    documentid
                )
            ).FirstOrDefault();
            if (image is null)
            {
                MessageBox.Show($"Unable to Load Document");
                return false;
            }

            // The temp file gets the stored file's extension so the shell can pick the matching
            // program. For example, a .pdf sheet opens in the default PDF viewer.
            var ext = Path.GetExtension(image.FileName);

            var filename = Path.GetTempFileName();
            filename = Path.ChangeExtension(filename, ext);
           
            File.WriteAllBytes(filename, image.Data);

            // The "open" verb with shell execute hands the file to whatever program is registered
            // for its extension.
            Process.Start(new ProcessStartInfo { Verb = "open", WindowStyle = ProcessWindowStyle.Normal, FileName = filename, UseShellExecute = true });
            
            return false;
        }

        readonly ImageSource specification = Lucide.png;

        private ImageSource SpecificationImage(CoreRow arg)
        {
            if (arg is null) return specification;
            if (arg.EntityLinkID<Equipment, ImageDocumentLink>(x => x.SpecificationSheet).HasValue)
                return specification;
            return null;
        }

        public override bool EditItems(Equipment[] items, Func<Type, CoreTable> PageDataHandler = null, bool PreloadPages = false)
        {
            // After a successful edit, if any edited item no longer matches the grid's customer,
            // or its group when a group filter is set, the grid is refreshed and false is returned
            // in place of the base result.
            var result = base.EditItems(items, PageDataHandler, PreloadPages);
            if (result)
            {
                var customer = items.Any(x => x.Customer.ID != CustomerID);
                var group = GroupID != CoreUtils.FullGuid ? items.Cast<Equipment>().Any(x => x.Group.ID != GroupID) : false;
                if (customer || group)
                {
                    Refresh(false, true);
                    return false;
                }
            }

            return result;
        }

        protected override BaseEditor GetEditor(object item, DynamicGridColumn column)
        {
            // When the grid is not limited to one customer, meaning CustomerID is FullGuid, the
            // Customer.ID column gets a NullEditor; otherwise the base editor is used.
            if (String.Equals(column.ColumnName,
                    CoreUtils.GetFullPropertyName<Equipment, Guid>(x => x.Customer.ID, ".")) &&
                CustomerID == CoreUtils.FullGuid)
            {
                return new NullEditor();
            }

            return base.GetEditor(item, column);
        }
    }
}
