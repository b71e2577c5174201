/*
 * Empty dashboard widget group captioned "Quotes"; its behaviour is wholly inherited.
 */
using ObmeLor.Core;

namespace PrivaTor.WidgetGroups
{
    [Caption("Quotes")]
    public class QuotesDashboardGroup : DashboardWidgetGroup
    {
        public QuotesDashboardGroup() : base()
        {
        }
    }
}
