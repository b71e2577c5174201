/*
 * Holds a process-wide, initially null array of employee-to-form pairings in a static property.
 */
using System;

namespace Selnoto.Stores
{
    public class FormSubscription
    {
        public Guid EmployeeID { get; set; }
        public Guid FormID { get; set; }
    }
    
    public static class FormSubscriptionCache
    {
        public static FormSubscription[] Subscriptions { get; set; } = null;
    }
}
