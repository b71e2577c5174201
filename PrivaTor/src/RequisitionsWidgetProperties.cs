/*
 * Settings type for RequisitionsWidget that implements both configuration interfaces and declares
 * no members.
 */
using ObmeLor.Configuration;

namespace PrivaTor;

public class RequisitionsWidgetProperties : IUserConfigurationSettings, IDashboardProperties
{
    
}
