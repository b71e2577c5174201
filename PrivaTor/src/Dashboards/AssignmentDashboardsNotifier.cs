using System;
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;

namespace PrivaTor.Dashboards;

/// <summary>
/// Publishes assignment change notifications to listening dashboards.
/// </summary>
public class AssignmentDashboardsNotifier
{
    /// <summary>
    /// Static event shared by every widget; subscribers must remove themselves or stay alive.
    /// </summary>
    public static event Action OnAssignmentChanged;

    public static void Notify()
    {
        OnAssignmentChanged?.Invoke();
    }
}
