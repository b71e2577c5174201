/*
 * A data grid of picking lists that sets which grid operations are allowed and adjusts editors
 * from each list's state. It can split one list into a new list, optionally moving items with zero
 * actual quantity, and it can raise or lower the box count. Row icons are chosen by whether date
 * fields such as Filled, StockUpdated or Archived are set. The bSplitting flag is shared state: it
 * stays true while the split editor is open, so CustomiseEditor keeps the Notes editor enabled.
 * Reloads always sort by Number, descending.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using ObmeLor.WPF;

namespace PrivaTor
{
    /// <summary>
    /// Grid bound to PickingList rows; icon callbacks, click handlers and editor hooks below all
    /// read the row's PickingList columns.
    /// </summary>
    internal class PickingListGrid : DynamicDataGrid<PickingList>
    {
        /// <summary>
        /// User settings that receive the selected filters; the whole object is saved each time a
        /// filter is chosen.
        /// </summary>
        private PickingListSettings _settings;
        /// <summary>
        /// True only while a split is being edited; read by CustomiseEditor and cleared both inside
        /// SplitPickingList before its save and again after the split returns.
        /// </summary>
        private bool bSplitting;

        /// <summary>
        /// Icons are loaded once per grid instance from pack URIs in the application's own assembly
        /// and returned by the row image callbacks.
        /// </summary>
        private readonly ImageSource barcode =
            new BitmapImage(new Uri("pack://application:,,,/privator;component/Images/barcode.png"));

        private readonly ImageSource docs =
            new BitmapImage(new Uri("pack://application:,,,/privator;component/Images/documents.png"));

        private readonly ImageSource forklift =
            new BitmapImage(new Uri("pack://application:,,,/privator;component/Images/forklift.png"));

        private readonly ImageSource printer =
            new BitmapImage(new Uri("pack://application:,,,/privator;component/Images/printer.png"));

        private readonly ImageSource tick =
            new BitmapImage(new Uri("pack://application:,,,/privator;component/Images/tick3.png"));

        private readonly ImageSource truck =
            new BitmapImage(new Uri("pack://application:,,,/privator;component/Images/truck.png"));

        private void FilterComponent_OnFilterSelected(DynamicGridSelectedFilterSettings settings)
        {
            // The chosen filters replace any earlier ones before the full settings object is
            // persisted.
            _settings.Filters = settings;
            new UserConfiguration<PickingListSettings>("").Save(_settings);
        }

        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);
            options.SelectColumns = true;
            options.AddRows = true;
            options.EditRows = true;
            options.FilterRows = true;
            // Delete stays as the base configuration left it unless the current user has delete
            // rights for PickingList.
            if (Security.CanDelete<PickingList>()) options.DeleteRows = true;
        }

        public CoreTable PickingLists { get; private set; }

        /// <summary>
        /// Only the first of the edited items is inspected, so in a multi-edit the Filled and
        /// TakenBy rules follow that first list alone.
        /// </summary>
        private void CustomiseEditor(IDynamicEditorForm sender, PickingList[] items, DynamicGridColumn column,
            BaseEditor editor)
        {
            if (column.ColumnName.Equals(nameof(PickingList.Notes)))
            {
                if (editor is NotesEditor notes) notes.AlwaysEnabled = bSplitting;
            }
            else if (column.ColumnName.Equals(nameof(PickingList.Filled)))
            {
                // Example: a list with Documents = 0 and a user without CanSkipPickingListPhotos
                // gets a hidden Filled editor; with Documents = 2 it becomes enabled.
                editor.Editable = Security.IsAllowed<CanSkipPickingListPhotos>()
                                  || items != null && items.Any() && items.First().Documents > 0
                    ? Editable.Enabled
                    : Editable.Hidden;
            }
            else if (column.ColumnName.Equals($"{nameof(PickingList.TakenBy)}.{nameof(Entity.ID)}"))
            {
                // TakenBy can only be set once the list has a Filled date; otherwise it shows but
                // is disabled.
                editor.Editable = items != null && items.Any() && !items.First().Filled.IsEmpty()
                    ? Editable.Enabled
                    : Editable.Disabled;
            }
        }

        protected override Dictionary<string, object> EditorValueChanged(IDynamicEditorForm editor,
            PickingList[] items, string name, object value)
        {
            var changes = base.EditorValueChanged(editor, items, name, value);

            // Clearing TakenBy, to null or an empty Guid, also resets Archived to MinValue and
            // returns early, so the job lookup refresh below is skipped.
            if (name.Equals($"{nameof(PickingList.TakenBy)}.{nameof(Entity.ID)}"))
                if (value == null || Equals(value, Guid.Empty))
                {
                    editor.SetEditorValue(nameof(PickingList.Archived), DateTime.MinValue);
                    return changes;
                }

            // A new Job changes which scopes are valid, so the JobScope lookup is rebuilt from the
            // edited items.
            if (name.Equals($"{nameof(PickingList.Job)}.{nameof(Entity.ID)}"))
                if (editor.FindEditor(
                            $"{nameof(PickingList.JobScope)}.{nameof(Entity.ID)}") is ILookupEditorControl
                        jobScope)
                    DefineLookups(jobScope, items, false);

            return changes;
        }

        /// <summary>
        /// Loads the documents linked to the clicked list under a wait cursor, then opens them in
        /// the editor or reports that none exist; every path returns false.
        /// </summary>
        private bool DocumentsClick(CoreRow? arg)
        {
            if (arg == null)
                return false;
            PickingListDocument[] docs;
            using (new WaitCursor())
            {
                var id = arg.Get<PickingList, Guid>(_ => _.ID, true);
                docs = Client.Query<PickingListDocument>(
                        FilterBuilder.IsEqualTo<PickingListDocument, Guid>(Filter<PickingListDocument>.Where(_ =>
                                _.Entity.ID),
                            id), DocumentEditor.RequiredColumns<PickingListDocument>())
                    .ToArray<PickingListDocument>();
            }

            if (docs.Length > 0)
            {
                // Saving edits in the document editor depends on the drawing-save permission, not
                // on picking list rights.
                IEntityDocument[] array = docs;
                var docEditor = new DocumentEditor(array)
                {
                    SaveAllowed = Security.IsAllowed<CanSaveFactoryFloorDrawings>()
                };
                docEditor.ShowDialog();
            }
            else
            {
                MessageBox.Show("No Documents Available!");
            }

            return false;
        }

        /// <summary>
        /// A null row gets the icon; a real row shows it only when its Documents count is above
        /// zero.
        /// </summary>
        private ImageSource? DocumentsImage(CoreRow? arg)
        {
            if (arg == null)
                return docs;
            if (arg.Get<PickingList, int>(_ => _.Documents, true) > 0)
                return docs;
            return null;
        }

        private bool SplitPickingListClick(Button sender, CoreRow[]? rows)
        {
            var result = false;
            // Zero, null or several selected rows are all rejected.
            if ((rows?.Length ?? 0) != 1)
            {
                MessageBox.Show("Please select a single Picking List to Split!");
                return result;
            }

            // Cancel aborts; Yes moves unpicked items to the new list; No creates the new list
            // without moving any.
            var msg = MessageWindow.ShowYesNoCancel("Do you wish to move unpicked items to the new picking list?",
                "Confirm");
            if (msg == MessageWindowResult.Cancel) return false;

            bSplitting = true;

            // Opens the standard editor on the new list alone; its result decides whether the
            // split is saved.
            bool Edit(PickingList r)
            {
                return EditItems([r], null, false);
            }

            if (SplitPickingList(rows[0], msg == MessageWindowResult.Yes, Edit)) result = true;
            bSplitting = false;

            return result;
        }

        /// <summary>
        /// Returns true only when edit accepts the new list; both copies come from the same row,
        /// one kept as the original and one turned into the new list.
        /// </summary>
        public bool SplitPickingList(CoreRow row, bool moveunpickeditems, Func<PickingList, bool> edit,
            IProgress<string>? progress = null)
        {
            var existing = row.ToObject<PickingList>();
            var pl = row.ToObject<PickingList>();
            // An empty ID and a zero Number make the save create a new record instead of
            // overwriting the original.
            pl.ID = Guid.Empty;
            pl.Number = 0;
            pl.CommitChanges();
            pl.Filled = DateTime.MinValue;
            // Unpicked means ActualQuantity equals 0.0: an item with Quantity 5 and ActualQuantity
            // 0 moves, while one with ActualQuantity 2 stays.
            var itemstomove = moveunpickeditems
                ? Client.Query<PickingListItem>(
                        FilterBuilder.IsEqualTo<PickingListItem, double>(
                            FilterBuilder.IsEqualTo<PickingListItem, Guid>(
                                Filter<PickingListItem>.Where(_ =>
                                    _.PickingList.ID),
                                existing.ID).And(_ => _.ActualQuantity),
                            0.0),
                        Columns.Required<PickingListItem>())
                    .Rows.Select(x => x.ToObject<PickingListItem>()).ToList()
                : new List<PickingListItem>();

            // With moved items "5 x Bolt" and "2 x Nut", the note lists them one per line and then
            // appends the original notes joined by a separator line.
            pl.Notes = new[] { $"Items unavailable on Picking List #{existing}:\n{string.Join("\n", itemstomove.Select(x => $"{x.Quantity} x {x.Description}"))}{string.Join("\n\n==============================", existing.Notes)}" };

            if (edit(pl))
            {
                if (progress != null) progress.Report("Creating new Picking List");
                // Cleared before saving, so the flag no longer applies once the edit has ended.
                bSplitting = false;
                new Client<PickingList>().Save(pl, $"Created by Splitting Picking List #{existing.Number}");

                if (itemstomove.Any())
                {
                    if (progress != null) progress.Report("Moving unpicked items");

                    // Each moved item is re-pointed at the new list through pl.ID, read after the
                    // save; all of them are then saved in one batch.
                    foreach (var pli in itemstomove) pli.PickingList.ID = pl.ID;

                    Client.Save(itemstomove, $"Moved from {existing.Number} to {pl.Number}");
                }

                if (progress != null) progress.Report("Updating Original Picking List");


                var notes = existing.Notes.ToList();
                // The header goes in front of the original notes so they are kept below it.
                notes.Insert(0, $"Created secondary Picking List #{pl.Number} for further action:\n\nOriginal Picking List Notes:\n");
                
                existing.Notes = notes.ToArray();
                new Client<PickingList>().Save(existing, "Split Picking List to #" + pl);

                return true;
            }

            return false;
        }

        /// <summary>
        /// Reloads the list from the server by ID instead of trusting the row values, then saves
        /// the incremented box count with an audit message; returns false only for a wrong
        /// selection count.
        /// </summary>
        private bool AddBoxClick(Button btn, CoreRow[] rows)
        {
            if (rows.Length != 1)
            {
                MessageBox.Show("Please select one row to process!");
                return false;
            }

            var id = rows.First().Get<PickingList, Guid>(_ => _.ID, true);
            var pick =
                new Client<PickingList>().Load(FilterBuilder.IsEqualTo<PickingList, Guid>(Filter<PickingList>.Where(_ => _.ID), id!))
                    .FirstOrDefault();
            if (pick != null)
            {
                pick.Boxes++;
                new Client<PickingList>().Save(pick, $"Set Number of Boxes to {pick.Boxes}");
            }
            else
            {
                MessageBox.Show("Cannot locate Picking List");
            }

            return true;
        }

        /// <summary>
        /// Same flow as AddBoxClick, but a count already at zero is left unchanged and nothing is
        /// saved.
        /// </summary>
        private bool DelBoxClick(Button btn, CoreRow[] rows)
        {
            if (rows.Length != 1)
            {
                MessageBox.Show("Please select one row to process!");
                return false;
            }

            var id = rows.First().Get<PickingList, Guid>(_ => _.ID, true);
            var pick =
                new Client<PickingList>().Load(FilterBuilder.IsEqualTo<PickingList, Guid>(Filter<PickingList>.Where(_ => _.ID), id!))
                    .FirstOrDefault();
            if (pick != null)
            {
                if (pick.Boxes > 0)
                {
                    pick.Boxes--;
                    new Client<PickingList>().Save(pick, $"Set Number of Boxes to {pick.Boxes}");
                }
            }
            else
            {
                MessageBox.Show("Cannot Locate Picking List!");
            }

            return true;
        }

        /// <summary>
        /// New lists default to the employee of the first employee role found for the role with
        /// code STORES; if either lookup finds nothing, the base default stays.
        /// </summary>
        public override PickingList CreateItem()
        {
            var result = base.CreateItem();

            var role = new Client<Role>()
                .Load(FilterBuilder.IsEqualTo<Role, string>(Filter<Role>.Where(_ => _.Code),
                    "STORES"))
                .FirstOrDefault();
            if (role != null)
            {
                var emprole = new Client<EmployeeRole>().Load(
                    FilterBuilder.IsEqualTo<EmployeeRole, Guid>(Filter<EmployeeRole>.Where(_ => _.Role.ID),
                        role.ID)).FirstOrDefault();
                if (emprole != null)
                    result.Employee.ID = emprole.Employee.ID;
            }

            return result;
        }

        /// <summary>
        /// A null row gets the icon; a real row gets it only once Filled is set, otherwise null.
        /// Shared by the label and printer icons.
        /// </summary>
        private ImageSource GetImageSource(CoreRow row, ImageSource image)
        {
            if (row == null)
                return image;
            if (!row.Get<PickingList, DateTime>(_ => _.Filled, true).IsEmpty())
                return image;
            return null;
        }

        private ImageSource GetLabelImage(CoreRow row)
        {
            return GetImageSource(row, barcode);
        }

        private ImageSource GetPrinterImage(CoreRow row)
        {
            return GetImageSource(row, printer);
        }

        private ImageSource FilledImage(CoreRow row)
        {
            if (row == null)
                return tick;

            if (!row.Get<PickingList, DateTime>(_ => _.Filled, true).IsEmpty())
                return tick;
            return null;
        }

        /// <summary>
        /// Forklift marks lists whose StockUpdated date is set.
        /// </summary>
        private ImageSource StockImage(CoreRow row)
        {
            if (row == null)
                return forklift;
            if (!row.Get<PickingList, DateTime>(_ => _.StockUpdated, true).IsEmpty())
                return forklift;
            return null;
        }

        /// <summary>
        /// Truck marks lists whose Archived date is set.
        /// </summary>
        private ImageSource DeliveryImage(CoreRow row)
        {
            if (row == null)
                return truck;
            if (!row.Get<PickingList, DateTime>(_ => _.Archived, true).IsEmpty())
                return truck;
            return null;
        }

        /// <summary>
        /// Builds one notification per employee role with code DELIVERIES, sent from the list's
        /// Employee and tied to its Job, and saves them all in a single batch; with no such roles
        /// an empty batch is saved.
        /// </summary>
        private void SendNotifications(CoreRow row)
        {
            var nots = new List<Notification>();
            foreach (var delivery in new Client<EmployeeRole>().Query(FilterBuilder.IsEqualTo<EmployeeRole, string>(
                             Filter<EmployeeRole>.Where(_ => _.Role.Code),
                             "DELIVERIES"), null).Rows)
            {
                var n = new Notification
                {
                    Title =
                        $"Picking List #{row.Get<PickingList, int>(_ => _.Number, true)} is ready",
                    Description =
                        "The picking list has been packed and labelled, and is ready to be assigned to a Delivery"
                };
                n.Sender.ID = row.Get<PickingList, Guid>(_ => _.Employee.ID, true);
                n.Employee.ID = delivery.Get<EmployeeRole, Guid>(_ => _.Employee.ID, true);

                n.Job.ID = row.Get<PickingList, Guid>(_ => _.Job.ID, true);

                nots.Add(n);
            }

            new Client<Notification>().Save(nots, "Sent Notification");
        }

        protected override void Reload(Filters<PickingList>? criteria, Columns<PickingList>? columns,
            ref SortOrder<PickingList>? sort,
            System.Threading.CancellationToken token, Action<CoreTable, Exception?> action)
        {
            // Any incoming sort is overwritten, so the highest-numbered lists always come first.
            sort = new SortOrder<PickingList>(_ => _.Number, SortDirection.Descending);

            base.Reload(criteria, columns, ref sort, token, action);
        }
    }
}
