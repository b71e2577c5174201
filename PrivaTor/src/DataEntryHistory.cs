/*
 * Shows archived data entry documents in a grid and lets the user put selected ones back into use.
 * The constructor loads saved filter settings, and each filter change is written straight back to
 * user configuration so the choice survives restarts. Reload limits every query to documents whose
 * Archived stamp is set. DoReopen clears that stamp and saves, so the re-opened rows drop out on
 * the refresh that follows.
 */
using Selnoto.Classes;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.Database;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using PRS.Shared;
using System;
using System.Collections.Generic;
using System.Linq;
using ObmeLor.Clients;
using Syncfusion.Pdf;
using Syncfusion.Pdf.Parsing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Timer = System.Timers.Timer;


namespace PrivaTor
{
    public class DataEntryHistorySettings : IUserConfigurationSettings
    {
        [Obsolete]
        private CoreFilterDefinition? _currentFilter;

        [Obsolete]
        public CoreFilterDefinition? CurrentFilter
        {
            get => _currentFilter;
            set
            {
                // Setting a non-null legacy filter replaces Filters with a one-item selection;
                // assigning null leaves Filters as it was.
                if (value != null)
                    Filters = new DynamicGridSelectedFilterSettings(new List<ICoreFilterDefinition> { value }, false, "");
            }
        }

        public DynamicGridSelectedFilterSettings Filters { get; set; } = new();
    }

    public class DataEntryHistory : DynamicDataGrid<DataEntryDocument>
    {
        private static readonly ImageSource link = Lucide.link;

        private DataEntryHistorySettings _settings;

        public DataEntryHistory()
        {
            _settings = new UserConfiguration<DataEntryHistorySettings>().Load();
            FilterComponent.SetSettings(_settings.Filters, false);
            FilterComponent.OnFiltersSelected += FilterComponent_OnFilterSelected;

            HiddenColumns.Add(x => x.Tag.ID);
            HiddenColumns.Add(x => x.Tag.AppliesTo);
            HiddenColumns.Add(x => x.Document.ID);
            HiddenColumns.Add(x => x.EntityID);

            HiddenColumns.Add(x => x.Archived);

            ActionColumns.Add(new DynamicImageColumn(LinkedImage)
            {
                Position = DynamicActionColumnPosition.Start
            });

            AddButton("Re-Open", Lucide.copy, ReopenClick);
        }
        
        /// <summary>
        /// Returns the link icon for the header cell (null row) and for rows whose EntityID is
        /// non-empty; rows with no linked entity get no image.
        /// </summary>
        private ImageSource? LinkedImage(CoreRow? arg)
        {
            if (arg == null)
                return link;
            if (arg.Get<DataEntryDocument, Guid>(x => x.EntityID, true) != Guid.Empty)
                return link;

            return null;
        }

        private void FilterComponent_OnFilterSelected(DynamicGridSelectedFilterSettings settings)
        {
            // Saved on every selection, so the next DataEntryHistory that is built loads the same
            // filters in its constructor.
            _settings.Filters = settings;
            new UserConfiguration<DataEntryHistorySettings>().Save(_settings);
        }

        private bool ReopenClick(Button sender, CoreRow[] rows)
        {
            DoReopen();
            return false;
        }

        public void DoReopen()
        {
            if (SelectedRows?.Any() != true)
                return;
            
            // Rows are turned into objects first, so the whole selection goes to the server in one
            // Save call with a shared note.
            var docs =  SelectedRows.Select(x => x.ToObject<DataEntryDocument>()).ToArray();
            foreach (var doc in docs)
                doc.Archived = DateTime.MinValue;
            new Client<DataEntryDocument>().Save(docs, "Re-opened from Data Entry Screen");
            Refresh(false, true);
        }

        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);
            // Clearing after the base call drops every default option, leaving only the ones
            // switched on below.
            options.Clear();
            options.ShowHelp = true;
            options.Print = true;
            options.MultiSelect = true;
            options.RecordCount = true;
            options.SelectColumns = true;
            options.FilterRows = true;
        }

        protected override void Reload(Filters<DataEntryDocument> criteria, Columns<DataEntryDocument> columns,
            ref SortOrder<DataEntryDocument> sort, System.Threading.CancellationToken token,
            Action<CoreTable, Exception> action)
        {
            // Added to the caller's criteria before the base load, so user filters can narrow the
            // list but never bring in unarchived documents.
            criteria.Add(FilterBuilder.IsNotEqualTo(Filter<DataEntryDocument>.Where(x => x.Archived), DateTime.MinValue));
            base.Reload(criteria, columns, ref sort, token, action);
        }
    }
}
