/*
 * Lists the spreadsheet records of one master entity and lets the user create, open, supercede and
 * save them. Master drives it all: Reload adds MasterDetailFilter to each query, CanCreateItems
 * and DoAdd refuse to act without a master ID, and CreateItem stamps that ID onto new records. New
 * records start from a context menu that offers a blank sheet, an active template for the entity
 * type, or an .xlsx file. Sheets opened in SpreadsheetWindow come back through SaveSpreadsheet,
 * and the grid refreshes after the dialog closes.
 */
using Selnoto.Classes;

using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.DynamicGrid.Spreadsheet;
using ObmeLor.Wpf;
using ObmeLor.WPF;
using Microsoft.Win32;

using PRS.Shared;

using PrivaTor;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Lucide = PRS.Shared.Lucide;

using CoreUtils = ObmeLor.Core.CoreUtils;

namespace PrivaTor
{
    public abstract partial class SpreadsheetGrid<TSpreadsheet, TEntity, TEntityLink> : DynamicDataGrid<TSpreadsheet>, IMasterDetailControl<TEntity, TSpreadsheet>, IMasterDetailControl<TEntity>
        where TSpreadsheet : EntitySpreadsheet<TEntity, TEntityLink>, new()
        where TEntity : Entity, IPersistent, IRemotable, new()
        where TEntityLink : EntityLink<TEntity>, new()
    {
        public TEntity? Master { get; set; }

        public Filter<TSpreadsheet> MasterDetailFilter
        {
            get
            {
                // A null Master and a Master with an empty ID are treated alike, and both get a
                // None filter instead of a filter on Guid.Empty.
                if ((Master?.ID ?? Guid.Empty) != Guid.Empty)
                    return Filter<TSpreadsheet>.Where(x => x.Parent!.ID).IsEqualTo(Master!.ID);
                else
                    return new Filter<TSpreadsheet>().None();
            }
        }

        /// <summary>
        /// Menu captions keyed by template ID, filled on the first DoAdd and reused after that, so
        /// later template changes do not show in this instance.
        /// </summary>
        Dictionary<Guid, string>? templates;

        protected override void Init()
        {
            base.Init();

            ActionColumns.Add(
                new DynamicImageColumn(
                    EditImage,
                    EditSpreadsheet)
                {
                    Position = DynamicActionColumnPosition.Left
                }
            );
            // Superceded is added as a hidden column because SupercededImage and SupercedeDocument
            // both read it from the row.
            HiddenColumns.Add(x => (object)x.Superceded);
            ActionColumns.Add(
                new DynamicImageColumn(
                    SupercededImage,
                    SupercedeDocument
                )
            );
        }

        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);

