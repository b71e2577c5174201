/*
 * Declares permission descriptors as empty classes, each labelled by a Caption attribute and tied
 * through its generic base to a licence type: DesktopAccessLicence for the desktop tabs, screens
 * and dashboards, CalveNoicense for the Logikal group, and MobileAccessLicence for the mobile
 * modules. No class adds any members, so the type itself and its attributes carry everything.
 * Every class derives from EnabledSecurityDescriptor except ViewLogikalSQL, which derives from
 * DisabledSecurityDescriptor. Each class has an explicit public parameterless constructor, so it
 * can be created without arguments.
 */
using System;
using ObmeLor.Core;

namespace Selnoto.Classes.SecurityDescriptors
{
    /// <summary>
    /// Desktop descriptors are listed as a Tab followed by the Screens grouped under it; this first
    /// group covers the quotes tab with the quotes, product kits and cost sheets screens.
    /// </summary>
    [Caption("View Desktop Quotes Tab")]
    public class ViewDesktopQuotesTab : EnabledSecurityDescriptor<DesktopAccessLicence>
    {
        public ViewDesktopQuotesTab() { }
    }
    [Caption("View Desktop Quotes Screen")]
    public class ViewDesktopQuotesScreen : EnabledSecurityDescriptor<DesktopAccessLicence>
    {
        public ViewDesktopQuotesScreen() { }
    }
    [Caption("View Desktop Product Kits Screen")]
    public class ViewDesktopProductKitsScreen : EnabledSecurityDescriptor<DesktopAccessLicence>
    {
        public ViewDesktopProductKitsScreen() { }
    }
    [Caption("View Desktop Cost Sheets Screen")]
    public class ViewDesktopCostSheetsScreen : EnabledSecurityDescriptor<DesktopAccessLicence>
    {
        public ViewDesktopCostSheetsScreen() { }
    }
    /// <summary>
    /// Projects group: the tab plus the projects, project planner and design management screens.
    /// </summary>
    [Caption("View Desktop Projects Tab")]
    public class ViewDesktopProjectsTab : EnabledSecurityDescriptor<DesktopAccessLicence>
    {
        public ViewDesktopProjectsTab() { }
    }
    [Caption("View Desktop Projects Screen")]
    public class ViewDesktopProjectsScreen : EnabledSecurityDescriptor<DesktopAccessLicence>
    {
        public ViewDesktopProjectsScreen() { }
    }
    [Caption("View Desktop Project Planner Screen")]
    public class ViewDesktopProjectPlannerScreen : EnabledSecurityDescriptor<DesktopAccessLicence>
    {
        public ViewDesktopProjectPlannerScreen() { }
    }
    [Caption("View Desktop Design Management Screen")]
    public class ViewDesktopDesignManagementScreen : EnabledSecurityDescriptor<DesktopAccessLicence>
    {
        public ViewDesktopDesignManagementScreen() { }
    }
    /// <summary>
    /// Marked obsolete with error set to true, so any code referring to this type fails to compile,
    /// while the class still exists.
    /// </summary>
    [Caption("View Desktop Service Screen")]
    [Obsolete("Unused, to be replaced with per-job-type configuration", true)]
    public class ViewDesktopServiceScreen : EnabledSecurityDescriptor<DesktopAccessLicence>
    {
        public ViewDesktopServiceScreen() { }
    }
    /// <summary>
    /// Manufacturing group: the tab plus the status, factory allocation and factory floor screens.
    /// </summary>
    [Caption("View Desktop Manufacturing Tab")]
    public class ViewDesktopManufacturingTab : EnabledSecurityDescriptor<DesktopAccessLicence>
    {
        public ViewDesktopManufacturingTab() { }
    }
    [Caption("View Desktop Manufacturing Status Screen")]
    public class ViewDesktopManufacturingStatusScreen : EnabledSecurityDescriptor<DesktopAccessLicence>
    {
        public ViewDesktopManufacturingStatusScreen() { }
    }
    [Caption("View Desktop Factory Allocation Screen")]
    public class ViewDesktopFactoryAllocationScreen : EnabledSecurityDescriptor<DesktopAccessLicence>
    {
        public ViewDesktopFactoryAllocationScreen() { }
    }
    [Caption("View Desktop Factory Floor Screen")]
    public class ViewDesktopFactoryFloorScreen : EnabledSecurityDescriptor<DesktopAccessLicence>
    {
        public ViewDesktopFactoryFloorScreen() { }
    }
    /// <summary>
    /// Logistics group: the tab plus ready to go, rack list, site requisitions, deliveries,
    /// delivered on site and incoming consignments.
    /// </summary>
    [Caption("View Desktop Logistics Tab")]
    public class ViewDesktopLogisticsTab : EnabledSecurityDescriptor<DesktopAccessLicence>
    {
        public ViewDesktopLogisticsTab() { }
    }
    [Caption("View Desktop Ready To Go Screen")]
    public class ViewDesktopReadyToGoScreen : EnabledSecurityDescriptor<DesktopAccessLicence>
    {
        public ViewDesktopReadyToGoScreen() { }
    }
    [Caption("View Desktop Rack List Screen")]
    public class ViewDesktopRackListScreen : EnabledSecurityDescriptor<DesktopAccessLicence>
    {
        public ViewDesktopRackListScreen() { }
    }
    [Caption("View Desktop Site Requisitions Screen")]
    public class ViewDesktopSiteRequisitionsScreen : EnabledSecurityDescriptor<DesktopAccessLicence>
    {
        public ViewDesktopSiteRequisitionsScreen() { }
    }
    [Caption("View Desktop Deliveries Screen")]
    public class ViewDesktopDeliveriesScren : EnabledSecurityDescriptor<DesktopAccessLicence>
    {
        public ViewDesktopDeliveriesScren() { }
    }
    [Caption("View Desktop Delivered On Site Screen")]
    public class ViewDesktopDeliveredOnSiteScreen : EnabledSecurityDescriptor<DesktopAccessLicence>
    {
        public ViewDesktopDeliveredOnSiteScreen() { }
    }
    [Caption("View Desktop Incoming Consignments Screen")]
    public class ViewDesktopIncomingConsignmentsScreen : EnabledSecurityDescriptor<DesktopAccessLicence>
    {
        public ViewDesktopIncomingConsignmentsScreen() { }
    }
    /// <summary>
    /// Product management group: the tab plus product list, stock locations, stock movements, stock
    /// forecast and reservation management.
    /// </summary>
    [Caption("View Desktop Product Management Tab")]
    public class ViewDesktopProductManagementTab : EnabledSecurityDescriptor<DesktopAccessLicence>
    {
        public ViewDesktopProductManagementTab() { }
    }
    [Caption("View Desktop Product List Screen")]
    public class ViewDesktopProductListScreen : EnabledSecurityDescriptor<DesktopAccessLicence>
    {
        public ViewDesktopProductListScreen() { }
    }
    [Caption("View Desktop Stock Locations Screen")]
    public class ViewDesktopStockLocationsScreen : EnabledSecurityDescriptor<DesktopAccessLicence>
    {
        public ViewDesktopStockLocationsScreen() { }
    }
    [Caption("View Desktop Stock Movements Screen")]
    public class ViewDesktopStockMovementsScreen : EnabledSecurityDescriptor<DesktopAccessLicence>
    {
        public ViewDesktopStockMovementsScreen() { }
    }
    [Caption("View Desktop Stock Forecast Screen")]
    public class ViewDesktopStockForecastScreen : EnabledSecurityDescriptor<DesktopAccessLicence>
    {
        public ViewDesktopStockForecastScreen() { }
    }
    [Caption("View Desktop Reservation Management Screen")]
    public class ViewDesktopReservationManagementScreen : EnabledSecurityDescriptor<DesktopAccessLicence>
    {
        public ViewDesktopReservationManagementScreen() { }
    }
    /// <summary>
    /// Human resources group: the tab plus calendar, employee planner, staff timesheets, leave
    /// requests, meetings, user accounts, employee list and org chart.
    /// </summary>
    [Caption("View Desktop Human Resources Tab")]
    public class ViewDesktopHumanResourcesTab : EnabledSecurityDescriptor<DesktopAccessLicence>
    {
        public ViewDesktopHumanResourcesTab() { }
    }
    [Caption("View Desktop Calendar Screen")]
    public class ViewDesktopCalendarScreen : EnabledSecurityDescriptor<DesktopAccessLicence>
    {
        public ViewDesktopCalendarScreen() { }
    }
    [Caption("View Desktop Employee Planner Screen")]
    public class ViewDesktopEmployeePlannerScreen : EnabledSecurityDescriptor<DesktopAccessLicence>
    {
        public ViewDesktopEmployeePlannerScreen() { }
    }
    [Caption("View Desktop Staff TimeSheets Screen")]
    public class ViewDesktopStaffTimeSheetsScreen : EnabledSecurityDescriptor<DesktopAccessLicence>
    {
        public ViewDesktopStaffTimeSheetsScreen() { }
    }
    [Caption("View Desktop Leave Requests Screen")]
    public class ViewDesktopLeaveRequestsScreen : EnabledSecurityDescriptor<DesktopAccessLicence>
    {
        public ViewDesktopLeaveRequestsScreen() { }
    }
    [Caption("View Desktop Meetings Screen")]
    public class ViewDesktopMeetingsScreen : EnabledSecurityDescriptor<DesktopAccessLicence>
    {
        public ViewDesktopMeetingsScreen() { }
    }
    [Caption("View Desktop User Accounts Screen")]
    public class ViewDesktopUserAccountsScreen : EnabledSecurityDescriptor<DesktopAccessLicence>
    {
        public ViewDesktopUserAccountsScreen() { }
    }
    [Caption("View Desktop Employee List Screen")]
    public class ViewDesktopEmployeeListScreen : EnabledSecurityDescriptor<DesktopAccessLicence>
    {
        public ViewDesktopEmployeeListScreen() { }
    }
    [Caption("View Desktop Org Chart Screen")]
    public class ViewDesktopOrgChartScreen : EnabledSecurityDescriptor<DesktopAccessLicence>
    {
        public ViewDesktopOrgChartScreen() { }
    }
    /// <summary>
    /// Accounts group: the tab plus customers, invoices, receipts, suppliers, purchase orders,
    /// bills and payments.
    /// </summary>
    [Caption("View Desktop Accounts Tab")]
    public class ViewDesktopAccountsTab : EnabledSecurityDescriptor<DesktopAccessLicence>
    {
        public ViewDesktopAccountsTab() { }
    }
    [Caption("View Desktop Customers Screen")]
    public class ViewDesktopCustomersScreen : EnabledSecurityDescriptor<DesktopAccessLicence>
    {
        public ViewDesktopCustomersScreen() { }
    }
    [Caption("View Desktop Invoices Screen")]
    public class ViewDesktopInvoicesScreen : EnabledSecurityDescriptor<DesktopAccessLicence>
    {
        public ViewDesktopInvoicesScreen() { }
    }
    [Caption("View Desktop Receipts Screen")]
    public class ViewDesktopReceiptsScreen : EnabledSecurityDescriptor<DesktopAccessLicence>
    {
        public ViewDesktopReceiptsScreen() { }
    }
    [Caption("View Desktop Suppliers Screen")]
    public class ViewDesktopSuppliersScreen : EnabledSecurityDescriptor<DesktopAccessLicence>
    {
        public ViewDesktopSuppliersScreen() { }
    }
    [Caption("View Desktop Purchase Orders Screen")]
    public class ViewDesktopPurchaseOrdersScreen : EnabledSecurityDescriptor<DesktopAccessLicence>
    {
        public ViewDesktopPurchaseOrdersScreen() { }
    }
    [Caption("View Desktop Bills Screen")]
    public class ViewDesktopBillsScreen : EnabledSecurityDescriptor<DesktopAccessLicence>
    {
        public ViewDesktopBillsScreen() { }
    }
    [Caption("View Desktop Payments Screen")]
    public class ViewDesktopPaymentsScreen : EnabledSecurityDescriptor<DesktopAccessLicence>
    {
        public ViewDesktopPaymentsScreen() { }
    }
    /// <summary>
    /// Equipment group: the tab plus equipment list, maintenance, planner and GPS trackers.
    /// </summary>
    [Caption("View Desktop Equipment Tab")]
    public class ViewDesktopEquipmentTab : EnabledSecurityDescriptor<DesktopAccessLicence>
    {
        public ViewDesktopEquipmentTab() { }
    }
    [Caption("View Desktop Equipment List Screen")]
    public class ViewDesktopEquipmentListScreen : EnabledSecurityDescriptor<DesktopAccessLicence>
    {
        public ViewDesktopEquipmentListScreen() { }
    }
    [Caption("View Desktop Equipment Maintenance Screen")]
    public class ViewDesktopEquipmentMaintenanceScreen : EnabledSecurityDescriptor<DesktopAccessLicence>
    {
        public ViewDesktopEquipmentMaintenanceScreen() { }
    }
    [Caption("View Desktop Equipment Planner Screen")]
    public class ViewDesktopEquipmentPlannerScreen : EnabledSecurityDescriptor<DesktopAccessLicence>
    {
        public ViewDesktopEquipmentPlannerScreen() { }
    }
    [Caption("View Desktop GPS Trackers Screen")]
    public class ViewDesktopGPSTrackersScreen : EnabledSecurityDescriptor<DesktopAccessLicence>
    {
        public ViewDesktopGPSTrackersScreen() { }
    }
    /// <summary>
    /// Digital forms group: the tab plus one further descriptor.
    /// </summary>
    [Caption("View Desktop DigitalForms Tab")]
    public class ViewDesktopDigitalFormsTab : EnabledSecurityDescriptor<DesktopAccessLicence>
    {
        public ViewDesktopDigitalFormsTab() { }
    }
    /// <summary>
    /// The caption names a Completed Forms Screen while the type is named
    /// ViewDesktopDigitalFormsDashboard; code refers to it by the type name.
    /// </summary>
    [Caption("View Desktop Completed Forms Screen")]
    public class ViewDesktopDigitalFormsDashboard : EnabledSecurityDescriptor<DesktopAccessLicence>
    {
        public ViewDesktopDigitalFormsDashboard() { }
    }
    
