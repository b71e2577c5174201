using System;
using ObmeLor.Configuration;

namespace PrivaTor;

/// <summary>
/// Properties for the user-specific configuration settings for the <see cref="PlannerDashboard"/>, as well as the settings
/// for the <see cref="EquipmentSelector"/> and <see cref="TeamSelector"/>.
/// </summary>
public class EquipmentPlannerProperties : IUserConfigurationSettings, IDashboardProperties
{
    /// <summary>
    /// The <see cref="EquipmentSelector"/> settings.
    /// </summary>
    public EquipmentSelectorSettings EquipmentSettings { get; set; } = new EquipmentSelectorSettings();
    
    /// <summary>
    /// The selected equipment in the <see cref="EquipmentSelector"/>
    /// </summary>
    public EquipmentSelectorData EquipmentSelection { get; set; } = new EquipmentSelectorData();
    
    /// <summary>
    /// The selected job-filter in the <see cref="PlannerDashboard"/>
    /// </summary>
    public string JobFilter { get; set; } = "";

    /// <summary>
    /// The selected work days.
    /// </summary>
    public DayOfWeek[] WorkDays { get; set; } = [DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday, DayOfWeek.Friday];

    /// <summary>
    /// The selected time slots.
    /// </summary>
    public TimeSlot[] TimeSlots { get; set; } =
    [
        new (TimeSpan.FromHours(6), TimeSpan.FromHours(8)),
        new (TimeSpan.FromHours(8), TimeSpan.FromHours(10)), 
        new (TimeSpan.FromHours(10), TimeSpan.FromHours(12)), 
        new (TimeSpan.FromHours(12), TimeSpan.FromHours(14)), 
        new (TimeSpan.FromHours(14), TimeSpan.FromHours(16)), 
        new (TimeSpan.FromHours(16), TimeSpan.FromHours(18))
    ];
}
