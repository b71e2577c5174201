/*
 * A dialog that lets the user pick a Logikal project, then one of its phases, then one or more
 * elevations, and hands the fetched data to a caller-supplied callback. Depending on
 * project-number settings, the project list is filtered by the job's number, or the project is
 * taken straight from the job's source reference and the project rows are hidden. Selecting a
 * project loads its phases, and selecting a phase loads its elevations. Both grids share the
 * chosen project ID. OK fetches either one combined bill of materials or per-elevation details and
 * closes only when the callback returns true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Selnoto.Classes;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Integration.Logikal;
using ObmeLor.Wpf;
using PrivaTor.Integrations.Logikal;

namespace PrivaTor
{
    public partial class LogikalElevationSelection : Window
    {
        /// <summary>
        /// Optional job whose number or source reference decides how the project is found when the
        /// window loads.
        /// </summary>
        private readonly Job? _job;
        /// <summary>
        /// Chooses in OK_Click whether one combined bill of materials or separate elevation details
        /// are requested.
        /// </summary>
        private LogikalElevationSelectionType _type;
        /// <summary>
        /// Receives the chosen project and the fetched BOM data. Its return value decides whether
        /// the dialog closes with a true result.
        /// </summary>
        private Func<LogikalProject, ILogikalBOM<LogikalDiscount, LogikalGroup, LogikalStyle, LogikalSupplier, LogikalProfile, LogikalGasket, LogikalComponent, LogikalGlass, LogikalLabour>[], bool>? _callback;

        /// <summary>
        /// Sum of the Quantity column over the selected elevation rows, set in OK_Click before the
        /// data request is made.
        /// </summary>
        public double SelectedWindowsQuantity { get; private set; }
        
        public LogikalElevationSelection(Job? job, LogikalElevationSelectionType type, Func<LogikalProject, ILogikalBOM<LogikalDiscount, LogikalGroup, LogikalStyle, LogikalSupplier, LogikalProfile, LogikalGasket, LogikalComponent, LogikalGlass, LogikalLabour>[], bool> callback)
        {
            _type = type;
            InitializeComponent();
            _job = job;
            _callback = callback;
            
            Projects.Refresh(true);
            Phases.Refresh(true);
            // Multi-select lets OK_Click send several elevation IDs in one request.
            Elevations.Options.MultiSelect = true;
            Elevations.Refresh(true);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // With project numbers in use, the project grid is searched by the job number with the
            // configured prefix removed. For example, prefix "P" and job "P1234" give "1234". A
            // job number without that prefix searches with an empty number.
            if (LogikalClient.Instance.Settings.UseLogikalProjectNumber)
            {
                if (string.IsNullOrWhiteSpace(LogikalClient.Instance.Settings.ProjectPrefix))
                {
                    Projects.JobNumber = _job?.JobNumber ?? "";
                }
                else if (_job?.JobNumber?.StartsWith(LogikalClient.Instance.Settings.ProjectPrefix) ?? false)
                {
                    Projects.JobNumber = _job?.JobNumber?.Substring(LogikalClient.Instance.Settings.ProjectPrefix.Length) ?? "";
                }
                else
                {
                    Projects.JobNumber = "";
                }
                Projects.Get();
            }
            else
            {
                // When the job's source reference parses to a project ID, the project and splitter
                // rows collapse to zero height and phases load directly for that ID. The project
                // list is still fetched with an empty job number afterwards.
                if (LogikalProject.ParseReference(_job?.SourceRef, out var projectId))
                {
                    ProjectRow.Height = new GridLength(0);
                    SplitterRow.Height = new GridLength(0);
                    LogikalClient.Instance.GetProject(projectId).Success<LogikalProjectResponse<LogikalProject>>(response =>
                    {
                        // Replaces _project once the response arrives, so the callback receives
                        // the job's project rather than the blank default.
                        _project = response.Project;
                    });
                    Phases.ProjectID = projectId;
                    Elevations.ProjectID = projectId;
                    Phases.Get();

                }
                Projects.JobNumber = "";
                Projects.Get();
            }
        }

        /// <summary>
        /// Starts as an empty project so the callback is never handed null, even before any project
        /// has been selected or fetched.
        /// </summary>
        private LogikalProject _project = new LogikalProject();
        private void Projects_OnSelectItem(object sender, DynamicGridSelectionEventArgs e)
        {
            
            if (e.Rows?.Any() ?? false)
            {
                // Only the first selected row counts. Its index maps back into the grid's Items
                // list.
                _project = Projects.Items[e.Rows[0].Index];
                GetPhases(_project.ID);
            }
        }

        private void GetPhases(Guid id)
        {
            Phases.ProjectID = id;
            // Elevations need the same project ID later for OK_Click's requests, so it is set here
            // along with the phases.
            Elevations.ProjectID = id;
            Phases.Get();
        }
        
        private void Phases_OnSelectItem(object sender, DynamicGridSelectionEventArgs e)
        {
            // With no selected row the phase becomes an empty string, and elevations are still
            // requested for it.
            var phase = e.Rows?.FirstOrDefault()?.Get<LogikalPhase, string>(x => x.ID) ?? "";
            GetElevations(phase);
        }

        private void GetElevations(string phase)
        {
            Elevations.Phase = phase;
            Elevations.Get();
        }

        private void Elevations_OnSelectItem(object sender, DynamicGridSelectionEventArgs e)
        {
            var id = e.Rows?.FirstOrDefault()?.Get<LogikalElevationSummary, Guid>(x => x.ID) ?? Guid.Empty;
            // OK is enabled only when the first selected row yields a non-empty elevation ID.
            OK.IsEnabled = id != Guid.Empty;
        }

        private void Projects_AfterRefresh(object sender, AfterRefreshEventArgs args)
        {
        }

        private void Phases_AfterRefresh(object sender, AfterRefreshEventArgs args)
        {
        }
        
        private void UpdateStatus(LogikalResponse response)
        {
            Status.Content = response.ToString();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            var close = false;
            var elevations = Elevations.SelectedRows.Select(r => r.Get<LogikalElevationSummary, Guid>(c => c.ID)).ToArray();
            // For example, selected rows with quantities 2 and 3 give 5.
            SelectedWindowsQuantity = Elevations.SelectedRows.Sum(r => r.Get<LogikalElevationSummary, double>(c => c.Quantity));
            
            // BillOfMaterials sends all selected IDs in one request and passes the single returned
            // BOM to the callback as a one-element array.
            if (_type == LogikalElevationSelectionType.BillOfMaterials)
            {
                LogikalClient.Instance.GetBillOfMaterials(Elevations.ProjectID, elevations)
                    .Always(UpdateStatus)
                    .Error(error =>
                    {
                        MessageWindow.ShowMessage(error.Message, "Error");
                    }, LogikalStatus.Failed)
                    .Success<LogikalBOMResponse<LogikalBOM, LogikalDiscount, LogikalGroup, LogikalStyle, LogikalSupplier, LogikalProfile, LogikalGasket, LogikalComponent, LogikalGlass, LogikalLabour>>(response =>
                    {
                        close = _callback(_project, new [] {response.BOM}); 
                    });
            }
            else
            {
                var bok = true;
                LogikalClient.Instance.GetElevationDetails(Elevations.ProjectID, elevations)
                    .Always(UpdateStatus)
                    .Error(error =>
                    {
                        // A failed request clears bok, so the dialog stays open after the error
                        // message.
                        bok = false;
                        MessageWindow.ShowMessage(error.Message, "Error");
                    }, LogikalStatus.Failed)
                    .Success<LogikalElevationDetailResponse<LogikalElevationDetail, LogikalDiscount, LogikalGroup, LogikalStyle, LogikalSupplier, LogikalProfile, LogikalGasket, LogikalComponent, LogikalGlass, LogikalLabour>>(response =>
                    {
                        // Elevation details that do not implement the BOM interface are dropped by
                        // OfType before the callback sees them.
                        bok = bok && _callback(_project, response.Elevations.OfType<ILogikalBOM<LogikalDiscount, LogikalGroup, LogikalStyle, LogikalSupplier, LogikalProfile, LogikalGasket, LogikalComponent, LogikalGlass, LogikalLabour>>().ToArray());
                    });
                close = bok;
            }

            // The window closes with a true result only if close is true when the request chain
            // has returned.
            if (close)
                DialogResult = true;

        }

        private bool CreateBOM(IEnumerable<ObmeLor.Integration.Quaravel.IQuaravelStyle> finishes,
            IEnumerable<ObmeLor.Integration.Quaravel.IQuaravelProfile> profiles, IEnumerable<ObmeLor.Integration.Quaravel.IQuaravelGasket> gaskets, IEnumerable<ObmeLor.Integration.Quaravel.IQuaravelComponent> components,
            IEnumerable<ObmeLor.Integration.Quaravel.IQuaravelGlass> glass, IEnumerable<ObmeLor.Integration.Quaravel.IQuaravelLabour> labour)
        {
            return true;
        }
    }
    
}