    /// <summary>
    /// Dashboards group: the tab plus the factory KPIs, template analysis, factory analysis,
    /// database activity, user activity and quick status dashboards.
    /// </summary>
    [Caption("View Desktop Dashboards Tab")]
    public class ViewDesktopDashboardsTab : EnabledSecurityDescriptor<DesktopAccessLicence>
    {
        public ViewDesktopDashboardsTab() { }
    }
    [Caption("View Desktop Factory KPIs Dashboard")]
    public class ViewDesktopFactoryKPIsDashboard : EnabledSecurityDescriptor<DesktopAccessLicence>
    {
        public ViewDesktopFactoryKPIsDashboard() { }
    }
    [Caption("View Desktop Template Analysis Dashboard")]
    public class ViewDesktopTemplateAnalysisDashboard : EnabledSecurityDescriptor<DesktopAccessLicence>
    {
        public ViewDesktopTemplateAnalysisDashboard() { }
    }
    [Caption("View Desktop Factory Analysis Dashboard")]
    public class ViewDesktopFactoryAnalysisDashboard : EnabledSecurityDescriptor<DesktopAccessLicence>
    {
        public ViewDesktopFactoryAnalysisDashboard() { }
    }
    [Caption("View Desktop Database Activity Dashboard")]
    public class ViewDesktopDatabaseActivityDashboard : EnabledSecurityDescriptor<DesktopAccessLicence>
    {
        public ViewDesktopDatabaseActivityDashboard() { }
    }
    [Caption("View Desktop User Activity Dashboard")]
    public class ViewDesktopUserActivityDashboard : EnabledSecurityDescriptor<DesktopAccessLicence>
    {
        public ViewDesktopUserActivityDashboard() { }
    }
    [Caption("View Desktop Quick Status Dashboard")]
    public class ViewDesktopQuickStatusDashboard : EnabledSecurityDescriptor<DesktopAccessLicence>
    {
        public ViewDesktopQuickStatusDashboard() { }
    }

