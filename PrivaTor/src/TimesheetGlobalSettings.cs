/*
 * Global timesheet configuration holding a page size, defaulting to 5000.
 */
using ObmeLor.Configuration;
using ObmeLor.Core;

namespace PrivaTor;

public class TimesheetGlobalSettings : BaseObject, IGlobalConfigurationSettings
{
    public int PageSize { get; set; } = 5000;
}
