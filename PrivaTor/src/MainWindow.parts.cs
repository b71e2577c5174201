/*
 * Rebuilds the main window's ribbon tabs, backstage items and dock panels to match the current
 * user's login state and security permissions. RefreshTabs remembers the selected tab and button,
 * calls ConfigureMainScreen, then reselects the matching items by header. ConfigureMainScreen
 * defines local setup steps and wraps them as ProgressSection entries that run in a fixed order:
 * clear state, main screen, one section per ribbon tab, then system modules and docks. The steps
 * run either on the dispatcher while reporting to a caller-supplied progress sink, or under a
 * modal progress dialog. Afterwards, dashboard button images are fetched asynchronously as
 * Document records keyed by _dashboardImages and applied on the UI thread.
 */
using Fluent;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Selnoto.Classes;
using Mono.Options;
using ObmeLor.Core;
using ObmeLor.Wpf;
using ObmeLor.Clients;
using ObmeLor.WPF;
using AvalonDock.Layout;
using PRS.Shared;
using Selnoto.Classes.SecurityDescriptors;
using Lucide = PRS.Shared.Lucide;

namespace PrivaTor
{
    public partial class MainWindow : RibbonWindow, IPanelHostControl
    {
        /// <summary>
        /// Rebuilds every tab and tries to keep the user's place. Matching is by Header, so if the
        /// rebuilt ribbon has no tab or button with the old header, the selection becomes null.
        /// </summary>
        private void RefreshTabs()
        {
            // The selection is captured before ConfigureMainScreen runs, because its first section
            // clears _ribbon.Tabs. Passing null progress there takes the modal progress dialog
            // path.
            var selectedTab = CurrentTab;
            var selectedButton = CurrentButton;
            
            // Setup the main screen again...
            ConfigureMainScreen(null);
            
            // Set the current tab and button
            CurrentTab = selectedTab == null ? null : _ribbon.Tabs.FirstOrDefault(x => x.Header == selectedTab.Header);
            // CurrentTab may be null here, either because nothing was selected or because no
            // rebuilt tab has the old header. The ribbon's selection is then cleared as well.
            _ribbon.SelectedTabItem = CurrentTab;
            // The button is searched only among Fluent.Button items in the groups of the newly
            // selected tab. The null-conditional gives a null button when that tab could not be
            // found.
            CurrentButton = selectedButton == null ? null : _ribbon.SelectedTabItem?.Groups.SelectMany(x => x.Items.OfType<Fluent.Button>()).FirstOrDefault(x => x.Header == selectedButton.Header);
            // Runs only after CurrentTab and CurrentButton have both been reassigned, so it works
            // with the restored selection.
            UpdateRibbonColors();
        }
        /// <summary>
        /// With a non-null progress, the caller receives each section's message and every step is
        /// marshalled to the UI thread with Dispatcher.Invoke, so the caller may be on a background
        /// thread. With null, the screen is set up directly and the sections run through
        /// Progress.ShowModal. On both paths the dashboard image load starts last and is not
        /// awaited.
        /// </summary>
        private void ConfigureMainScreen(IProgress<string> progress)
        {
            // Needed if the user's access rights change again...
            var ViewMaps = CanViewMaps;
            
            // Runs before any section and is not reported as a progress step.
            void SetupScreen()
            {
                // Hide the ribbon's drop down button...
                var dropDown = _ribbon.FindVisualChildren<Fluent.DropDownButton>(true).FirstOrDefault();
                // The lookup can find no DropDownButton, so the collapse is skipped in that case.
                if (dropDown != null)
                {
                    dropDown.Visibility = Visibility.Collapsed;
                }

                // If not logged in...
                if (ClientFactory.UserGuid == Guid.Empty)
                {
                    // An empty UserGuid caps the ribbon row at a fixed 30 pixels. The else branch
                    // switches to Auto sizing so the row grows to fit the ribbon's content.
                    _ribbonRow.Height = new GridLength(30.0, GridUnitType.Pixel);
                }
                else
                {
                    _ribbonRow.Height = new GridLength(1.0, GridUnitType.Auto);
                }
            }
            
            void SetupMainScreen()
            {
                // SendNotification and Notifications share the same Notification view check, so
                // they are shown or hidden together.
                SetFrameworkItemVisibility(SendNotification, Security.CanView<Notification>());
                SetFrameworkItemVisibility(Notifications, Security.CanView<Notification>());
                SetFrameworkItemVisibility(TaskTracking, Security.IsAllowed<CanTrackTasksInDailyReport>());
                
                // Setup the current user and password expiry...
                UserID.Content = ClientFactory.UserID;
                // DateTime.MinValue means no expiry date is set. In that case the notice's
                // visibility is left as it was.
                if (ClientFactory.PasswordExpiration != DateTime.MinValue)
                {
                    // The period is measured against local DateTime.Now.
                    var period = ClientFactory.PasswordExpiration - DateTime.Now;
                    // TimeSpan.Days truncates toward zero: 13 days 23 hours gives 13, so the
                    // notice shows "13 days". A date that has already passed gives a negative
                    // Days, which is also under 14 and so also shows the notice.
                    if (period.Days < 14)
                    {
                        PasswordExpiryNotice.Content = $"Password will expire in {period.Days} days!";
                        PasswordExpiryNotice.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        PasswordExpiryNotice.Visibility = Visibility.Collapsed;
                    }
                }
            }
            
            // Runs as the last section, after all tabs have been built. It sets backstage item
            // visibility and then the dock panels.
            void SetupSystemModules()
            {
                SetFrameworkItemVisibility(CompanyInformation, Security.CanView<CompanyInformation>());
                // Each separator is set right after the items it belongs to, which are passed as
                // its arguments.
                SetVisibleIfAny(BackstageSeparator0, CompanyInformation);
            
                SetFrameworkItemVisibility(SecurityDefaultsButton, Security.IsAllowed<CanCustomiseSecurityDefaults>());
                SetVisibleIfAny(BackstageSeparator1, SecurityDefaultsButton);

                // Separator 1a and the system logs button are made visible without any permission
                // check.
                BackstageSeparator1a.Visibility = Visibility.Visible;
                SystemLogsButton.Visibility = Visibility.Visible;

                SetFrameworkItemVisibility(DocumentTypeList, Security.IsAllowed<CanViewDocumentTypes>());
                SetFrameworkItemVisibility(EventList, Security.IsAllowed<CanManageEvents>());
                SetVisibleIfAny(BackstageSeparator2, DocumentTypeList, EventList);

                // These three checks all test UserGuid against Guid.Empty. A logged-out user sees
                // only Login, and a logged-in user sees Logout and Edit Details but not Login.
                LogoutButton.Visibility = ClientFactory.UserGuid == Guid.Empty ? Visibility.Collapsed : Visibility.Visible;
                LoginButton.Visibility = ClientFactory.UserGuid != Guid.Empty ? Visibility.Collapsed : Visibility.Visible;
                EditDetailsButton.Visibility = ClientFactory.UserGuid == Guid.Empty ? Visibility.Collapsed : Visibility.Visible;

                // Set up the dock panels according to security.
                SetupDock<ViewAIChat>(ChatDockPanel, ChatPanel);
                // Each call pairs a security descriptor type with the layout anchorable and the
                // dock panel it hosts.
                SetupDock<CanViewContactsDock>(ContactDock, Contacts);
                SetupDock<CanViewJobDock>(JobDock, Jobs);
                SetupDock<CanViewConsignmentDock>(ConsignmentDock, Consignments);
                SetupDock<CanViewDeliveryDock>(DeliveryDock, Deliveries);
                SetupDock<CanViewProductDock>(ProductLookupDock, ProductLookup);
                SetupDock<CanViewDigitalFormsDock>(DigitalFormsDock, DigitalForms);
                SetupDock<CanViewProblemsDock>(ProblemsDock, Problems);
                SetupDock<CanViewPickingListDock>(RequisitionsDock, Requisitions);
                
                // Forces the ribbon to lay out again after the visibility changes above.
                _ribbon.InvalidateArrange();
            }

            // Each Add receives a bool that requires both the feature permission and the matching
            // desktop dashboard permission. The tab itself is keyed on ViewDesktopDashboardsTab.
            RibbonTabItem SetupDashboardsTab()
            {
                return CreateTab<ViewDesktopDashboardsTab>("Dashboards", x => x
                    .NewGroup(a => a
                        .Add<DatabaseActivityDashboard>("Database Activity", Lucide.database, Security.IsAllowed<CanViewDatabaseActivity>() && Security.IsAllowed<ViewDesktopDatabaseActivityDashboard>())
                        .Add<UserActivity>("User Activity", Lucide.user_round_search, Security.IsAllowed<CanViewUserActivity>() && Security.IsAllowed<ViewDesktopUserActivityDashboard>())
                        .Add<WidgetDashboard>("Quick Status", Lucide.zap, Security.IsAllowed<CanViewQuickStatus>() && Security.IsAllowed<ViewDesktopQuickStatusDashboard>()))
                );
            }
            // Forms Library needs only the administer permission. Forms Dashboard needs both the
            // dashboard permission and the desktop dashboard permission.
            RibbonTabItem SetupDigitalFormsTab()
            {
                return CreateTab<ViewDesktopDigitalFormsTab>("Digital Forms", x => x
                    .NewGroup(a => a
                        .Add<DigitalFormsLibrary>("Forms Library", Lucide.library, Security.IsAllowed<CanAdministerDigitalFormsLibrary>())
                        .Add<CompletedFormsPanel>("Forms Dashboard", Lucide.layout_dashboard, Security.IsAllowed<CanViewDigitalFormsDashbaord>() && Security.IsAllowed<ViewDesktopDigitalFormsDashboard>())
                    )
                );
            }

            // Equipment Planner needs view rights on both Equipment and Assignment, plus its
            // desktop screen permission.
            RibbonTabItem SetupEquipmentTab()
            {
                return CreateTab<ViewDesktopEquipmentTab>("Equipment", x => x
                    .NewGroup(a => a
                        .Add<EquipmentPanel>("Equipment List", Lucide.wrench, Security.CanView<Equipment>() && Security.IsAllowed<ViewDesktopEquipmentListScreen>())
                        .Add<EquipmentMaintenancePanel>("Planned Maintenance", Lucide.calendar_cog, Security.CanView<Equipment>() && Security.IsAllowed<ViewDesktopEquipmentMaintenanceScreen>())
                        .Add<EquipmentPlannerPanel>("Equipment Planner", Lucide.calendar_range, Security.CanView<Equipment>() && Security.CanView<Assignment>() && Security.IsAllowed<ViewDesktopEquipmentPlannerScreen>())
                        .Add<GPSTrackers>("GPS Trackers", Lucide.locate_fixed, Security.CanView<GPSTracker>() && Security.IsAllowed<ViewDesktopGPSTrackersScreen>())
                    )
                );
            }

            // Customer-side and supplier-side screens are split into two groups. Data Entry is the
            // only button here gated by a single permission.
            RibbonTabItem SetupAccountsTab()
            {
                return CreateTab<ViewDesktopAccountsTab>("Accounts", x => x
                    .NewGroup(a => a
                        .Add<CustomerPanel>("Customers", Lucide.building, Security.CanView<Customer>() && Security.IsAllowed<ViewDesktopCustomersScreen>())
                        .Add<InvoicePanel>("Invoices", Lucide.receipt_text, Security.CanView<Invoice>() && Security.IsAllowed<ViewDesktopInvoicesScreen>())
                        .Add<CustomerReceipts>("Receipts", Lucide.receipt, Security.CanView<Receipt>() && Security.IsAllowed<ViewDesktopReceiptsScreen>())
                    )
                    .NewGroup(b => b
                        .Add<SupplierPanel>("Suppliers", Lucide.truck, Security.CanView<Supplier>() && Security.IsAllowed<ViewDesktopSuppliersScreen>())
                        .Add<DataEntryPanel>("Data Entry", Lucide.keyboard, Security.IsAllowed<CanViewDataEntryPanel>())
                        .Add<SupplierPurchaseOrderPanel>("Purchase Orders", Lucide.shopping_cart, Security.CanView<PurchaseOrder>() && Security.IsAllowed<ViewDesktopPurchaseOrdersScreen>())
                        .Add<SupplierBillPanel>("Bills", Lucide.file_stack, Security.CanView<Bill>() && Security.IsAllowed<ViewDesktopBillsScreen>())
                        .Add<SupplierPayments>("Payments", Lucide.credit_card, Security.CanView<Payment>() && Security.IsAllowed<ViewDesktopPaymentsScreen>())
                    )
                );
            }

            // User Accounts checks view rights through the fully qualified ObmeLor.Core.Security,
            // while every other check in this file uses plain Security.
            RibbonTabItem SetupHumanResourcesTab()
            {
                return CreateTab<ViewDesktopHumanResourcesTab>("Human Resources", x => x
                    .NewGroup(a => a
                            .Add<CalendarPanel>("Calendar", Lucide.calendar, Security.CanView<Assignment>() && Security.IsAllowed<ViewDesktopCalendarScreen>())
                            .Add<EmployeeResourcePlannerPanel>("Employee Planner", Lucide.users_round, Security.CanView<Assignment>() && Security.IsAllowed<ViewDesktopEmployeePlannerScreen>())
                            .Add<TimesheetPanel>("Staff Timesheets", Lucide.clock, Security.CanView<TimeSheet>() && Security.IsAllowed<ViewDesktopStaffTimeSheetsScreen>())
                            .Add<LeaveRequestPanel>("Leave Requests", Lucide.plane_takeoff, Security.CanView<LeaveRequest>() && Security.IsAllowed<ViewDesktopLeaveRequestsScreen>())
                            .Add<MeetingPanel>("Meetings", Lucide.video, Security.IsAllowed<ViewDesktopMeetingsScreen>())
                        )
                        .NewGroup(b => b
                            .Add<UserPanel>("User Accounts", Lucide.user_cog, ObmeLor.Core.Security.CanView<User>() && Security.IsAllowed<ViewDesktopUserAccountsScreen>())
                            .Add<EmployeePanel>("Employee List", Lucide.users, Security.CanView<Employee>() && Security.IsAllowed<ViewDesktopEmployeeListScreen>())
                            .Add<OrgChartPanel>("Org Chart", Lucide.network, Security.IsAllowed<ViewDesktopOrgChartScreen>())
                        )
                    );
            }
            
            // Unlike the other tabs, this one uses the non-generic CreateTab. The tab-level check
            // is done here instead: it returns null unless the user has either the logistics tab
            // or the product management tab permission. A null return is harmless because
            // TabSection discards the result.
            RibbonTabItem SetupWarehousingTab()
            {
                if (!Security.IsAllowed<ViewDesktopLogisticsTab>() && !Security.IsAllowed<ViewDesktopProductManagementTab>()) return null;
                // Production Management is added with a literal true, so it has no permission
                // condition of its own.
                return CreateTab("Warehousing", x => x
                    .NewGroup(a => a
                        .Add<ReadyToGoPanel>("Ready To Go", Lucide.circle_check, Security.IsAllowed<CanViewLogisticsReadyToGo>() && Security.IsAllowed<ViewDesktopReadyToGoScreen>())
                        .Add<DispatchPanel>("Rack List", Lucide.container, Security.CanView<Shipment>() && Security.CanView<DeliveryItem>() && Security.IsAllowed<ViewDesktopRackListScreen>())
                        .Add<PickingListPanel>("Picking Lists", Lucide.clipboard_check, Security.CanView<PickingList>() && Security.IsAllowed<ViewDesktopSiteRequisitionsScreen>())
                        .Add<DeliveryPanel>("Deliveries", Lucide.truck, Security.IsAllowed<CanViewDeliveriesModule>() && Security.IsAllowed<ViewDesktopDeliveriesScren>())
                        .Add<DeliveredOnSitePanel>("Delivered On Site", Lucide.map_pin_check, Security.IsAllowed<CanViewDeliveredOnSite>() && Security.IsAllowed<ViewDesktopDeliveredOnSiteScreen>())
                        .Add<ProductionManagementPanel>("Production Management", Lucide.cog, true)
                    )
                    .NewGroup(b => b
                        .Add<ConsignmentsPanel>("Incoming Consignments", Lucide.package_plus, Security.CanView<Consignment>() && Security.IsAllowed<ViewDesktopIncomingConsignmentsScreen>())
                    )
                    .NewGroup(c => c
                        .Add<ProductsPanel>("Product List", Lucide.boxes, Security.CanView<Product>() && Security.IsAllowed<ViewDesktopProductListScreen>())
                        .Add<StockLocationPanel>("Stock Locations", Lucide.map_pinned, Security.CanView<StockLocation>() && Security.IsAllowed<ViewDesktopStockLocationsScreen>())
                        .Add<StockMovementPanel>("Stock Movements", Lucide.move_horizontal, Security.CanView<StockMovement>() && Security.IsAllowed<ViewDesktopStockMovementsScreen>())
                        .Add<StockForecastPanel>("Stock Forecast", Lucide.trending_up, Security.CanView<Product>() && Security.CanView<Selnoto.Classes.JobMaterial>() && Security.IsAllowed<ViewDesktopStockForecastScreen>())
                        .Add<ReservationManagementPanel>("Reservation Management", Lucide.calendar_clock, Security.IsAllowed<ViewDesktopReservationManagementScreen>())
                    )
                );
            }

            // Design approval, factory operations and analysis dashboards are built as three
            // separate groups.
            RibbonTabItem SetupManufacturingTab()
            {
                return CreateTab<ViewDesktopManufacturingTab>("Manufacturing", x => x
                    .NewGroup(a => a
                        .Add<DesignManagementPanel>("Unapproved Designs", Lucide.pencil_ruler, Security.CanView<Job>() && Security.IsAllowed<ViewDesktopDesignManagementScreen>())
                    )
                    .NewGroup(b => b
                        .Add<ManufacturingPanel>("Manufacturing Status", Lucide.activity, Security.IsAllowed<CanViewFactoryStatus>() && Security.IsAllowed<ViewDesktopManufacturingStatusScreen>())
                        .Add<ManufacturingAllocationPanel>("Factory Allocation", Lucide.building_2, Security.IsAllowed<CanViewFactoryAllocation>() && Security.IsAllowed<ViewDesktopFactoryAllocationScreen>())
                        .Add<FactoryPanel>("Factory Floor", Lucide.hard_hat, Security.IsAllowed<CanViewFactoryFloor>() && Security.IsAllowed<ViewDesktopFactoryFloorScreen>())
                    )
                    .NewGroup(c => c
                        .Add<FactoryProductivityDashboard>("Factory KPIs", Lucide.bar_chart_3, Security.IsAllowed<CanViewFactoryKPIs>() && Security.IsAllowed<ViewDesktopFactoryKPIsDashboard>())
                        .Add<ManufacturingTemplateAnalysis>("Template Analysis", Lucide.file_bar_chart_2, Security.IsAllowed<CanViewTemplateAnalysis>() && Security.IsAllowed<ViewDesktopTemplateAnalysisDashboard>())
                        .Add<FactoryFloorAnalysis>("Factory Analysis", Lucide.chart_column, Security.IsAllowed<CanViewFactoryAnalysis>() && Security.IsAllowed<ViewDesktopFactoryAnalysisDashboard>())
                    )
                );
            }

            // The second group passes an extra "Setup" string to NewGroup, which no other group in
            // this file does.
            RibbonTabItem SetupQuotesTab()
            {
                return CreateTab<ViewDesktopQuotesTab>("Quotes", x => x
                    .NewGroup(a => a
                        .Add<QuotePanel>("Quotes", Lucide.file_signature, Security.CanView<Quote>() && Security.IsAllowed<ViewDesktopQuotesScreen>())
                    )
                    .NewGroup(b => b
                        .Add<KitPanel>("Product Kits", Lucide.package, Security.CanView<Kit>() && Security.IsAllowed<ViewDesktopProductKitsScreen>())
                        .Add<CostSheetPanel>("Cost Sheets", Lucide.file_text, Security.CanView<CostSheet>() && Security.IsAllowed<ViewDesktopCostSheetsScreen>())
                    , "Setup")
                );
            }
            
            // Both buttons require view rights on Job plus their own desktop screen permission.
            RibbonTabItem SetupProjectsTab()
            {
                return CreateTab<ViewDesktopProjectsTab>("Projects", x => x
                    .NewGroup(b => b
                        .Add<ProjectsPanel>("Projects", Lucide.folder_kanban, Security.CanView<Job>() && Security.IsAllowed<ViewDesktopProjectsScreen>())
                        .Add<JobResourcePlannerPanel>("Project Planner", Lucide.gantt_chart, Security.CanView<Job>() && Security.IsAllowed<ViewDesktopProjectPlannerScreen>())
                    )
                );
            }
            
            // The early return avoids a query with an empty ID list when no dashboard button is
            // waiting for an image.
            async Task LoadDashboardImagesAsync()
            {
                if (_dashboardImages.Count == 0)
                    return;
                
                // A single query fetches every wanted Document, loading only its ID and Data
                // columns. ConfigureAwait(false) lets the rest of the method run off the UI
                // thread.
                var images = (await Client.QueryAsync<Document>(Filter<Document>.Where(x => x.ID).InList(_dashboardImages.Keys.ToArray()),
                    Columns.None<Document>().Add(x => x.ID).Add(x => x.Data)).ConfigureAwait(false))
                    .ToObjects<Document>();
                foreach (var image in images)
                {
                    // Skips any returned document whose ID has no buttons registered. One document
                    // may serve several buttons.
                    if (_dashboardImages.TryGetValue(image.ID, out var buttons))
                    {
                        // The image is decoded on the current thread, and only the button updates
                        // are posted to the dispatcher. Awaiting BeginInvoke waits for each batch
                        // to be applied before the next document is processed.
                        var img = ImageUtils.LoadImage(image.Data);
                        await Dispatcher.BeginInvoke(() =>
                        {
                            foreach (var button in buttons)
                                UpdateButton(button, image: img);
                        });
                    }
                }
            }

            // Adapts a tab builder to a ProgressSection action. The RibbonTabItem it returns is
            // discarded.
            ProgressSection TabSection(string message, Func<RibbonTabItem> setup)
            {
                return new ProgressSection(message, () => setup());
            }
            
            // The array order is the execution order. Initial Setup must come first so later
            // sections add to an emptied ribbon. System Modules comes last so the docks are set up
            // after every tab.
            var sections = new ProgressSection[]
            {
                new ProgressSection("Initial Setup", () =>
                {
                    // Clearing makes repeated calls safe, so tabs do not pile up. Resetting
                    // _dashboards and _dashboardImages stops a previous build's dashboards or
                    // button map from being reused.
                    _ribbon.Tabs.Clear();
                    _dashboards = null;
                    _dashboardImages.Clear();
                }),
                new ProgressSection("Configuring Main Screen", SetupMainScreen),
                TabSection("Configuring Quotes", SetupQuotesTab),
                TabSection("Configuring Projects", SetupProjectsTab),
                TabSection("Configuring Manufacturing", SetupManufacturingTab),
                TabSection("Configuring Warehousing", SetupWarehousingTab),
                TabSection("Configuring Human Resources", SetupHumanResourcesTab),
                TabSection("Configuring Accounts", SetupAccountsTab),
                TabSection("Configuring Equipment", SetupEquipmentTab),
                TabSection("Configuring DigitalForms", SetupDigitalFormsTab),
                TabSection("Configuring Dashboards", SetupDashboardsTab),
                new ProgressSection("Configuring System Modules", SetupSystemModules)
            };

            // Progress path: each message is reported before its step runs.
            if (progress != null)
            {
                // Dispatcher.Invoke blocks until each step finishes on the UI thread, so the steps
                // stay in order even when called from another thread.
                Dispatcher.Invoke(SetupScreen);
                foreach (var section in sections)
                {
                    progress.Report(section.Message);
                    Dispatcher.Invoke(section.Action);
                }
            }
            else
            {
                // On this path SetupScreen touches WPF elements directly, so the method must
                // already be running on the UI thread.
                SetupScreen();
                Progress.ShowModal(sections);
            }
            
            // Starts only after every section has run, so the map cleared in Initial Setup is read
            // after the tabs are rebuilt. The task is not awaited; a failure is passed to
            // LogIfFail rather than thrown to the caller.
            CoreUtils.LogIfFail(LoadDashboardImagesAsync());
        }
        