            // Clearing first means only these four options stay on, whatever the base call set.
            options.Clear();
            options.AddRows = true;
            options.EditRows = true;
            options.DeleteRows = true;
            options.RecordCount = true;
        }

        protected override void Reload(Filters<TSpreadsheet> criteria, Columns<TSpreadsheet> columns, ref SortOrder<TSpreadsheet>? sort, CancellationToken token, Action<CoreTable, Exception?> action)
        {
            criteria.Add(MasterDetailFilter);
            base.Reload(criteria, columns, ref sort, token, action);
        }
        private ImageSource SupercededImage(CoreRow? row)
        {
            // A null row gets the plain check icon; otherwise the alert icon shows whenever
            // Superceded holds any date other than DateTime.MinValue.
            if (row is null) return Lucide.check_circle;
            return row.Get<TSpreadsheet, DateTime>(x => x.Superceded) != DateTime.MinValue ? Lucide.circle_alert : Lucide.check_circle;
        }


        private bool SupercedeDocument(CoreRow row)
        {
            // Toggles the flag: an empty date becomes DateTime.Now and any set date is reset to
            // DateTime.MinValue. Only ID and Superceded are set on the object that is saved; the
            // full record is not loaded.
            var id = row.Get<TSpreadsheet, Guid>(x => x.ID);
            var date = row.Get<TSpreadsheet, DateTime>(x => x.Superceded);
            var document = new TSpreadsheet()
            {
                Superceded = CoreUtils.IsEmpty(date) ? DateTime.Now : DateTime.MinValue
            }.SetID(id);
            var client = new Client<TSpreadsheet>();
            client.Save(document);
            return true;
        }

        private ImageSource? EditImage(CoreRow arg)
        {
            return Lucide.pencil;
        }

        /// <summary>
        /// Opens the row's record in a modal SpreadsheetWindow, refreshes the grid itself once the
        /// window closes, and then returns false.
        /// </summary>
        private bool EditSpreadsheet(CoreRow row)
        {
            var window = new SpreadsheetWindow(LoadItem(row));
            window.OnSave += SaveSpreadsheet;
            window.ShowDialog();
            Refresh();
            return false;
        }

        private void SaveSpreadsheet(object sender, SpreadsheetSaveArgs args)
        {
            if (args.Spreadsheet is not TSpreadsheet spreadsheet)
                return;
            // Save As stores the workbook as a new record.
            if (args.SaveAs)
                spreadsheet.ID = Guid.Empty;
            // The window's workbook bytes replace Data before the save.
            spreadsheet.Data = args.Data;
            new Client<TSpreadsheet>().Save(spreadsheet, "Saved by PRS Spreadsheet");
        }

        protected override void DoDoubleClick(object? sender, DynamicGridCellClickEventArgs args)
        {
            // A double click with rows selected opens the first selected row in the spreadsheet
            // window instead of running the base behaviour.
            if (SelectedRows.Any())
                EditSpreadsheet(SelectedRows.First());
            else
                base.DoDoubleClick(sender, args);
        }

        protected override bool CanCreateItems()
        {
            return base.CanCreateItems() && (Master?.ID ?? Guid.Empty) != Guid.Empty;
        }

        public override TSpreadsheet CreateItem()
        {
            var item = base.CreateItem();
            // Without a master, the parent ID is Guid.Empty and Synchronise gets a fresh TEntity.
            item.Parent.ID = Master?.ID ?? Guid.Empty;
            item.Parent.Synchronise(Master ?? new TEntity());
            return item;
        }

        private void LoadSpreadsheet(Guid id)
        {
            var item = CreateItem();
            
            // Guid.Empty is the value the Blank Spreadsheet menu item passes, so in that case the
            // template lookup is skipped and an empty item opens.
            if (id != Guid.Empty)
            {
                var template = new Client<SpreadsheetTemplate>()
                    .Query(Filter<SpreadsheetTemplate>.Where(x => x.ID).IsEqualTo(id), null, null, null)
                    .Rows.FirstOrDefault()
                    ?.ToObject<SpreadsheetTemplate>();
                // A template deleted or deactivated since the menu was built leaves this null, so
                // the user is told and nothing is created.
                if (template is null)
                {
                    MessageWindow.ShowMessage("The selected template is no longer available.", "Template not found");
                    return;
                }
                // Code, description and workbook data are copied from the template, and the parent
                // link set by CreateItem stays.
                item.Code = template.Code;
                item.Description = template.Description;
                item.Data = template.Data;
            }
            
            var window = new SpreadsheetWindow(item);
            window.OnSave += SaveSpreadsheet;
            window.ShowDialog();
            Refresh();
        }

        protected override void DoAdd(bool openEditorOnDirectEdit = false)
        {
            if ((Master?.ID ?? Guid.Empty) == Guid.Empty)
            {
                // The message uses the last dot-separated part of the entity name, e.g. a name
                // ending in .Job gives "Please select a Job".
                MessageWindow.ShowMessage($"Please select a {CoreUtils.EntityName(typeof(TEntity)).Split(".").Last()}", $"No {CoreUtils.EntityName(typeof(TEntity)).Split(".").Last()} selected!");
                return;
            }

            var menu = new ContextMenu();
            // Templates are matched on AppliesTo against that same short entity name and on Active
            // being true, and each caption reads "Code: Description".
            if (templates is null)
                templates = new Client<SpreadsheetTemplate>()
                    .Query(
                        Filter<SpreadsheetTemplate>.Where(x => x.AppliesTo).IsEqualTo(CoreUtils.EntityName(typeof(TEntity)).Split(".").Last())
                        .And(x => x.Active).IsEqualTo(true), null, null, null)
                    .ToDictionary<SpreadsheetTemplate, Guid, string>(
                        x => x.ID,
                        r => $"{r.Get<SpreadsheetTemplate, string>(c => c.Code)}: {r.Get<SpreadsheetTemplate, string>(c => c.Description)}",
                        null
                    );

            menu.AddItem(
                "Blank Spreadsheet",
                null,
                Guid.Empty,
                LoadSpreadsheet
            );
            if (templates.Count != 0)
            {
                menu.AddSeparatorIfNeeded();
                foreach (var id in templates.Keys)
                {
                    menu.AddItem(
                        templates[id],
                        null,
                        id,
                        LoadSpreadsheet
                    );
                }
            }
            menu.AddSeparatorIfNeeded();
            menu.AddItem(
                "Load from file",
                null,
                AddFile
            );
            menu.IsOpen = true;
        }

        void AddFile()
        {
            var open = new OpenFileDialog();
            open.Filter = "Excel Files (*.xlsx)|*.xlsx";
            if (open.ShowDialog() == true)
            {
                // A file picked here goes through EditItems, the grid's normal editor, rather than
                // SpreadsheetWindow, with its bytes preloaded into Data.
                var bytes = File.ReadAllBytes(open.FileName);
                var item = CreateItem();
                item.Data = bytes;
                EditItems(new[] { item });
                Refresh();
            }
        }
    }
}
