/*
 * Global settings for the employee resource planner: display, ordering and colour modes, edited
 * through enum lookups in that order. The constructor sets DateColumns and Default, and ColourMode
 * keeps its enum default.
 */
using ObmeLor.Configuration;
using ObmeLor.Core;

namespace PrivaTor;

public class EmployeeResourcePlannerSettings : BaseObject, IGlobalConfigurationSettings
{
    [EnumLookupEditor(typeof(EmployeePlannerDisplayMode))] [EditorSequence(1)]
    public EmployeePlannerDisplayMode DisplayMode { get; set; }
    [EnumLookupEditor(typeof(EmployeePlannerOrderingMode))][EditorSequence(2)]
    public EmployeePlannerOrderingMode OrderingMode { get; set; }

    [EnumLookupEditor(typeof(EmployeeResourcePlannerColourMode))] [EditorSequence(3)]
    public EmployeeResourcePlannerColourMode ColourMode { get; set; }

    public EmployeeResourcePlannerSettings() : base()
    {
        DisplayMode = EmployeePlannerDisplayMode.DateColumns;
        OrderingMode = EmployeePlannerOrderingMode.Default;
    }
}
