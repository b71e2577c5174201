/*
 * Declares nine license token types with no members of their own. Each one is a distinct
 * `LicenseToken` subclass told apart only by its type and the display text in its `Caption`
 * attribute. Each type can therefore serve as a separate key that other code checks, such as
 * through `ILicense<T>`.
 */
using ObmeLor.Core;

namespace Selnoto.Classes;

[Caption("Scheduling Control")]
public class SchedulingControlLicense : LicenseToken
{

}

[Caption("Time Managament")]
public class TimeManagementLicense : LicenseToken
{

}

[Caption("Accounts Payable")]
public class AccountsPayableLicense : LicenseToken
{

}

[Caption("GPS Trackers")]
public class GPSTrackerLicense : LicenseToken
{

}

[Caption("Logistics")]
public class LogisticsLicense : LicenseToken
{

}

[Caption("Scheduling Engine")]
public class ScheduleEngineLicense : LicenseToken
{

}

[Caption("Quote Management")]
public class QuotesManagementLicense : LicenseToken
{

}

[Caption("Leave Management")]
public class LeaveManagementLicense : LicenseToken
{

}

[Caption("Task Management")]
public class TaskManagementLicense : LicenseToken
{

}
