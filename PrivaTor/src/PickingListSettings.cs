/*
 * Per-user settings for the picking list, keeping the selected grid filters, never null by
 * default.
 */
using ObmeLor.Core;
using ObmeLor.Wpf;
using ObmeLor.Configuration;
using ObmeLor.DynamicGrid;

namespace PrivaTor
{
    public class PickingListSettings : IUserConfigurationSettings
    {
        public DynamicGridSelectedFilterSettings Filters { get; set; } = new DynamicGridSelectedFilterSettings();
    }
}
