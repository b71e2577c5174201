/*
 * Declares human resources security descriptors. Each is an empty subclass of
 * EnabledSecurityDescriptor or DisabledSecurityDescriptor, taking HumanResourcesLicense and one
 * entity type such as TimeSheet, LeaveRequest, Employee, User, StandardLeave or Assignment.
 * Behaviour comes from the base classes; a class contributes only its base choice, type arguments,
 * Caption string and, for one descriptor, a scope attribute. The approval, leave request
 * management, org chart and assignment costing descriptors use the enabled base, and the rest use
 * the disabled base.
 */
using ObmeLor.Core;

namespace Selnoto.Classes
{
    [Caption("Change Timesheet Start/Finish Times")]
    public class CanChangeStartFinishTimes : DisabledSecurityDescriptor<HumanResourcesLicense, TimeSheet>
    {
        public CanChangeStartFinishTimes() : base()
        {
        }
    }
    [Caption("Approve Timesheets")]
    public class CanApproveTimesheets : EnabledSecurityDescriptor<HumanResourcesLicense, TimeSheet>
    {
        public CanApproveTimesheets() : base()
        {
        }
    }

    [Caption("Archive Timesheets")]
    public class CanArchiveTimesheets : DisabledSecurityDescriptor<HumanResourcesLicense, TimeSheet>
    {
        public CanArchiveTimesheets() : base()
        {
        }
    }

    [Caption("Approve Leave Requests")]
    public class CanApproveLeaveRequests : EnabledSecurityDescriptor<HumanResourcesLicense, LeaveRequest>
    {
        public CanApproveLeaveRequests() : base()
        {
        }
    }

    /// <summary>
    /// Class name and Caption text differ here; code refers to the type by the class name
    /// ManageLeaveRequestApprovals, so changing the Caption does not affect those references.
    /// </summary>
    [Caption("Manage Leave Requests")]
    public class ManageLeaveRequestApprovals : EnabledSecurityDescriptor<HumanResourcesLicense, LeaveRequest>
    {
        public ManageLeaveRequestApprovals() : base()
        {
        }
    }

    [Caption("Edit Org Chart Structure")]
    public class CanEditOrgChart : EnabledSecurityDescriptor<HumanResourcesLicense, Employee>
    {
        public CanEditOrgChart() : base()
        {

        }
    }
    [Caption("View User Passwords")]
    public class CanViewPasswords : DisabledSecurityDescriptor<HumanResourcesLicense, User>
    {
        public CanViewPasswords() : base()
        {
        }
    }
    [Caption("View Hourly Rates")]
    public class CanViewHourlyRates: DisabledSecurityDescriptor<HumanResourcesLicense, Employee>
    {
        public CanViewHourlyRates() : base()
        {
        }
    }

    [Caption("Allow Timesheet Midnight Rollover")]
    public class AllowTimeSheetRollover : DisabledSecurityDescriptor<HumanResourcesLicense, TimeSheet>
    {
        public AllowTimeSheetRollover() : base()
        {
        }
    }

    /// <summary>
    /// The only descriptor in this document with a SecurityDescriptorScope attribute, set to
    /// GlobalOnly; every other descriptor carries no scope attribute.
    /// </summary>
    [SecurityDescriptorScope(SecurityDescriptorScope.GlobalOnly)]
    [Caption("Allow Split Shifts in Employee Rosters")]
    public class AllowEmployeeRosterSplitShifts : DisabledSecurityDescriptor<HumanResourcesLicense, Employee>
    {
        public AllowEmployeeRosterSplitShifts() : base()
        { }
    }

    [Caption("View Public Holidays On Mobile")]
    public class CanViewPublicHolidaysOnMobile : DisabledSecurityDescriptor<HumanResourcesLicense, StandardLeave>
    {
        public CanViewPublicHolidaysOnMobile() : base()
        {
        }
    }

    /// <summary>
    /// The Caption speaks of sending credentials while the class name speaks of creating links;
    /// both belong to this one type on the User entity.
    /// </summary>
    [Caption("Send Mobile Phone Credentials")]
    public class CanCreateMobilePhoneCredentialLinks : DisabledSecurityDescriptor<HumanResourcesLicense, User>
    {
        public CanCreateMobilePhoneCredentialLinks() : base()
        {
        }
    }

    [Caption("View Mobile In Out Board Details")]
    public class CanViewMobileInOutBoardDetails : DisabledSecurityDescriptor<HumanResourcesLicense, User>
    {
        public CanViewMobileInOutBoardDetails() : base()
        {
        }
    }

    /// <summary>
    /// Declared exactly like the permission descriptors above, on the disabled base with the User
    /// entity.
    /// </summary>
    [Caption("Is Job-Only Employee")]
    public class IsJobOnlyEmployee : DisabledSecurityDescriptor<HumanResourcesLicense, User>
    {
        public IsJobOnlyEmployee() : base()
        {
        }
    }

    [Caption("Can Configure Assignment Costing")]
    public class CanConfigureAssignmentCosting : EnabledSecurityDescriptor<HumanResourcesLicense, Assignment>
    {
        public CanConfigureAssignmentCosting() : base()
        {
        }
    }
}
