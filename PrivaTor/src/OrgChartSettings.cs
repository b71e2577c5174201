/*
 * Global configuration settings for the org chart, holding its appearance and layout as enum
 * values chosen through lookup editors.
 */
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.Wpf;
using ObmeLor.WPF;
using ObmeLor.Clients;

namespace PrivaTor
{
    public class OrgChartSettings : BaseObject, IGlobalConfigurationSettings
    {
        [EnumLookupEditor(typeof(OrgChartAppearance))]
        public OrgChartAppearance Appearance { get; set; }

        [EnumLookupEditor(typeof(OrgChartLayout))]
        public OrgChartLayout Layout { get; set; }
    }
}
