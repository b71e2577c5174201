/*
 * Abstract base type that TGroup must derive from in dashboard panels.
 */
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.Wpf;


namespace PrivaTor
{
    public abstract class DashboardWidgetGroup
    {
        protected DashboardWidgetGroup()
        {
        }
    }    
}
