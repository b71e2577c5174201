/*
 * A data grid for cost sheets that by default loads only active sheets; a toolbar button flips a
 * flag that Reload reads on each load to decide whether to add the Active filter. A left-hand
 * image column shows an icon only on rows whose Documents count is above zero. Clicking that icon
 * queries the row's CostSheetDocument records under a wait cursor and opens them in a
 * DocumentEditor, with saving gated by a security token. A Clone button passes exactly one
 * selected row to the base Duplicate, naming the kit and document types alongside it.
 */
using System;
using System.Linq;
using Syncfusion.Data;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.WPF;
using PRS.Shared;
using Lucide = PRS.Shared.Lucide;
using Filters = ObmeLor.Core.Filters<Selnoto.Classes.CostSheet>;

namespace PrivaTor
{
    class CostSheetGrid : DynamicDataGrid<CostSheet>
    {
        /// <summary>
        /// Read by Reload on every load; false means only sheets with Active = true are requested.
        /// </summary>
        private bool bShowAll = false;
        
        protected override void Init()
        {
            base.Init();

            HiddenColumns.Add(x => x.Code);
            HiddenColumns.Add(x => x.LastUpdate);
            HiddenColumns.Add(x=> x.Documents);
            
            // DocumentsImage returns null for rows with no documents, so the icon and its click
            // appear only where documents exist.
            ActionColumns.Add(new DynamicImageColumn(DocumentsImage, DocumentsClick)
            {
                Position = DynamicActionColumnPosition.Left
            });
            
            AddEditButton("Clone", Lucide.copy, CloneCostSheet, DynamicGridButtonPosition.Left);
            // ToggleVisible rewrites this button's caption, so the initial text must match the
            // starting false value of bShowAll.
            AddButton("Show All", null, ToggleVisible);

        }

        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);
            options.RecordCount = true;
            options.AddRows = true;
            options.DeleteRows = true;
            options.EditRows = true;
            options.FilterRows = true;
            options.SelectColumns = true;
            options.MultiSelect = true;
        }
        
        private bool CloneCostSheet(System.Windows.Controls.Button sender, CoreRow[] rows)
        {
            // Cloning needs exactly one source row; null, empty and multi-row selections stop here
            // with a message.
            if (rows == null || rows.Length != 1)
            {
                MessageBox.Show("Please select a single cost sheet to duplicate!");
                return false;
            }

            return Duplicate(rows.First(), x => x.Code, typeof(CostSheetKit), typeof(CostSheetDocument));
        }


        private bool DocumentsClick(CoreRow arg)
        {
            if(arg == null)
                return false;
            var costSheetID = arg.Get<CostSheet, Guid>(x => x.ID);
            
            // Because this can take a while, show the wait cursor whilst it runs
            CostSheetDocument[] documents;
            using (new WaitCursor()){
                documents = Client.Query(Filter<CostSheetDocument>.Where(x => x.Entity.ID).IsEqualTo(costSheetID),
                    DocumentEditor.RequiredColumns<CostSheetDocument>()).ToArray<CostSheetDocument>();
            }


            if (documents.Length > 0)
            {
                var dlg = new DocumentEditor(documents);
                dlg.SaveAllowed = Security.IsAllowed<CanSaveFactoryFloorDrawings>();
                dlg.ShowDialog();
            }
            else
                MessageBox.Show("No Documents Available!");
            // Returns false on every path, whether the editor was shown or the no-documents
            // message was.
            return false;
        }
        
        private readonly ImageSource docs = PRS.Shared.Lucide.png;
        
        private ImageSource DocumentsImage(CoreRow arg)
        {
            // A null row still gets the icon; a real row gets it only when its document count is
            // positive.
            if (arg == null) return docs;
            return arg.Get<CostSheet, int>(x => x.Documents) > 0 ? docs : null;
        }

        private bool ToggleVisible(System.Windows.Controls.Button arg1, CoreRow[] arg2)
        {
            bShowAll = !bShowAll;
            // The caption names the state the next click switches to: while all sheets are shown
            // it offers "Active Only".
            arg1.Content = bShowAll ? "Active Only" : "Show All";
            return true;
        }

        protected override void Reload(Filters criteria, Columns<CostSheet> columns, ref SortOrder<CostSheet> sort, CancellationToken token, Action<CoreTable, Exception> action)
        {
            // The Active = true condition is added to the incoming criteria before the base load,
            // so turning bShowAll on simply omits it.
            if (!bShowAll)
            {
                criteria.Add(FilterBuilder.IsEqualTo(Filter<CostSheet>.Where(x => x.Active), true));
            }

            base.Reload(criteria, columns, ref sort, token, action);
        }
    }
}
