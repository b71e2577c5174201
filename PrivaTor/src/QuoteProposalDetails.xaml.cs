/*
 * Detail panel for one quote proposal, with rich-text Preamble and Summary editors, ExTax and
 * IncTax number editors, a TaxCode lookup and the proposal's cost sheet grid. The proposal itself
 * is held by the cost sheet grid, so assigning Master hands it to the grid and then copies its
 * values into the editors. Edits to Preamble or Summary are written back to the proposal and saved
 * at once.
 */
using System;
using System.Collections.Generic;

using System.Windows;
using System.Windows.Controls;

using Selnoto.Classes;

using ObmeLor.Wpf;

using ObmeLor.Core;
using ObmeLor.Clients;


using ObmeLor.DynamicGrid;
using RichTextEditor = ObmeLor.Core.RichTextEditor;

namespace PrivaTor
{
    /// <summary>
    /// Interaction logic for QuoteProposalDetails.xaml
    /// </summary>
    public partial class QuoteProposalDetails : UserControl, IMasterDetailControl<QuoteProposal>
    {

        /// <summary>
        /// Stored only as CostSheets.Proposal; setting it reloads data but not columns, and setting
        /// it to null resets every editor and empties the cost sheet grid.
        /// </summary>
        public QuoteProposal Master
        {
            get => CostSheets.Proposal;
            set
            {
                CostSheets.Proposal = value;
                Refresh(false, true);
            }
        }

        public QuoteProposalDetails()
        {
            InitializeComponent();
            
            {
                // If the schema has no Preamble property, a fresh RichTextEditor and an empty
                // column name are used instead of the schema's cloned editor.
                var property = DatabaseSchema.Property<QuoteProposal>(x => x.Preamble);
                Preamble.EditorDefinition = property?.Editor.CloneEditor() as RichTextEditor ?? new RichTextEditor();
                Preamble.ColumnName = property?.Name ?? "";

                Preamble.Configure();
                Preamble.OnEditorValueChanged += Preamble_OnEditorValueChanged;
                Preamble.Loaded = true;
            }
            {
                var property = DatabaseSchema.Property<QuoteProposal>(x => x.Summary);
                Summary.EditorDefinition = property?.Editor.CloneEditor() as RichTextEditor ?? new RichTextEditor();
                Summary.ColumnName = property?.Name ?? "";

                Summary.Configure();
                Summary.OnEditorValueChanged += Summary_OnEditorValueChanged;
                Summary.Loaded = true;
            }
            
            ExTax.EditorDefinition = new DoubleEditor();
            ExTax.ColumnName = "ExTax";
            
            ExTax.Configure();
            ExTax.OnEditorValueChanged += ExTax_OnEditorValueChanged;
            ExTax.Loaded = true;
            
            // Unlike Preamble and Summary, the tax code editor has no fallback: the schema
            // property's editor is cloned as an ILookupEditor and given a QuoteProposal host.
            var taxCode = DatabaseSchema.PropertyStrict<QuoteProposal>(x => x.TaxCode.ID);
            TaxCode.EditorDefinition = taxCode.Editor.CloneEditor() as ILookupEditor;
            TaxCode.ColumnName = taxCode.Name;
            TaxCode.Host = new DefaultDynamicEditorHost<QuoteProposal>();
            
            TaxCode.Configure();
            TaxCode.Loaded = true;

            IncTax.EditorDefinition = new DoubleEditor();
            IncTax.ColumnName = "IncTax";

            IncTax.Configure();
            IncTax.OnEditorValueChanged += IncTax_OnEditorValueChanged;
            IncTax.Loaded = true;
        }

        /// <summary>
        /// The columns flag refreshes only the cost sheet grid's columns. The data flag copies
        /// Master's fields into the editors, using empty text, 0 or Guid.Empty when Master is null,
        /// and then reloads the cost sheet rows.
        /// </summary>
        public void Refresh(bool columns, bool data)
        {
            if (columns)
            {
                CostSheets.Refresh(columns, false);
            }
            if (data)
            {
                Preamble.Value = Master?.Preamble ?? "";
                ExTax.Value = Master?.ExTax ?? 0;
                TaxCode.Value = Master?.TaxCode.ID ?? Guid.Empty;
                IncTax.Value = Master?.IncTax ?? 0;
                Summary.Value = Master?.Summary ?? "";

                CostSheets.Refresh(false, data);
            }
        }

        private void Preamble_OnEditorValueChanged(IDynamicEditorControl sender, Dictionary<string, object> values)
        {
            // The comparison skips the save when the editor already holds the proposal's text, for
            // example if Refresh copying Master.Preamble into the editor raises this event.
            if (Master != null && !string.Equals(Master.Preamble, Preamble.Value))
            {
                Master.Preamble = Preamble.Value;
                // The save runs asynchronously; its result is ignored and any error is shown to the user.
                new Client<QuoteProposal>().Save(Master, "", (p, e) => { if (e != null) Dispatcher.Invoke(() => MessageBox.Show(e.Message)); });
            }
        }
        private void ExTax_OnEditorValueChanged(IDynamicEditorControl sender, Dictionary<string, object> values)
        {
        }
        private void IncTax_OnEditorValueChanged(IDynamicEditorControl sender, Dictionary<string, object> values)
        {
        }

        private void Summary_OnEditorValueChanged(IDynamicEditorControl sender, Dictionary<string, object> values)
        {
            // Mirrors the Preamble handler for the Summary text, including the same save that is
            // not waited on.
            if (Master != null && !string.Equals(Master.Summary, Summary.Value))
            {
                Master.Summary = Summary.Value;
                new Client<QuoteProposal>().Save(Master, "", (p, e) => { if (e != null) Dispatcher.Invoke(() => MessageBox.Show(e.Message)); });
            }
        }

    }
}
