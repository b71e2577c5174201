/*
 * Implements both settings interfaces but declares no settings; its constructor only calls the
 * base constructor.
 */
using ObmeLor.Clients;
using ObmeLor.Configuration;
using PrivaTor.Dashboards;
namespace PrivaTor.Dashboards;

public class ProcessedAssignmentDashboardProperties : IUserConfigurationSettings, IDashboardProperties
{
   
    public ProcessedAssignmentDashboardProperties() : base()
    {
        
    }
}