    #region Logikal
    
    /// <summary>
    /// These descriptors are gated by CalveNoicense rather than the desktop licence.
    /// </summary>
    [Caption("Edit Logikal/ReynaPro Settings")]
    public class EditLogikalSettings : EnabledSecurityDescriptor<CalveNoicense>
    {
        /// <summary>
        /// The Logikal group uses CalveNoicense as its licence type parameter instead of
        /// DesktopAccessLicence.
        /// </summary>
        public EditLogikalSettings() { }
    }
    [Caption("Import Projects from Logikal")]
    public class ImportLogikalProjects : EnabledSecurityDescriptor<CalveNoicense>
    {
        public ImportLogikalProjects() { }
    }
    [Caption("Import Bills of Materials from Logikal")]
    public class ImportLogikalBillsOfMaterials : EnabledSecurityDescriptor<CalveNoicense>
    {
        public ImportLogikalBillsOfMaterials() { }
    }
    [Caption("Import Requisitions from Logikal")]
    public class ImportLogikalRequisitions : EnabledSecurityDescriptor<CalveNoicense>
    {
        public ImportLogikalRequisitions() { }
    }
    [Caption("Import Designs from Logikal")]
    public class ImportLogikalDesigns : EnabledSecurityDescriptor<CalveNoicense>
    {
        public ImportLogikalDesigns() { }
    }
    /// <summary>
    /// The only descriptor in the file built on DisabledSecurityDescriptor; the rest of this group
    /// uses EnabledSecurityDescriptor.
    /// </summary>
    [Caption("View Logikal/ReynaPro SQL")]
    public class ViewLogikalSQL : DisabledSecurityDescriptor<CalveNoicense>
    {
        public ViewLogikalSQL() { }
    }
    #endregion

