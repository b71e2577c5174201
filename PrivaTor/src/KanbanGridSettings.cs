/*
 * Per-user settings storing recent tag strings, starting as an empty array.
 */
using ObmeLor.Configuration;

namespace PrivaTor;

public class KanbanGridSettings : IUserConfigurationSettings
{
    public string[] RecentTags { get; set; } = [];
}
