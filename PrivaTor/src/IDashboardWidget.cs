/*
 * Contract for a dashboard widget with typed, replaceable properties and events for loading and
 * saving those settings.
 */
namespace PrivaTor
{
    using ObmeLor.Configuration;
    using ObmeLor.Wpf;

    public interface IDashboardWidget<TProperties> : ICorePanel
        where TProperties : IConfigurationSettings, IDashboardProperties
    {
        TProperties Properties { get; set; }

        event LoadSettings<TProperties> LoadSettings;

        event SaveSettings<TProperties> SaveSettings;
    }
}
