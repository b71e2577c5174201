/*
 * Main quote list. It sorts quotes by number, newest first, and can be narrowed to one status. It
 * also supplies the editor used to add and edit quotes. Setting StatusID stores the status and
 * refreshes; Reload then adds a status filter unless the ID is empty. LoadEditorPages strips the
 * child-entity grids and document grids from the quote editor. A change of customer in the editor
 * makes the contact editor reconfigure itself.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;

using Selnoto.Classes;

using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;

namespace PrivaTor
{
    public class QuoteGrid : DynamicDataGrid<Quote>
    {
        private Guid _statusid = Guid.Empty;
        public QuoteGrid() : base()
        {
            HiddenColumns.Add(x => x.ID);
            HiddenColumns.Add(x => x.Job.ID);
            HiddenColumns.Add(x => x.Number);
            HiddenColumns.Add(x => x.Customer.ID);
            HiddenColumns.Add(x => x.Customer.Code);
            HiddenColumns.Add(x => x.Customer.Name);
            HiddenColumns.Add(x => x.Contact.ID);

            // Adds one hidden column under SiteAddress for every Address column, optional ones
            // included, so the whole address is covered without naming each field.
            var siteAddress = new Column<Quote>(x => x.SiteAddress);
            foreach (var addressColumn in new Columns<Address>(ColumnTypeFlags.IncludeOptional))
            {
                HiddenColumns.Add(siteAddress.SubColumn(addressColumn));
            }

            HiddenColumns.Add(x => x.Account.ID);
            HiddenColumns.Add(x => x.Account.Code);
            HiddenColumns.Add(x => x.Account.Name);
            HiddenColumns.Add(x => x.Title);
            HiddenColumns.Add(x => x.Request);
            HiddenColumns.Add(x => x.Notes);
            HiddenColumns.Add(x => x.Status.ID);
            HiddenColumns.Add(x => x.ExTax);
        }

        public override DynamicEditorPages LoadEditorPages(Quote item)
        {
            var result = base.LoadEditorPages(item);
            // These calls come before the local function's declaration, which C# allows; each
            // removes at most one page.
            RemovePage<QuoteDiagram>();
            RemovePage<QuoteTakeoff>();
            RemovePage<QuoteDesign>();
            RemovePage<QuoteSpreadsheet>();
            RemovePage<QuoteContract>();
            RemovePage<QuoteProposal>();
            // Matches the first page that is a dynamic grid whose type has exactly two generic
            // arguments, the last being T. Example: a page typed with Quote and QuoteTakeoff as
            // arguments is removed by RemovePage<QuoteTakeoff>. Only that first match is removed,
            // and nothing happens if none is found.
            void RemovePage<T>() where T : Entity, new()
            {
                var thisPage = result.FirstOrDefault(x => x is IDynamicGrid && x.GetType().GetGenericArguments().Length == 2 && x.GetType().GetGenericArguments().Last() == typeof(T));

                if (thisPage != null)
                    result.Remove(thisPage);
            }

            // Removes every document grid page, whatever its generic arguments, which the
            // two-argument match above would not catch.
            result.RemoveAll(x => x is QuoteDocumentGrid);

            return result;
        }

        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);
            options.RecordCount = true;
            options.SelectColumns = true;
            options.AddRows = true;
            options.EditRows = true;
            options.FilterRows = true;
        }

        protected override void CustomiseEditor(IDynamicEditorForm form, Quote[] items, DynamicGridColumn column, BaseEditor editor)
        {
            base.CustomiseEditor(form, items, column, editor);

            // Only the customer code popup is changed: it offers "add" just when the user may edit
            // customers.
            if (column.ColumnName == new Column<Quote>(x => x.Customer.ID).Property &&
                editor is CodePopupEditor codeEditor)
            {
                codeEditor.CanAdd = Security.CanEdit<Customer>();
            }
        }

        public Guid StatusID
        {
            get
            {
                return _statusid;
            }
            set
            {
                // Every assignment refreshes, even when the value is unchanged.
                _statusid = value;
                Refresh(false, true);
            }
        }

        protected override void Reload(Filters<Quote> criteria, Columns<Quote> columns, ref SortOrder<Quote> sort, CancellationToken token, Action<CoreTable, Exception?> action)
        {
            // Guid.Empty means all statuses, so no filter is added.
            if (_statusid != Guid.Empty)
                criteria.Add(Filter<Quote>.Where(x => x.Status.ID).IsEqualTo(_statusid));

            // The incoming sort is always replaced, so quotes come back by descending Number
            // whatever the caller asked for.
            sort = new SortOrder<Quote>(x => x.Number, SortDirection.Descending);

            base.Reload(criteria, columns, ref sort, token, action);
        }

        protected override Dictionary<string, object?> EditorValueChanged(IDynamicEditorForm editor, Quote[] items, string name, object? value)
        {
            var result = base.EditorValueChanged(editor, items, name, value);

            // Only a change to the customer field triggers this; the contact editor is
            // reconfigured if the form has one.
            if (name.Equals(new Column<Quote>(x => x.Customer.ID).Property))
            {
                var contactEditor = editor.FindEditor(new Column<Quote>(x => x.Contact.ID).Property);

                if (contactEditor != null)
                {
                    contactEditor.Configure();
                }
            }

            return result;
        }

    }
}
