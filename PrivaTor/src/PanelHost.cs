/*
 * Hosts the panel of the current module and builds the actions around it. Toolbar actions and
 * reports go straight to the host control, while setup actions are kept here and merged into the
 * Setup menu along with the built-in manager entries. Loading a panel stores it, subscribes to its
 * data model changes and rebuilds every action through ReloadActions. The Custom Modules, Reports
 * and Email Templates dialogs also call ReloadActions after they close. Clicks and keys are
 * counted only while a panel is loaded, and Heartbeat turns them into ModuleTracking records.
 * UnloadPanel forces a final record before the panel is asked to close.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Controls;
using Selnoto.Classes;
using Icons = PRS.Shared.Lucide;
using System.Windows.Media;
using ObmeLor.Wpf;
using ObmeLor.Core;
using ObmeLor.Core.Reports;
using ObmeLor.Scripting;
using ObmeLor.Clients;
using ObmeLor.Wpf.Reports;
using ObmeLor.WPF;
namespace PrivaTor
{
    public class PanelHost : IPanelHost
    {
        public IBasePanel? CurrentPanel { get; private set; }
        public string CurrentModuleName { get; private set; } = "";

        /// <summary>
        /// These counters and the start of the current tracking interval feed Heartbeat.
        /// TrackedTicks equal to DateTime.MinValue means no interval is open, and Heartbeat then
        /// does nothing.
        /// </summary>
        private int TrackedClicks = 0;
        private int TrackedKeys = 0;
        private DateTime TrackedTicks = DateTime.MinValue;

        /// <summary>
        /// Filled by the current panel through CreateSetupAction and CreateSetupSeparator, emptied
        /// on every ReloadActions, and read when the Setup menu is built.
        /// </summary>
        private readonly List<IPanelActionItem> SetupActions = new();

        private readonly IPanelHostControl HostControl;

        public PanelHost(IPanelHostControl hostControl)
        {
            HostControl = hostControl;
        }

        /// <summary>
        /// Input is counted only while a panel is loaded, so input between panels is charged to no
        /// module.
        /// </summary>
        public void IncrementTrackingModuleClick()
        {
            if(CurrentPanel != null)
                TrackedClicks++;
        }
        public void IncrementTrackingModuleKey()
        {
            if (CurrentPanel != null)
                TrackedKeys++;
        }

        #region Panel Host Methods

        void IPanelHost.CreatePanelAction(PanelAction action)
        {
            HostControl.CreatePanelAction(action);
        }

        void IPanelHost.CreateReport(PanelAction action)
        {
            HostControl.CreateReport(action);
        }

        /// <summary>
        /// Unlike toolbar actions and reports, setup entries stay here rather than going to the
        /// host control, so InitialiseSetupMenu can merge them with the built-in entries.
        /// </summary>
        void IPanelHost.CreateSetupAction(PanelAction action)
        {
            SetupActions.Add(action);
        }

        void IPanelHost.CreateSetupSeparator()
        {
            SetupActions.Add(new PanelActionSeparator());
        }

        private void ConfigurePanel()
        {
            if (CurrentPanel == null)
                return;
            ObmeLor.Wpf.PanelUtils.ConfigurePanel(CurrentPanel);
        }
        /// <summary>
        /// Rebuilds everything tied to a section and data model, and also runs whenever the panel
        /// raises OnUpdateDataModel. SetupActions and the host control lists are cleared before
        /// CreateToolbarButtons because the panel receives this host and adds its entries through
        /// the IPanelHost methods above; without the clear, each reload would append duplicates.
        /// </summary>
        private void ReloadActions(string sectionName, DataModel model)
        {
            // Export definitions are replaced, not appended, using the email template definitions
            // for this model.
            ReportUtils.ExportDefinitions.Clear();
            ReportUtils.ExportDefinitions.AddRange(PRSEmailUtils.CreateTemplateDefinitions(model));

            SetupActions.Clear();
            HostControl.ClearActions();
            HostControl.ClearReports();
            CurrentPanel?.CreateToolbarButtons(this);
            CreateModules(sectionName, model);
            CreateReports(sectionName, model);
        }

        private void CreateModules(string section, DataModel model)
        {
            // Each custom module for the section becomes an action captioned with its name, or
            // empty when the name is null; the module is captured so that a click runs that
            // module.
            foreach (var (module, image) in CustomModuleUtils.LoadCustomModuleThumbnails(section, model))
                HostControl.CreatePanelAction(new PanelAction
                {
                    Caption = module.Name ?? "",
                    ImageSource = image,
                    OnExecute = action => ClickModule(action, module),
                });
        }

        private void ClickModule(PanelAction action, CustomModule code)
        {
            // Does nothing without a panel. A module whose script is empty or whitespace only
            // raises a warning instead of running.
            if (CurrentPanel != null)
                if (!string.IsNullOrWhiteSpace(code.Script))
                {
                    try
                    {
                        // The selection comes from two flags. With both set, the user chooses
                        // through RecordSelectionDialog; with only SelectedRecords, the current
                        // selection is used; with only AllRecords, every record is used; with
                        // neither, Selection.None is passed.
                        var selection = code.SelectedRecords
                            ? code.AllRecords
                                ? RecordSelectionDialog.Execute()
                                : Selection.Selected
                            : code.AllRecords
                                ? Selection.All
                                : Selection.None
                            ;

                        // The model is built for the chosen selection and handed over together
                        // with the panel's selected rows; the panel is refreshed only when the run
                        // returns true.
                        if (ScriptDocument.RunCustomModule(CurrentPanel.DataModel(selection), CurrentPanel.Selected(), code.Script))
                            CurrentPanel.Refresh();
                    }
                    catch (CompileException e)
                    {
                        // Compile errors show the compiler message itself, while any other failure
                        // shows a generic message naming the module caption.
                        MessageWindow.ShowError(e.Message, e, "Error", false);
                    }
                    catch (Exception e)
                    {
                        MessageWindow.ShowError("Unable to load " + action.Caption, e, "Error");
                    }
                }
                else
                    MessageWindow.ShowMessage("Unable to load " + action.Caption, "Error", MessageWindow.WarningImage);
        }

        private void ManageModules(PanelAction action)
        {
            if (CurrentPanel != null)
            {
                string section = CurrentPanel.SectionName;
                // The model here is built for Selection.Selected, whereas the report and email
                // template managers use Selection.None.
                var model = CurrentPanel.DataModel(Selection.Selected);
                new PrivaTor.Configuration.CustomModuleManager()
                {
                    Section = section,
                    DataModel = model
                }.ShowDialog();

                // Reloading after the dialog closes lets the toolbar reflect whatever the dialog
                // changed.
                ReloadActions(section, model);
            }
        }

        /// <summary>
        /// Only the template ID is captured, so printing and designing reload the full template
        /// from the server at click time and report it missing if it no longer exists. The Design
        /// Report menu is attached only when the user holds CanDesignReports at the moment the
        /// action is created.
        /// </summary>
        public static PanelAction CreateReportAction(ReportTemplate template, Func<Selection, DataModel> getDataModel)
        {
            var result = new PanelAction
            {
                Caption = template.Name,
                ImageSource = Icons.printer,
                OnExecute = x => PrintReport(template.ID, getDataModel)
            };
            if (ObmeLor.Core.Security.IsAllowed<CanDesignReports>())
            {
                var menu = new ContextMenu();
                menu.AddItem("Design Report", Icons.pencil, () => DesignReport(template.ID, getDataModel));
                result.Menu = menu;
            }
            return result;
        }
        private void CreateReports(string section, DataModel model)
        {
            if (CurrentPanel == null)
                return;
            // Only ID and Name are loaded because the action needs nothing more.
            // CurrentPanel.DataModel is bound to the panel that is current at this point, so each
            // action keeps using that panel's models.
            foreach (var template in ReportUtils.LoadReports(
                section,
                model,
                Columns.None<ReportTemplate>().Add(x => x.ID, x => x.Name)
            ))
                HostControl.CreateReport(CreateReportAction(template, CurrentPanel.DataModel));
        }

        private static void DesignReport(Guid templateID, Func<Selection, DataModel> getDataModel)
        {
            // Designing always uses a model built with Selection.None.
            ReportTemplate? template = new Client<ReportTemplate>().Load(FilterBuilder.IsEqualTo(Filter<ReportTemplate>.Where(x => x.ID), templateID)).FirstOrDefault();
            if (template == null)
            {
                Logger.Send(LogType.Error, "", $"No Report Template with ID '{templateID}'");
                MessageWindow.ShowMessage("Report does not exist!", "Error", MessageWindow.WarningImage);
                return;
            }
            ReportUtils.DesignReport(template, getDataModel(Selection.None));
        }

        private static void PrintReport(Guid id, Func<Selection, DataModel> getDataModel)
        {
            ReportTemplate? template = new Client<ReportTemplate>().Load(FilterBuilder.IsEqualTo(Filter<ReportTemplate>.Where(x => x.ID), id)).FirstOrDefault();
            if (template == null)
            {
                Logger.Send(LogType.Error, "", $"No Report Template with ID '{id}'");
                MessageWindow.ShowMessage("Report does not exist!", "Error", MessageWindow.WarningImage);
                return;
            }
            Selection sel = Selection.None;
            // Uses the same flag table as ClickModule, except that having neither flag raises a
            // warning. In that case sel stays None, as it does if RecordSelectionDialog returns
            // Selection.None, and no preview opens.
            if (template.SelectedRecords && template.AllRecords)
                sel = RecordSelectionDialog.Execute();
            else if (template.SelectedRecords)
                sel = Selection.Selected;
            else if (template.AllRecords)
                sel = Selection.All;
            else
                MessageWindow.ShowMessage("Report must have either [Selected Records] or [All Records] checked to display!", "Error", MessageWindow.WarningImage);

            if (sel != Selection.None)
                ReportUtils.PreviewReport(template, getDataModel(sel), allowdesigner: ObmeLor.Core.Security.IsAllowed<CanDesignReports>());
        }

        private void ManageReports(PanelAction action)
        {
            if (CurrentPanel == null)
                return;
            string section = CurrentPanel.SectionName;
            var model = CurrentPanel.DataModel(Selection.None);
            // A panel without a data model cannot host reports, so the manager is not opened.
            if (model == null)
            {
                MessageWindow.ShowMessage("No DataModel for " + CurrentPanel.SectionName, "No DataModel");
                return;
            }
            new ReportManager
            {
                DataModel = model,
                Section = section,
                Populate = true
            }.ShowDialog();
            ReloadActions(section, model);
        }

        private void ManageEmailTemplates(PanelAction action)
        {
            if (CurrentPanel == null)
                return;
            string section = CurrentPanel.SectionName;
            var model = CurrentPanel.DataModel(Selection.None);
            if (model == null)
            {
                MessageWindow.ShowMessage("No DataModel for " + section, "No DataModel");
                return;
            }
            var window = new EmailTemplateManagerWindow(model);
            window.ShowDialog();
            // Invalidation comes before ReloadActions, which rebuilds the export definitions from
            // PRSEmailUtils for this same model.
            PRSEmailUtils.InvalidateTemplates(model);
            ReloadActions(section, model);
        }

        /// <summary>
        /// Creates a ContextMenu for the Setup button.
        /// </summary>
        /// <param name="menu">The context menu to create Menu Items for</param>
        public void InitialiseSetupMenu(ContextMenu menu)
        {
            // Built fresh on each call, in this order: panel-registered entries, a separator, the
            // manager entries the user is allowed, then any entries supplied by the host control.
            List<IPanelActionItem> actions = new();
            actions.AddRange(SetupActions);
            actions.Add(new PanelActionSeparator());

            if (ObmeLor.Core.Security.IsAllowed<CanCustomiseModules>())
                actions.Add(new PanelAction("Custom Modules", Icons.script, ManageModules));

            if (ObmeLor.Core.Security.IsAllowed<CanDesignReports>())
                actions.Add(new PanelAction("Reports", Icons.file_bar_chart, ManageReports));

            // Email templates are gated by the report design permission and have no permission of
            // their own.
            if (ObmeLor.Core.Security.IsAllowed<CanDesignReports>())
                actions.Add(new PanelAction("Email Templates", Icons.mail_open, ManageEmailTemplates));


            actions.AddRange(HostControl.CreateSetupActions());

            // A separator is emitted only if it is neither first nor last and the item before it
            // in the list is not a separator. For example, [Sep, A, Sep, Sep, B, Sep] yields A,
            // one separator, B. Only list positions are checked.
            for (int i = 0; i < actions.Count; i++)
            {
                if (actions[i] is PanelAction pa)
                    menu.AddItem(pa.Caption, pa.IconSource, pa, pa.OnExecute);
                else if (actions[i] is PanelActionSeparator separator)
                    if (i > 0 && i < actions.Count - 1) // if not at the start or end..
                        if (!(actions[i - 1] is PanelActionSeparator)) // and not after another separator..
                            menu.AddSeparator();
            }

            // The outer test already requires CanConfigurePanels. When the panel also implements
            // the two-argument IPropertiesPanel, its second type argument names a further
            // permission that must be allowed as well.
            if (CurrentPanel?.GetType().HasInterface(typeof(IPropertiesPanel<>)) == true && ObmeLor.Core.Security.IsAllowed<CanConfigurePanels>())
            {
                var genericType = CurrentPanel?.GetType().GetInterfaceDefinition(typeof(IPropertiesPanel<,>));
                if (genericType != null
                        ? ObmeLor.Core.Security.IsAllowed(genericType.GenericTypeArguments[1])
                        : ObmeLor.Core.Security.IsAllowed<CanConfigurePanels>())
                    menu.AddItem("Configure Panel", Icons.pencil, ConfigurePanel);
            }

            // A menu that would otherwise be empty gets a placeholder item with no icon and no
            // action.
            if (menu.Items.Count == 0)
                menu.AddItem("No Items", null, null, false);
        }

        #endregion

        #region Panel Functions

        /// <summary>
        /// The method is looked up once, by name, among non-public instance methods. Renaming
        /// InternalLoadPanel or removing its generic form makes First throw when the type is
        /// initialised.
        /// </summary>
        private static readonly System.Reflection.MethodInfo InternalLoadPanelMethod = typeof(PanelHost).GetMethods(System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).First(x => x.Name == "InternalLoadPanel" && x.IsGenericMethod);
        /// <summary>
        /// Interface method to dynamically load modules. Invokes a generic version (InternalLoadPanel) via reflection.
        /// </summary>
        /// <param name="T">The type of Module</param>
        public IBasePanel? LoadPanel(Type T, string moduleName, Func<IBasePanel>? createPanel = null)
        {
            // MakeGenericMethod throws when T breaks InternalLoadPanel's constraints (reference
            // type, IBasePanel, public parameterless constructor). Exceptions raised inside the
            // call reach the caller wrapped in TargetInvocationException.
            return InternalLoadPanelMethod.MakeGenericMethod(T).Invoke(this, new object[] { moduleName, createPanel }) as IBasePanel;
        }

        // As we have to use IBasePanel as the type rather then T for reflection, we need to use a bit of assembly magic to get things to work.
        private T? InternalLoadPanel<T>(string moduleName, Func<IBasePanel>? createPanel) where T : class, IBasePanel, new()
        {
            // A factory result that is not a T becomes null through the as cast.
            var result = ObmeLor.Wpf.PanelUtils.LoadPanel<T>(createPanel == null ? null : () => createPanel() as T);
            CurrentPanel = result;
            CurrentModuleName = moduleName;
            // Starts the interval that Heartbeat measures from.
            TrackedTicks = DateTime.Now;

            // Later data model changes rebuild the actions, and an initial build runs right away
            // with a Selection.None model.
            CurrentPanel.OnUpdateDataModel += ReloadActions;
            var dataModel = CurrentPanel.DataModel(Selection.None);
            var section = CurrentPanel.SectionName;
            ReloadActions(section, dataModel);

            return result;
        }

        public T? LoadPanel<T>(string moduleName, Func<T>? createPanel = null) where T : class, IBasePanel, new()
        {
            // Func<T> converts to Func<IBasePanel> through delegate covariance, because T is
            // constrained to a reference type.
            return InternalLoadPanel<T>(moduleName, createPanel);
        }

        /// <summary>
        /// Interface method to close the panel
        /// </summary>
        public void UnloadPanel(System.ComponentModel.CancelEventArgs cancel)
        {
            if (CurrentPanel != null)
            {
                // Passing true for closing makes Heartbeat save even when less than five minutes
                // have passed, so the last stretch of use is recorded before the panel is asked to
                // close.
                Heartbeat(DateTime.Now - TrackedTicks, true);

                ObmeLor.Wpf.PanelUtils.UnloadPanel(CurrentPanel, cancel);

                // If the panel cancels the close, tracking state stays in place; the heartbeat
                // above has already reset the counters and restarted the interval.
                if (cancel?.Cancel == true)
                    return;

                // MinValue makes later heartbeats return early until another panel loads.
                TrackedTicks = DateTime.MinValue;
                CurrentModuleName = "";
                TrackedClicks = 0;
                TrackedKeys = 0;
            }
        }
        #endregion

        #region Overrides

        public void Refresh()
        {
            CurrentPanel?.Refresh();
        }

        /// <summary>
        /// The whole interval counts as active when any click or key was recorded, and as idle
        /// otherwise. For example, 6 minutes with 2 clicks and 0 keys saves ActiveTime 6:00 and
        /// IdleTime zero.
        /// </summary>
        private void Heartbeat(TimeSpan time, bool closing)
        {
            if (TrackedTicks == DateTime.MinValue)
                return;

            // Periodic calls record nothing until five minutes have passed since the interval
            // began.
            if(!closing && time.TotalMinutes < 5)
                return;

            // The interval restarts before the record is built, so the next heartbeat measures
            // from this moment.
            TrackedTicks = DateTime.Now;
            if (CurrentPanel != null)
            {
                int keys = TrackedKeys;
                TrackedKeys = 0;
                int clicks = TrackedClicks;
                TrackedClicks = 0;

                var tracking = new ModuleTracking()
                {
                    Date = DateTime.Today,
                    Module = CurrentModuleName, 
                    ActiveTime = (clicks + keys > 0) ? time : TimeSpan.Zero,
                    IdleTime = (clicks + keys <= 0) ? time : TimeSpan.Zero,
                    Clicks = clicks,
                    Keys = keys,
                    User = { ID = ClientFactory.UserGuid }
                };

                // The callback ignores both the saved record and any exception.
                Client.Save(tracking, "", (mt,ex) => { });

                // The panel receives the same interval length after the record has been sent.
                CurrentPanel.Heartbeat(time);
            }
        }

        public void Heartbeat()
        {
            // Measures from the start of the open interval; while none is open, the MinValue guard
            // returns before the large difference is used.
            Heartbeat(DateTime.Now - TrackedTicks, false);
        }
        #endregion
    }
}
