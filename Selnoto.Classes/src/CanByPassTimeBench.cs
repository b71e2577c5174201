/*
 * Declares four HumanResourcesLicense descriptors over TimeSheet for clock-in checks and timesheet
 * creation. The TimeBench and Bluetooth gate bypasses derive from EnabledSecurityDescriptor, and
 * the GPS bypass and automatic timesheet on log in derive from DisabledSecurityDescriptor. None
 * adds behaviour beyond its caption and base type.
 */
using ObmeLor.Core;

namespace Selnoto.Classes
{
    [Caption("Bypass TimeBench Clockin")]
    public class CanBypassTimeBench : EnabledSecurityDescriptor<HumanResourcesLicense, TimeSheet>
    {
        public CanBypassTimeBench()
            : base()
        {
        }
    }
    [Caption("Bypass Bluetooth Gate Clockin Check")]
    public class CanBypassBluetoothGates : EnabledSecurityDescriptor<HumanResourcesLicense, TimeSheet>
    {
        public CanBypassBluetoothGates()
            : base()
        {
        }
    }
    [Caption("Bypass GPS For Clock In")]
    public class CanBypassGPSClockIn : DisabledSecurityDescriptor<HumanResourcesLicense, TimeSheet>
    {
        public CanBypassGPSClockIn()
            : base()
        {
        }
    }
    [Caption("Automatically Create Timesheet on Log In")]
    public class AutoGenerateTimesheet : DisabledSecurityDescriptor<HumanResourcesLicense, TimeSheet>
    {
        public AutoGenerateTimesheet()
            : base()
        {
        }
    }

}
