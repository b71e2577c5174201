/*
 * Dashboard element tying RequisitionsWidget to the Logistics group and its properties; it adds no
 * members.
 */
using PrivaTor.WidgetGroups;

namespace PrivaTor;

public class RequisitionsWidgetElement : DashboardElement<RequisitionsWidget, Logistics, RequisitionsWidgetProperties>
{
    
}
