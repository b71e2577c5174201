/*
 * Declares no settings of its own; implements both settings interfaces, with an empty constructor.
 */
using ObmeLor.Clients;
using ObmeLor.Configuration;

namespace PrivaTor.Dashboards;

public class CustomerDashboardProperties : IUserConfigurationSettings, IDashboardProperties
{
   
    public CustomerDashboardProperties() : base()
    {
        
    }
}