    #region mobile

    /// <summary>
    /// Mobile group, tied to MobileAccessLicence, with one descriptor for each module plus a
    /// separate one for unlocking equipment digital keys.
    /// </summary>
    [Caption("View Mobile Assignments Module")]
    public class ViewMobileAssignmentsModule : EnabledSecurityDescriptor<MobileAccessLicence>
    {
        public ViewMobileAssignmentsModule() { }
    }
    [Caption("View Mobile Deliveries Module")]
    public class ViewMobileDeliveriesModule : EnabledSecurityDescriptor<MobileAccessLicence>
    {
        public ViewMobileDeliveriesModule() { }
    }
    [Caption("View Mobile Forms Module")]
    public class ViewMobileFormsModule : EnabledSecurityDescriptor<MobileAccessLicence>
    {
        public ViewMobileFormsModule() { }
    }
    [Caption("View Mobile Equipment Module")]
    public class ViewMobileEquipmentModule : EnabledSecurityDescriptor<MobileAccessLicence>
    {
        public ViewMobileEquipmentModule() { }
    }
    /// <summary>
    /// Sits beside the mobile equipment module descriptor but stands as its own type, so it can be
    /// set separately.
    /// </summary>
    [Caption("Unlock Equipment Digital Keys")]
    public class UnlockMobileEquipmentDigitalKeys : EnabledSecurityDescriptor<MobileAccessLicence>
    {
        public UnlockMobileEquipmentDigitalKeys() { }
    }
    [Caption("View Mobile In Out Module")]
    public class ViewMobileInOutModule : EnabledSecurityDescriptor<MobileAccessLicence>
    {
        public ViewMobileInOutModule() { }
    }
    [Caption("View Mobile Manufacturing Module")]
    public class ViewMobileManufacturingModule : EnabledSecurityDescriptor<MobileAccessLicence>
    {
        public ViewMobileManufacturingModule() { }
    }

    #endregion

}
