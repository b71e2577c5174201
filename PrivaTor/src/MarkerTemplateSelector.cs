/*
 * Picks a marker template from the type of the symbol's data. Site markers get the site template,
 * and any other non-null data gets the asset template.
 */
using System.Windows;
using System.Windows.Controls;
using Syncfusion.UI.Xaml.Maps;

namespace PrivaTor
{
    public class MarkerTemplateSelector : DataTemplateSelector
    {

        public DataTemplate AssetMarkerTemplate { get; set; }
        public DataTemplate SiteMarkerTemplate { get; set; }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            if (item is CustomDataSymbol marker && marker.Data is not null)
            {
                if (marker.Data is SiteMapMarker)
                {
                    return SiteMarkerTemplate;
                }
                return AssetMarkerTemplate;
            }
            // Items that are not custom data symbols, or whose data is null, fall back to the base
            // selector.
            return base.SelectTemplate(item, container);
        }
    }
}
