/*
 * User configuration settings whose only content is the Filters object, created per instance.
 */
using ObmeLor.Configuration;
using ObmeLor.Core;

namespace ObmeLor.DynamicGrid;

public class MultiSelectDialogSettings: BaseObject, IUserConfigurationSettings
{
    public DynamicGridSelectedFilterSettings Filters { get; set; } = new();
}
