/*
 * Declares empty marker classes, one per mobile permission, each bound to MobileAccessLicence
 * through its generic base. The classes add no members, so their behaviour comes from the base
 * type chosen and the Caption text shown for them. All use EnabledSecurityDescriptor except the
 * quick pick without job permission.
 */
using ObmeLor.Core;

namespace Selnoto.Classes.SecurityDescriptors
{
    #region Modules
    
    [Caption("View Mobile Meetings Module")]
    public class ViewMobileMeetingsModule : EnabledSecurityDescriptor<MobileAccessLicence> { }
    [Caption("View Mobile Planner Module")]
    public class ViewMobilePlannerModule : EnabledSecurityDescriptor<MobileAccessLicence> { }
    [Caption("View Mobile Products Module")]
    public class ViewMobileProductsModule : EnabledSecurityDescriptor<MobileAccessLicence> { }
    [Caption("View Mobile Purchase Orders Module")]
    public class ViewMobilePurchaseOrdersModule : EnabledSecurityDescriptor<MobileAccessLicence> { }
    [Caption("View Mobile Quote Module")]
    public class ViewMobileQuotingModule : EnabledSecurityDescriptor<MobileAccessLicence> { }
    [Caption("View Mobile Store Requis Module")]
    public class ViewMobileStoreRequisModule : EnabledSecurityDescriptor<MobileAccessLicence> { }
    [Caption("View Mobile Site Module")]
    public class ViewMobileSiteModule : EnabledSecurityDescriptor<MobileAccessLicence> { }
    [Caption("View Mobile My Tasks Module")]
    public class ViewMobileMyTasksModule : EnabledSecurityDescriptor<MobileAccessLicence> { }
    [Caption("View Mobile Warehousing Module")]
    public class ViewMobileWarehousingModule : EnabledSecurityDescriptor<MobileAccessLicence> { }
    /// <summary>
    /// The caption says "Submit Docs" while the class name says DocumentScanner, so search by class
    /// name when tracing usages.
    /// </summary>
    [Caption("View Mobile Submit Docs Module")]
    public class ViewMobileDocumentScannerModule : EnabledSecurityDescriptor<MobileAccessLicence> { }
    [Caption("View Mobile Employee Details Module")]
    public class ViewMobileEmployeeDetailsModule : EnabledSecurityDescriptor<MobileAccessLicence> { }
    [Caption("View Mobile Employee Forms Module")]
    public class ViewMobileEmployeeFormsModule : EnabledSecurityDescriptor<MobileAccessLicence> { }
    [Caption("View Mobile Leave Requests Module")]
    public class ViewMobileLeaveRequestsModule : EnabledSecurityDescriptor<MobileAccessLicence> { }
    [Caption("View Mobile Qualifications Module")]
    public class ViewMobileQualificationsModule : EnabledSecurityDescriptor<MobileAccessLicence> { }
    [Caption("View Mobile Timesheets Module")]
    public class ViewMobileTimesheetsModule : EnabledSecurityDescriptor<MobileAccessLicence> { }
    /// <summary>
    /// The caption omits the word Mobile that the class name carries, though the class still binds
    /// to MobileAccessLicence.
    /// </summary>
    [Caption("View Warehouse Quick Pick Module")]
    public class ViewMobileQuickPickModule : EnabledSecurityDescriptor<MobileAccessLicence> { }
    /// <summary>
    /// This is the only class here deriving from DisabledSecurityDescriptor; it grants quick
    /// picking without a job, separately from the quick pick module permission above.
    /// </summary>
    [Caption("Allow Quick Pick without Job")]
    public class AllowMobileQuickPickWithoutJob : DisabledSecurityDescriptor<MobileAccessLicence> { }
    /// <summary>
    /// Despite lacking Mobile in its name, this permission is still bound to MobileAccessLicence
    /// like the rest.
    /// </summary>
    [Caption("View Notifications Module")]
    public class ViewNotificationsModule: EnabledSecurityDescriptor<MobileAccessLicence> { }
    /// <summary>
    /// A distinct type from ViewMobileMeetingsModule with its own caption, so each can be granted
    /// separately.
    /// </summary>
    [Caption("View Meetings Module")]
    public class ViewMeetingsModule : EnabledSecurityDescriptor<MobileAccessLicence> { }
    
    #endregion
    
}
