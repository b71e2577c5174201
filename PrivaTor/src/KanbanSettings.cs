/*
 * Defines the kanban settings stored in user configuration. KanbanSettings holds the view type,
 * the selected filters and one section per view, and each section is created in the initialiser,
 * so a new instance has no null sections. The status and user sections share card options through
 * KanbanCardSettings.
 */
using System;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;

namespace PrivaTor;

public abstract class KanbanSettingsSection
{
}

public abstract class KanbanCardSettings : KanbanSettingsSection
{
    public bool CompactView { get; set; }
    public KanbanViewMode ViewMode { get; set; }
    public bool IncludeCompleted { get; set; }

    /// <summary>
    /// Managed tasks are off by default and observed tasks are on.
    /// </summary>
    public bool IncludeManaged { get; set; } = false;

    public bool IncludeObserved { get; set; } = true;
}

public class KanbanStatusSettings : KanbanCardSettings
{
    public Guid SelectedEmployee { get; set; } = Guid.Empty;
    /// <summary>
    /// The type filter defaults to CoreUtils.FullGuid, not Guid.Empty.
    /// </summary>
    public Guid SelectedType { get; set; } = CoreUtils.FullGuid;
}

public class KanbanUserSettings : KanbanCardSettings
{
    /// <summary>
    /// This hides the inherited IncludeManaged. Code that reaches the object through a
    /// KanbanCardSettings reference reads and writes the base property instead.
    /// </summary>
    public bool IncludeManaged { get; set; }

    public double AnchorWidth { get; set; } = 300;
    public double TeamsHeight { get; set; } = 200;

    /// <summary>
    /// Empty arrays, not null, so an empty selection needs no null check.
    /// </summary>
    public Guid[] SelectedTeams { get; set; } = [];
    public Guid[] SelectedEmployees { get; set; } = [];
}

public class KanbanPlannerSettings : KanbanSettingsSection
{
    public bool IncludeCompleted { get; set; }
    public Guid SelectedType { get; set; } = CoreUtils.FullGuid;
}

public class KanbanListSettings : KanbanSettingsSection
{
}

public class KanbanSettings : IUserConfigurationSettings
{
    public KanbanSettings()
    {
    }

    public KanbanViewType ViewType { get; set; }

    public DynamicGridSelectedFilterSettings Filters { get; set; } = new DynamicGridSelectedFilterSettings();

    public KanbanStatusSettings StatusSettings { get; set; } = new KanbanStatusSettings();
    public KanbanUserSettings UserSettings { get; set; } = new KanbanUserSettings();
    public KanbanPlannerSettings PlannerSettings { get; set; } = new KanbanPlannerSettings();
    public KanbanListSettings ListSettings { get; set; } = new KanbanListSettings();
}