        #region Setup Dock Panels
        /// <summary>
        /// When the descriptor allows it, the anchorable is added to DockGroup unless that same
        /// instance is already there, so repeated refreshes add no duplicates. Otherwise it is
        /// removed.
        /// </summary>
        private void SetupDock<TSecurityDescriptor>(LayoutAnchorable layout, IDockPanel dock) where TSecurityDescriptor : ISecurityDescriptor, new()
        {
            if (Security.IsAllowed<TSecurityDescriptor>())
            {
                if (!DockGroup.Children.Any(x => x == layout))
                    DockGroup.Children.Add(layout);
                // The panel is initialised only when its layout is visible and a user is logged
                // in. A hidden or logged-out dock keeps its previous contents.
                if (layout.IsVisible && ClientFactory.UserGuid != Guid.Empty)
                    dock.Setup();
            }
            else
                DockGroup.RemoveChild(layout);
        }
        #endregion
        
        /// <summary>
        /// A null name or image leaves the matching button property unchanged. A supplied image
        /// sets both the small and large icons, each wrapped by its own WrapRibbonIcon call.
        /// </summary>
        private static void UpdateButton(Fluent.Button button, string name = null, ImageSource image = null)
        {
            if (name != null)
                button.Header = name;
            if (image != null)
            {
                button.Icon = WrapRibbonIcon(image);
                button.LargeIcon = WrapRibbonIcon(image);
            }
        }
    }
}
